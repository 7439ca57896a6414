/*
 * Super component that outputs a TuningData object and reshapes its inputs to fit the machine it
 * feeds. Releasing its button or double-clicking the body calls GetModel, which finds a
 * Param_Tuner receiving this component's output, keeps only the last such connection, and reads
 * the TuningMODEL of the component that owns it. Assigning that model rebuilds the inputs at once
 * through RedefineInputs: two fixed inputs (Iteration, LearningRate), then the names listed for
 * the type, with Alpha first when the model's ALPHA flag is set. The model's type name and alpha
 * flag are saved, so reading a file rebuilds the inputs before the base class restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Magpie.AbstractMachines;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Properties;

namespace Magpie.Components
{
    internal class MachineTunerComponent : GH_SuperComponent
    {
        private Func<string> MakeString;
        private TuningMODEL _model = new TuningMODEL();
        /// <summary>
        /// Dynamic input names for each tuning type, added after the fixed inputs; SolveInstance
        /// reads them by these exact names.
        /// </summary>
        private Dictionary<TuningType,string[]> ParamNamesByType = new Dictionary<TuningType,string[]>
        {
            {TuningType.Classifier,new [] { "Seed","BiPolarity" } },
            {TuningType.SOM,new [] { "Seed","Radius" } },
            {TuningType.Contrastive_Divergence,new [] { "Momentum","Decay" } },
            {TuningType.Levenberg_Marquardt,new  [] { "Seed","Adjustment","Jacobean","α","β"} },
            {TuningType.BackPropagation,new [] { "Seed","Momentum"}  },
            {TuningType.Delta_Rule,new [] { "Seed"}  },
            {TuningType.Resilient_BackPropagation,new [] { "Seed"}  },
            {TuningType.NAN,new string[0]  },
            {TuningType.Evolutionary,new [] { "Seed","Population","Momentum"}  },
        };

        /// <summary>
        /// Overwritten in RegisterInputParams with the real number of fixed inputs.
        /// </summary>
        private int FixedParamCount = 2;

        public MachineTunerComponent()
          : base("Kernel Tuner", "Tuner",
            "Details for tuning the machine", "Refresh !!")
        {
        }

        protected override System.Drawing.Bitmap Icon => Resources.adjustment;

        public override Guid ComponentGuid => new Guid("77CE132D-9687-457E-9226-104D5907303F");

        public TuningMODEL Model
        {
            get => _model;
            set
            {
                // NAN is never accepted, so a failed lookup leaves the current inputs in place; on
                // a change the message shows the type name with underscores as spaces, e.g.
                // "Levenberg Marquardt".
                if (value == _model || value.TYPE == TuningType.NAN)
                    return;

                _model = value;
                this.Message = _model.TYPE.ToString().Replace("_", " ");
                RedefineInputs();
            }
        }

        private void RedefineInputs()
        {
            // Example: going from SOM (Seed, Radius) to BackPropagation with ALPHA set gives
            // Alpha, Seed, Momentum; Radius is removed, Seed is kept, and Alpha and Momentum are
            // appended after it, so Alpha is not necessarily the first dynamic input.
            var itemnames = ParamNamesByType[_model.TYPE].ToList();


            if (Model.ALPHA) itemnames.Insert(0, "Alpha");
            Params.Input.Skip(FixedParamCount).Where(i => !itemnames.Contains(i.Name)).ToList().ForEach(
                i => Params.UnregisterInputParameter(i, true));

            var names = Params.Input.Skip(FixedParamCount).Select(i => i.Name).ToArray();
            itemnames.Except(names).Select(i => paramsData.CreateParam(i)).ToList().ForEach(i => Params.RegisterInputParam(paramFactory(i)));


            Params.RepairParamAssociations();

            Attributes.ExpireLayout();
            Attributes.PerformLayout();

            var ghdoc = OnPingDocument();
            // Model can be set from Read before the component is in a document; in that case proxy
            // repair and the attribute cache reset are skipped.
            if (ghdoc == null) return;
            Params.RepairProxyParams(ghdoc);
            ghdoc.DestroyAttributeCache();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Iteration", "",  "",GH_ParamAccess.item);
            pManager.AddNumberParameter("LearningRate", "", 
                "The value determines speed of learning.\nIt would be also equivalent the Levenberg's damping factor (lambda) ",
                GH_ParamAccess.item,0.1);
            pManager[1].Optional = true;
            pManager[0].Optional = true;
            // Records how many inputs are fixed, so dynamic ones are always counted after them.
            FixedParamCount = pManager.ParamCount;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new Param_Tuner());
        }

        private Param_Integer CreateNamevalueParam(paramsData a)
        {
            var q = new Param_Integer
            {
                Name = a.Name,
                NickName = a.Name,
                Description = a.Desc
            };
            a.NameValues.Split('|').Select((n, v) => { q.AddNamedValue(n, v); return n; }).ToList();
            return q;
        }


        private IGH_Param paramFactory(paramsData a)
        {
            IGH_Param p;

            switch (a.Type)
            {
                case ParamType.NUM:
                    p = new Param_Number();
                    break;
                case ParamType.INT:
                    p = new Param_Integer();
                    break;
                case ParamType.BOOL:
                    p = new Param_Boolean();
                    break;
                case ParamType.NameValues:
                    p = CreateNamevalueParam(a);
                    break;
                default:
                    p = new Param_Integer();
                    break;
            }
            p.Name = a.Name;
            p.NickName = a.Name;
            p.Description = a.Desc;
            p.Optional = true;
            return p;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Fallback values; Seed stays 12 for Contrastive_Divergence because that type has no
            // Seed input.
            int iteration = 500, seed = 12, population = 100;
            double lr = 0.1, alpha = 0.5, momentum= 0,  decay = 0, adjustment=0;
            bool jacob = false;
            DA.GetData("LearningRate", ref lr);

            // Alpha is read only when the model asks for it; an empty Alpha input gives 0.2, and
            // models without the flag keep 0.5.
            if (Model.ALPHA && !DA.GetData("Alpha", ref alpha)) 
                alpha = 0.2;

            switch (Model.TYPE)
            {
                case TuningType.Levenberg_Marquardt:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 20;
                    // Levenberg-Marquardt defaults to 20 iterations and is capped at 200 with a
                    // warning, so 500 becomes 200.
                    if (iteration > 200)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Levenberg's iteration must be not above 200");
                        iteration = 200;
                    }
                    if (!DA.GetData("α", ref momentum)) momentum = 0;
                    if (!DA.GetData("β", ref decay)) decay = 1;
                    if (!DA.GetData("Adjustment", ref adjustment)) adjustment = 0.1;
                    if (!DA.GetData("Jacobean", ref jacob)) jacob = false;
                  DA.GetData("Seed", ref seed);
                    break;
                case TuningType.Classifier:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 10;
                    DA.GetData("Seed", ref seed);
                    // BiPolarity is carried in the same slot as Jacobean and stays false when
                    // empty.
                    DA.GetData("BiPolarity", ref jacob);
                    break;
                case TuningType.SOM:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 2000;
                    if (!DA.GetData("Radius", ref momentum)) momentum = 1;
                    DA.GetData("Seed", ref seed);
                    break;
                case TuningType.Contrastive_Divergence:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 2000;
                    if (!DA.GetData("Momentum", ref momentum)) momentum = 0.2;
                    if (!DA.GetData("Decay", ref decay)) decay = 0.001;
                    break;
                case TuningType.BackPropagation:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 1000;
                    if (!DA.GetData("Momentum", ref momentum)) momentum = 0.1;
                    DA.GetData("Seed", ref seed);
                    break;
                case TuningType.Evolutionary:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 1000;
                    if (!DA.GetData("Momentum", ref momentum)) momentum = 0.3;
                    if (!DA.GetData("Population", ref population)) population = 100;
                    DA.GetData("Seed", ref seed);
                    break;
                case TuningType.Delta_Rule:
                case TuningType.Resilient_BackPropagation:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 800;
                    DA.GetData("Seed", ref seed);
                    break;
                default:
                    break;
            }
            DA.SetData(0, new TuningData(Model.TYPE, iteration, seed, lr, alpha, momentum, decay, adjustment, jacob, population));
        }

        private TuningMODEL GetModel()
        {
            // Only Param_Tuner recipients count; all but the last are disconnected from this
            // output, so at most one tuner stays wired.
            IGH_Param tunerParam = Params.Output[0];
            var list= tunerParam.Recipients.Where(i => i is Param_Tuner).ToList();
            // With no tuner connected, a default TuningMODEL is returned and the setter decides
            // whether to apply it.
            if (!list.Any()) return new TuningMODEL();
            var tuner= list.Last();
            list.Remove(tuner);
            list.ForEach(i => i.RemoveSource(tunerParam));

            // The tuner's owning component must be ITunableComponent; otherwise GetModel throws.
            if (!(tuner.Attributes.Parent.DocObject is ITunableComponent comp)) 
                throw new Exception("No ITunable Component is available");
            return comp.Model;
        }

        public override bool Read(GH_IReader reader)
        {
            string modeltext = "NAN";
            // A missing or unparseable model name leaves the model as it is; a valid one goes
            // through the setter, so the inputs are rebuilt before base.Read restores them.
            if (reader.TryGetString("modeltext", ref modeltext) && Enum.TryParse<TuningType>(modeltext, out var m))
                this.Model = new TuningMODEL(m,reader.GetBoolean("alpha"));
            return base.Read(reader);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("modeltext", _model.TYPE.ToString());
            writer.SetBoolean("alpha", _model.ALPHA);
            return base.Write(writer);
        }

        /// <summary>
        /// Both the button release and a double click query the connected component again and apply
        /// its model.
        /// </summary>
        public override void OnReleaseButton() => Model = GetModel();

        public override void OnDoubleClick() => Model = GetModel();

        public override void AfterDoubleClick() { }
    }
}
