// Stands in for Grasshopper's parameters: IGH_Param, GH_Param<T> with wires and data collection, GH_PersistentParam<T>, the primitive Param_* types and GH_ValueList.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_DocumentObject
    {
        bool Optional { get; set; }
        GH_ParamAccess Access { get; set; }
        GH_ParamKind Kind { get; }
        Type Type { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void ClearData();
        void CollectData();
        void ExpireDownStreamObjects();
        bool AddVolatileData(GH_Path path, int index, object data);
        bool AddVolatileDataList(GH_Path path, IEnumerable data);
    }

    /// <summary>
    /// A parameter holds volatile data of goo type T. An input or floating parameter collects it from its
    /// sources (converted to T), or from its own persistent data when it has no source.
    /// </summary>
    public abstract class GH_Param<T> : GH_DocumentObject, IGH_Param where T : class, IGH_Goo
    {
        private GH_Component m_owner;
        private List<Guid> m_pendingSources = new List<Guid>();
        protected readonly GH_Structure<T> m_data = new GH_Structure<T>();

        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory) => Access = access;

        public bool Optional { get; set; }
        public GH_ParamAccess Access { get; set; }
        public GH_ParamKind Kind { get; private set; }
        public Type Type => typeof(T);
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public IList<IGH_Param> Recipients { get; } = new List<IGH_Param>();
        public int SourceCount => Sources.Count;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override void CreateAttributes()
            => m_attributes = m_owner is null ? new GH_FloatingParamAttributes(this) : new GH_LinkedParamAttributes(this, m_owner.Attributes);

        public override GH_Document OnPingDocument() => m_owner?.OnPingDocument() ?? base.OnPingDocument();
        internal override GH_DocumentObject TopLevel => m_owner ?? (GH_DocumentObject)this;
        internal override IEnumerable<IGH_Param> Upstream => Sources;
        internal override void SetOwner(GH_Component owner, GH_ParamKind kind) { m_owner = owner; Kind = kind; }

        #region wires
        public void AddSource(IGH_Param source)
        {
            Sources.Add(source);
            source.Recipients.Add(this);
            ExpireDownStreamObjects();
        }

        public void RemoveSource(IGH_Param source)
        {
            Sources.Remove(source);
            source.Recipients.Remove(this);
            ExpireDownStreamObjects();
        }

        public void RemoveAllSources()
        {
            foreach (var s in Sources.ToList()) RemoveSource(s);
        }
        #endregion

        #region data
        public override void ExpireDownStreamObjects()
        {
            if (m_owner != null) { m_owner.ExpireDownStreamObjects(); return; }
            if (SolutionExpired) return;
            SolutionExpired = true;
            ClearData();
            foreach (var r in Recipients.ToList()) r.ExpireDownStreamObjects();
        }

        public override void ComputeData()
        {
            ClearRuntimeMessages();
            CollectData();
        }

        public void ClearData() => m_data.Clear();

        public void CollectData()
        {
            if (Kind == GH_ParamKind.output) return;
            m_data.Clear();
            if (Sources.Count == 0) CollectPersistentData();
            foreach (var d in Sources.Select(s => s.VolatileData))
                for (var k = 0; k < d.Paths.Count; k++)
                    if (!AddVolatileDataList(d.Paths[k], d.get_Branch(k)))
                        TopLevel.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed to {typeof(T).Name} in {NickName}");
        }

        protected virtual void CollectPersistentData() { }

        /// <summary>Converts the data to T and adds it to the branch, at the index or (index &lt; 0) at the end.</summary>
        public bool AddVolatileData(GH_Path path, int index, object data)
        {
            var goo = GH_Convert.ToGoo(typeof(T), data) as T;
            if (goo is null && data is not null) return false;
            var branch = m_data.EnsurePath(path);
            if (index < 0) branch.Add(goo);
            else
            {
                while (branch.Count <= index) branch.Add(null);
                branch[index] = goo;
            }
            return true;
        }

        public bool AddVolatileDataList(GH_Path path, IEnumerable data)
        {
            m_data.EnsurePath(path);
            var ok = true;
            foreach (var item in data) ok &= AddVolatileData(path, -1, item);
            return ok;
        }
        #endregion

        #region serialization
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("SourceCount", Sources.Count);
            for (var i = 0; i < Sources.Count; i++) writer.SetString("Source", i, Sources[i].InstanceGuid.ToString());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var count = 0;
            reader.TryGetInt32("SourceCount", ref count);
            m_pendingSources = Enumerable.Range(0, count).Select(i => new Guid(reader.GetString("Source", i))).ToList();
            return true;
        }

        /// <summary>Rewires the sources read from an archive, once every object of the document exists.</summary>
        internal override void ResolveSources(Dictionary<Guid, IGH_Param> byGuid)
        {
            foreach (var guid in m_pendingSources)
                if (byGuid.TryGetValue(guid, out var source)) AddSource(source);
            m_pendingSources.Clear();
        }
        #endregion
    }

    /// <summary>A parameter with data of its own (typed-in or internalised), used when nothing is wired to it.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentParam where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        public bool AppendPersistentData(object data, GH_Path path)
        {
            if (GH_Convert.ToGoo(typeof(T), data) is not T goo) return false;
            PersistentData.Append(goo, path);
            return true;
        }

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values) AppendPersistentData(v, new GH_Path(0));
        }

        public void SetPersistentData(IGH_Structure tree)
        {
            PersistentData.Clear();
            for (var k = 0; k < tree.Paths.Count; k++)
                foreach (var v in tree.get_Branch(k)) AppendPersistentData(v, tree.Paths[k]);
        }

        protected override void CollectPersistentData()
        {
            for (var k = 0; k < PersistentData.PathCount; k++)
                m_data.AppendRange(PersistentData.Branches[k], PersistentData.Paths[k]);
        }

        /// <summary>
        /// Both prompts are fixed to return cancel in this stub; in Grasshopper they are abstract,
        /// and each persistent parameter type implements its own prompt for entering values.
        /// </summary>
        protected virtual GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected virtual GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var chunk = writer.CreateChunk("PersistentData");
            var n = 0;
            for (var k = 0; k < PersistentData.PathCount; k++)
                foreach (var goo in PersistentData.Branches[k].Where(g => g != null))
                {
                    var item = chunk.CreateChunk("Item", n++);
                    item.SetString("@path", PersistentData.Paths[k].ToString());
                    goo.Write(item);
                }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            PersistentData.Clear();
            var chunk = reader.FindChunk("PersistentData");
            for (var i = 0; chunk?.FindChunk("Item", i) is GH_IReader item; i++)
            {
                var goo = (T)Activator.CreateInstance(typeof(T));
                if (goo.Read(item)) PersistentData.Append(goo, GH_Path.Parse(item.GetString("@path")));
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public interface IGH_PersistentParam
    {
        bool AppendPersistentData(object data, GH_Path path);
        void SetPersistentData(params object[] values);
        void SetPersistentData(IGH_Structure tree);
    }

    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6d4b3c8e-0f41-4b7a-9d0e-2a1c5e7f9b01");
    }

    /// <summary>Integers; named values label the integers a user may pick.</summary>
    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6d4b3c8e-0f41-4b7a-9d0e-2a1c5e7f9b02");
        public List<KeyValuePair<string, int>> NamedValues { get; } = new List<KeyValuePair<string, int>>();
        public void AddNamedValue(string name, int value) => NamedValues.Add(new KeyValuePair<string, int>(name, value));
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6d4b3c8e-0f41-4b7a-9d0e-2a1c5e7f9b03");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6d4b3c8e-0f41-4b7a-9d0e-2a1c5e7f9b04");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of vectors", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("6d4b3c8e-0f41-4b7a-9d0e-2a1c5e7f9b05");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of points", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("6d4b3c8e-0f41-4b7a-9d0e-2a1c5e7f9b06");
    }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>A list of named values; it outputs the first item's value.</summary>
    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("6d4b3c8e-0f41-4b7a-9d0e-2a1c5e7f9b07");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();

        protected override void CollectPersistentData()
        {
            // This stub always outputs the first list item, whereas Grasshopper's value list
            // outputs the items the user has selected.
            var item = ListItems.FirstOrDefault();
            if (item != null) m_data.Append(item.Value, new GH_Path(0));
        }
    }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }

        public string Name { get; set; }
        public string Expression { get; set; }

        /// <summary>A quoted expression is text; otherwise an integer, a number or a boolean.</summary>
        public IGH_Goo Value
            => Expression.StartsWith("\"") ? new GH_String(Expression.Trim('"'))
            : int.TryParse(Expression, out var i) ? new GH_Integer(i)
            : double.TryParse(Expression, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? new GH_Number(d)
            : bool.TryParse(Expression, out var b) ? new GH_Boolean(b)
            : new GH_String(Expression);
    }
}
