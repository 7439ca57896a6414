// Stands in for Grasshopper.Kernel's object model: assembly info, document objects with value tables, menus and messages, components and their parameter managers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// These members take the default sequential values 0, 1, 2 and so on; Grasshopper's
    /// GH_Exposure is a flags enum whose members have other values and which also includes senary
    /// and obscure, so numeric comparisons or casts are not the same here.
    /// </summary>
    public enum GH_Exposure { hidden, primary, secondary, tertiary, quarternary, quinary, septenary }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_ParamKind { floating, input, output }
    /// <summary>
    /// Grasshopper's enum also has a Blank level, which this stub leaves out.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Remark, Warning, Error }
    public enum GH_GetterResult { cancel }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => GetType().GUID;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string Version => GetType().Assembly.GetName().Version.ToString();
        public virtual string AssemblyName => GetType().Assembly.GetName().Name;
    }

    public interface IGH_DocumentObject : GH_ISerializable
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; }
        string SubCategory { get; }
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void AppendAdditionalMenuItems(ToolStripDropDown menu);
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
        bool Locked { get; set; }
        string Message { get; set; }
    }

    /// <summary>Base of every object on the canvas: names, persisted value table, runtime messages, expiry and menus.</summary>
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> m_messages = new List<(GH_RuntimeMessageLevel, string)>();
        internal GH_Document m_document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public IGH_Attributes Attributes
        {
            get { if (m_attributes is null) CreateAttributes(); return m_attributes; }
            set => m_attributes = value;
        }

        public abstract void CreateAttributes();
        internal IGH_Attributes AttributesOrNull => m_attributes;

        #region solution
        /// <summary>True until the next solution computes this object.</summary>
        public bool SolutionExpired { get; internal set; } = true;

        public virtual GH_Document OnPingDocument() => m_document;

        public void ExpireSolution(bool recompute)
        {
            ExpireDownStreamObjects();
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public abstract void ExpireDownStreamObjects();

        /// <summary>Collects or computes this object's data; called by the document's solution.</summary>
        public abstract void ComputeData();

        internal virtual GH_DocumentObject TopLevel => this;
        internal virtual IEnumerable<IGH_Param> Upstream => Enumerable.Empty<IGH_Param>();
        internal virtual IEnumerable<IGH_Param> OwnedParams => Enumerable.Empty<IGH_Param>();
        internal virtual void ResolveSources(Dictionary<Guid, IGH_Param> byGuid) { }
        internal virtual void SetOwner(GH_Component owner, GH_ParamKind kind) { }
        #endregion

        #region messages
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => m_messages.Add((level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => m_messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public void ClearRuntimeMessages() => m_messages.Clear();
        #endregion

        #region value table and undo
        /// <summary>
        /// This stub's value table reads and writes only bool and int values, while Grasshopper's
        /// GH_DocumentObject offers GetValue and SetValue for further types such as double and
        /// string.
        /// </summary>
        public bool GetValue(string name, bool @default) => m_values.TryGetValue(name, out var v) ? (bool)v : @default;
        public int GetValue(string name, int @default) => m_values.TryGetValue(name, out var v) ? (int)v : @default;
        public void SetValue(string name, bool value) => m_values[name] = value;
        public void SetValue(string name, int value) => m_values[name] = value;

        /// <summary>Nothing here undoes, so an undo event only gets its id.</summary>
        public Guid RecordUndoEvent(string name) => Guid.NewGuid();
        #endregion

        #region menus
        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
        #endregion

        #region serialization
        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("InstanceGuid", InstanceGuid.ToString());
            var table = writer.CreateChunk("ValueTable");
            foreach (var v in m_values)
                if (v.Value is bool b) table.SetBoolean(v.Key, b);
                else table.SetInt32(v.Key, (int)v.Value);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            Name = reader.GetString("Name");
            NickName = reader.GetString("NickName");
            InstanceGuid = new Guid(reader.GetString("InstanceGuid"));
            if (reader.FindChunk("ValueTable") is GH_Chunk table)
                foreach (var v in table.Items) m_values[v.Key] = v.Value;
            return true;
        }
        #endregion
    }

    /// <summary>A component: registers its parameters, then solves once per iteration over its input data.</summary>
    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
            CreateAttributes();
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Locked { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        internal override IEnumerable<IGH_Param> Upstream => Params.Input.SelectMany(p => p.Sources);
        internal override IEnumerable<IGH_Param> OwnedParams => Params.Input.Concat(Params.Output);

        public override void ExpireDownStreamObjects()
        {
            if (SolutionExpired) return;
            SolutionExpired = true;
            foreach (var output in Params.Output)
            {
                output.ClearData();
                foreach (var r in output.Recipients.ToList()) r.ExpireDownStreamObjects();
            }
        }

        /// <summary>
        /// Collects the inputs; a required input without data stops the solve with a warning. Otherwise
        /// SolveInstance runs once per iteration, and an exception becomes an error message.
        /// </summary>
        public override void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Output) p.ClearData();
            foreach (var p in Params.Input) p.CollectData();
            if (Locked) return;
            var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileDataCount == 0);
            if (missing != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                return;
            }
            BeforeSolveInstance();
            for (var da = new GH_DataAccess(this); da.Next(); da.IncrementIteration())
            {
                try { SolveInstance(da); }
                catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message); }
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (var i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (var i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            for (var i = 0; i < Params.Input.Count && reader.FindChunk("param_input", i) is GH_IReader c; i++) Params.Input[i].Read(c);
            for (var i = 0; i < Params.Output.Count && reader.FindChunk("param_output", i) is GH_IReader c; i++) Params.Output[i].Read(c);
            return true;
        }
    }

    /// <summary>Shared Add*Parameter calls; each returns the new parameter's index.</summary>
    public abstract class GH_ParamManager
    {
        protected readonly GH_Component m_owner;

        protected GH_ParamManager(GH_Component owner) => m_owner = owner;

        protected abstract List<IGH_Param> Target { get; }
        public int ParamCount => Target.Count;
        public IGH_Param this[int index] => Target[index];

        public abstract int AddParameter(IGH_Param param);

        protected int Add<TP>(TP p, string name, string nickname, string description, GH_ParamAccess access, System.Collections.IEnumerable defaults)
            where TP : IGH_Param
        {
            p.Name = name;
            p.NickName = nickname;
            p.Description = description;
            p.Access = access;
            if (p is Parameters.IGH_PersistentParam persistent)
                foreach (var d in defaults) persistent.AppendPersistentData(d, new Data.GH_Path(0));
            return AddParameter(p);
        }

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, params double[] @default)
            => Add(new Parameters.Param_Number(), name, nickname, description, access, @default);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, params int[] @default)
            => Add(new Parameters.Param_Integer(), name, nickname, description, access, @default);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, params string[] @default)
            => Add(new Parameters.Param_String(), name, nickname, description, access, @default);
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Parameters.Param_Point(), name, nickname, description, access, new object[0]);
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(GH_Component owner) : base(owner) { }
        protected override List<IGH_Param> Target => m_owner.Params.Input;
        public override int AddParameter(IGH_Param param) { m_owner.Params.RegisterInputParam(param); return ParamCount - 1; }
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(GH_Component owner) : base(owner) { }
        protected override List<IGH_Param> Target => m_owner.Params.Output;
        public override int AddParameter(IGH_Param param) { m_owner.Params.RegisterOutputParam(param); return ParamCount - 1; }
        public void RegisterParam(IGH_Param param) => AddParameter(param);

        public void RegisterParam(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            => Add(param, name, nickname, description, access, new object[0]);

        public void Register_DoubleParam(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item)
            => AddNumberParameter(name, nickname, description, access);
        public void Register_IntegerParam(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item)
            => AddIntegerParameter(name, nickname, description, access);
        public void Register_StringParam(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item)
            => AddTextParameter(name, nickname, description, access);
        public void Register_VectorParam(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Parameters.Param_Vector(), name, nickname, description, access, new object[0]);
    }

    /// <summary>A component's input and output parameters.</summary>
    public class GH_ComponentParamServer
    {
        private readonly GH_Component m_owner;

        internal GH_ComponentParamServer(GH_Component owner) => m_owner = owner;

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        private void Adopt(IGH_Param p, GH_ParamKind kind)
        {
            ((GH_DocumentObject)p).SetOwner(m_owner, kind);
            if (m_owner.AttributesOrNull is IGH_Attributes parent) p.Attributes = new GH_LinkedParamAttributes(p, parent);
        }

        public bool RegisterInputParam(IGH_Param p) { Input.Add(p); Adopt(p, GH_ParamKind.input); return true; }
        public bool RegisterOutputParam(IGH_Param p) { Output.Add(p); Adopt(p, GH_ParamKind.output); return true; }

        public bool UnregisterInputParameter(IGH_Param p) => UnregisterInputParameter(p, true);

        /// <summary>Removes the input; isolating it also cuts its wires.</summary>
        public bool UnregisterInputParameter(IGH_Param p, bool isolate)
        {
            if (isolate) p.RemoveAllSources();
            return Input.Remove(p);
        }

        /// <summary>Re-attaches every parameter to this component and its attributes.</summary>
        public void RepairParamAssociations()
        {
            foreach (var p in Input) Adopt(p, GH_ParamKind.input);
            foreach (var p in Output) Adopt(p, GH_ParamKind.output);
            m_owner.Attributes.ExpireLayout();
        }

        /// <summary>Makes every wire known at both of its ends.</summary>
        public bool RepairProxyParams(GH_Document document)
        {
            foreach (var p in Input)
                foreach (var s in p.Sources.Where(s => !s.Recipients.Contains(p)))
                    s.Recipients.Add(p);
            return true;
        }
    }
}
