// Stands in for Grasshopper's solution: IGH_DataAccess with its iteration over item/list/tree inputs, and GH_Document (objects, wires, solution order, schedule, archive).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        void IncrementIteration();
        void AbortComponentSolution();
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(int index, object data, int itemIndexOverride);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(int index, IEnumerable data, int listIndexOverride);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    /// <summary>
    /// Iterates as Grasshopper does: tree inputs are read whole; list inputs give one branch and item inputs
    /// one item per iteration. Branches are matched by index and items within a branch by index, the last
    /// one repeating for shorter inputs. Outputs go to the branch path of the input with most branches.
    /// </summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_component;
        private readonly List<(int Branch, int Item)> m_steps = new List<(int, int)>();
        private readonly IGH_Param m_lead;
        private int m_step;
        private bool m_aborted;
        private (int Branch, int Item) m_at;
        private GH_Path m_target = new GH_Path(0);

        internal GH_DataAccess(GH_Component component)
        {
            m_component = component;
            var matched = component.Params.Input.Where(p => p.Access != GH_ParamAccess.tree && p.VolatileData.Paths.Count > 0).ToList();
            m_lead = matched.OrderByDescending(p => p.VolatileData.Paths.Count).FirstOrDefault();
            var branches = m_lead?.VolatileData.Paths.Count ?? 1;
            for (var b = 0; b < branches; b++)
            {
                var items = matched.Where(p => p.Access == GH_ParamAccess.item).Select(p => BranchOf(p, b).Count).DefaultIfEmpty(1).Max();
                for (var i = 0; i < items; i++) m_steps.Add((b, i));
            }
        }

        private static IList BranchOf(IGH_Param p, int branch)
            => p.VolatileData.get_Branch(Math.Min(branch, p.VolatileData.Paths.Count - 1));

        internal bool Next()
        {
            if (m_aborted || m_step >= m_steps.Count) return false;
            m_at = m_steps[m_step++];
            if (m_lead != null) m_target = m_lead.VolatileData.Paths[Math.Min(m_at.Branch, m_lead.VolatileData.Paths.Count - 1)];
            return true;
        }

        public int Iteration { get; private set; }
        public void IncrementIteration() => Iteration++;
        public void AbortComponentSolution() => m_aborted = true;

        private IList Branch(int index)
        {
            var p = m_component.Params.Input[index];
            return p.VolatileData.Paths.Count == 0 ? new object[0] : BranchOf(p, p.Access == GH_ParamAccess.tree ? 0 : m_at.Branch);
        }

        private bool Cast<T>(object goo, ref T destination)
        {
            if (goo is T direct) { destination = direct; return true; }
            var value = destination;
            if (goo is not IGH_Goo g || !g.CastTo(ref value))
            {
                if (goo != null) m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(goo as IGH_Goo)?.TypeName} to {typeof(T).Name}");
                return false;
            }
            destination = value;
            return true;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var branch = Branch(index);
            return branch.Count > 0 && Cast(branch[Math.Min(m_at.Item, branch.Count - 1)], ref destination);
        }

        public bool GetData<T>(string name, ref T destination)
        {
            var index = m_component.Params.Input.FindIndex(p => p.Name == name);
            return index >= 0 && GetData(index, ref destination);
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var branch = Branch(index);
            foreach (var goo in branch)
            {
                var value = default(T);
                if (Cast(goo, ref value)) list.Add(value);
            }
            return branch.Count > 0;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var source = m_component.Params.Input[index].VolatileData;
            tree = new GH_Structure<T>();
            for (var k = 0; k < source.Paths.Count; k++)
            {
                var branch = tree.EnsurePath(source.Paths[k]);
                foreach (var item in source.get_Branch(k))
                    branch.Add((T)GH_Convert.ToGoo(typeof(T), item));
            }
            return true;
        }

        private bool Report(bool ok, int index, object data)
        {
            if (!ok) m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {data?.GetType().Name} to {m_component.Params.Output[index].Type.Name}");
            return ok;
        }

        public bool SetData(int index, object data) => SetData(index, data, -1);

        public bool SetData(int index, object data, int itemIndexOverride)
            => Report(m_component.Params.Output[index].AddVolatileData(m_target, itemIndexOverride, data), index, data);

        public bool SetDataList(int index, IEnumerable data) => SetDataList(index, data, -1);

        /// <summary>An override replaces the last element of the target path, so {0} becomes {override}.</summary>
        public bool SetDataList(int index, IEnumerable data, int listIndexOverride)
        {
            if (data is null) return false;
            var path = listIndexOverride < 0 ? m_target : m_target.CullElement().AppendElement(listIndexOverride);
            return Report(m_component.Params.Output[index].AddVolatileDataList(path, data), index, data);
        }

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            var ok = true;
            for (var k = 0; k < tree.Paths.Count; k++)
                ok &= m_component.Params.Output[index].AddVolatileDataList(tree.Paths[k], tree.get_Branch(k));
            return Report(ok, index, tree);
        }
    }

    /// <summary>
    /// Holds the objects; a solution computes every expired object after the objects it is wired to.
    /// Write and Read store each object (by full type name) with its parameters, data and wires.
    /// </summary>
    public class GH_Document : GH_ISerializable
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<GH_ScheduleDelegate> m_scheduled = new List<GH_ScheduleDelegate>();

        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();
        public bool SolutionRunning { get; private set; }

        /// <summary>Adds the object; update lays out its attributes at once.</summary>
        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            ((GH_DocumentObject)obj).m_document = this;
            Objects.Add(obj);
            if (update) obj.Attributes.PerformLayout();
            return true;
        }

        public void DestroyAttributeCache()
        {
            foreach (var o in Objects) o.Attributes.ExpireLayout();
        }

        /// <summary>Runs the callback before the next solution: now, or right after the running one.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            // This stub ignores the delay argument; Grasshopper waits that many milliseconds
            // before it starts the scheduled solution.
            m_scheduled.Add(callback);
            if (!SolutionRunning) NewSolution(false);
        }

        public void NewSolution(bool expireAllObjects)
        {
            if (SolutionRunning) return;
            var callbacks = m_scheduled.ToList();
            m_scheduled.Clear();
            callbacks.ForEach(c => c(this));
            SolutionRunning = true;
            try
            {
                if (expireAllObjects)
                    foreach (GH_DocumentObject o in Objects) o.ExpireDownStreamObjects();
                foreach (var o in SolutionOrder().Where(o => o.SolutionExpired))
                {
                    o.ComputeData();
                    o.SolutionExpired = false;
                }
            }
            finally { SolutionRunning = false; }
            if (m_scheduled.Count > 0) NewSolution(false);
        }

        /// <summary>Objects ordered so that every object comes after the objects its inputs are wired to.</summary>
        private List<GH_DocumentObject> SolutionOrder()
        {
            var order = new List<GH_DocumentObject>();
            var seen = new HashSet<GH_DocumentObject>();
            void Visit(GH_DocumentObject o)
            {
                if (!seen.Add(o)) return;
                foreach (var source in o.Upstream) Visit(((GH_DocumentObject)source).TopLevel);
                order.Add(o);
            }
            foreach (GH_DocumentObject o in Objects) Visit(o);
            return order;
        }

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ObjectCount", Objects.Count);
            for (var i = 0; i < Objects.Count; i++)
            {
                var chunk = writer.CreateChunk("Object", i);
                chunk.SetString("TypeName", Objects[i].GetType().FullName);
                chunk.SetString("GUID", Objects[i].ComponentGuid.ToString());
                Objects[i].Write(chunk.CreateChunk("Container"));
            }
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            for (var i = 0; i < reader.GetInt32("ObjectCount"); i++)
            {
                var chunk = reader.FindChunk("Object", i);
                var name = chunk.GetString("TypeName");
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);
                var obj = (IGH_DocumentObject)Activator.CreateInstance(type);
                obj.Read(chunk.FindChunk("Container"));
                AddObject(obj, false);
            }
            var all = Objects.Cast<GH_DocumentObject>().SelectMany(o => o.OwnedParams.Append(o as IGH_Param)).Where(p => p != null).ToList();
            var byGuid = all.ToDictionary(p => p.InstanceGuid);
            foreach (GH_DocumentObject p in all) p.ResolveSources(byGuid);
            return true;
        }
    }
}
