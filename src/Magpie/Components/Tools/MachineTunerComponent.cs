/*
 * Produces TuningData for a machine component and reshapes its own inputs to match that machine's
 * tuning type. Iteration and LearningRate are fixed inputs. The rest are rebuilt from
 * ParamNamesByType whenever Model is assigned: on button release or double click via GetModel, and
 * when a saved file is read. SolveInstance reads those inputs by name, falls back to per-type
 * defaults, and packs everything into one TuningData. The model type and alpha flag are saved with
 * the document so the inputs can be rebuilt on load.
 */
using System;
using Grasshopper.Kernel;
using Magpie.AbstractMachines;
using System.Drawing;
using Rhino.Render;
using Magpie.Kernel;
using System.Linq;
using System.Collections.Generic;
using Grasshopper.Kernel.Parameters;
using Magpie.GH;

namespace Magpie.Components.Tools
{
    public class MachineTunerComponent : GH_SuperComponent
    {
        public MachineTunerComponent() : base("Kernel Tuner", "Tuner", "Details for tuning the machine", "Refresh !!")
        {
        }

        protected override Bitmap Icon => Properties.Resources.adjustment;

        public override Guid ComponentGuid => new Guid("77CE132D-9687-457E-9226-104D5907303F");
        Func<string> MakeString;

        private TuningMODEL _model = new TuningMODEL();

        // how different machines would have different settings
        // define them based on machine type
        Dictionary<TuningType, string[]> ParamNamesByType = new Dictionary<TuningType, string[]>
        {
            { TuningType.Classifier, new string[] {"Seed","BiPolarity"} },
            { TuningType.SOM, new string[] {"Seed","Radius"} },
            { TuningType.Contrastive_Divergence, new string[] {"Momentum","Decay"} },
            { TuningType.Levenberg_Marquardt, new string[] {"Seed","Adjustment","Jacobean","α","β"} },
            { TuningType.BackPropagation, new string[] {"Seed","Momentum"} },
            { TuningType.Delta_Rule, new string[] {"Seed"} },
            { TuningType.Resilient_BackPropagation, new string[] {"Seed"} },
            { TuningType.NAN, new string [0] },
            { TuningType.Evolutionary, new string[] { "Seed", "Population", "Momentum" } },
        };


        // How many inputs are already present in the inputs
        int FixedParamCount = 2;

        /// <summary>
        /// Assigning a NAN model, or one equal to the current model by ==, is ignored. Otherwise
        /// the message shows the type with underscores as spaces (for example Levenberg Marquardt),
        /// and the inputs are rebuilt.
        /// </summary>
        public TuningMODEL Model
        {
            get => _model;
            set
            {
                if (value == _model || value.TYPE == TuningType.NAN)
                {
                    return;
                }
                _model = value;

                Message = _model.TYPE.ToString().Replace("_", " ");


                RedefineInputs();
            }
        }
        /// <summary>
        /// Keeps the first FixedParamCount inputs and makes the rest match the names for the
        /// current type, plus "Alpha" first when ALPHA is set.
        /// </summary>
        void RedefineInputs()
        {
            // Example: going from SOM without alpha to Contrastive_Divergence with alpha gives the
            // names Alpha, Momentum and Decay, so Seed and Radius are removed and all three new
            // inputs are added.
            List<string> itemnames = ParamNamesByType[_model.TYPE].ToList();
            if (Model.ALPHA)
                itemnames.Insert(0, "Alpha");

            // 1. remove redundant params
            Params.Input.Skip(FixedParamCount).Where(i => !itemnames.Contains(i.Name)).ToList().ForEach(i => Params.UnregisterInputParameter(i, true));
            // 2. add new Params
            var oldnames = (Params.Input.Skip(FixedParamCount)).Select(i => i.Name).ToArray();
            // Each name not already an input becomes a paramsData through CreateParam and then a
            // Grasshopper parameter through paramFactory. Kept inputs stay in place with their
            // wires, and new ones are appended after them.
            var newones = itemnames.Except(oldnames).Select(i => paramsData.CreateParam(i)).ToList();
            newones.ForEach(i => Params.RegisterInputParam(paramFactory(i)));

            Params.RepairParamAssociations();
            Attributes.ExpireLayout();
            Attributes.PerformLayout();

            GH_Document doc;
            // Proxy repair and cache clearing need a document, so they are skipped while the
            // component is not in one.
            if ((doc = OnPingDocument()) == null) return;
            Params.RepairProxyParams(doc);
            doc.DestroyAttributeCache();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Iteration", "", "", GH_ParamAccess.item);
            pManager.AddNumberParameter("LearningRate", "", "The value determines speed of learning.\nIt would be also equivalent the Levenberg's damping factor (lambda) ", GH_ParamAccess.item,0.1);
            pManager[1].Optional = true;
            pManager[0].Optional = true;
            // Recording the count here ties FixedParamCount to the two inputs registered above, so
            // RedefineInputs skips past Iteration and LearningRate.
            FixedParamCount = pManager.ParamCount;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Tuner());
        }


        private Param_Integer CreateNamevalueParam(paramsData a)
        {
            var Namevalue = new Param_Integer()
            {
                Name = a.Name,
                NickName = a.Name,
                Description = a.Desc,
            };

            // Each name gets its position as its value, so "Low|High" maps Low to 0 and High to 1.
            // ToList forces the lazy Select to run; without it no values would be added.
            a.NameValues.Split('|').Select((n, v) =>
            {
                Namevalue.AddNamedValue(n, v);
                return n;
            }).ToList();

            return Namevalue;
        }
        private IGH_Param paramFactory(paramsData a)
        {
            // Unknown types fall back to an integer parameter. Every created input is optional, so
            // an empty one leaves the defaults in SolveInstance.
            var newParam = (a.Type) switch
            {
                ParamType.NUM => new Param_Number() as IGH_Param,
                ParamType.INT => new Param_Integer() as IGH_Param,
                ParamType.BOOL => new Param_Boolean() as IGH_Param,
                ParamType.NameValues => CreateNamevalueParam( a),
                _ => new Param_Integer() as IGH_Param,
            };
            newParam.Name = a.Name;
            newParam.NickName = a.Name;
            newParam.Description = a.Desc;
            newParam.Optional = true;
            return newParam;
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These starting values remain unless an input overwrites them; a type with no case
            // below, such as NAN, ends with iteration 500 and seed 12.
            int iteration = 500, seed = 12, population = 100;
            double learningRate = 1e-1, alpha = 0.5, momentum = 0, decay = 0, adjustment = 0;
            bool jacobean = false;
            DA.GetData("LearningRate", ref learningRate);
            // Alpha is read only when the model asks for it; left empty it becomes 0.2, while
            // models without alpha keep 0.5.
            if (Model.ALPHA) if (!DA.GetData("Alpha", ref alpha)) alpha = 0.2;
            // Several inputs share slots in TuningData: α and Radius go into momentum, β into
            // decay, and BiPolarity into jacobean.
            switch (Model.TYPE)
            {
                case TuningType.Levenberg_Marquardt:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 20;
                    // Any Levenberg iteration count above 200 is clamped to 200.
                    if (iteration > 200)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Levenberg's iteration must be not above 200");
                        iteration = 200;
                    }
                    if (!DA.GetData("α", ref momentum)) momentum = 0;
                    if (!DA.GetData("β", ref decay)) decay = 1;
                    if (!DA.GetData("Adjustment", ref adjustment)) adjustment = 0.1;
                    if (!DA.GetData("Jacobean", ref jacobean)) jacobean = false;
                    DA.GetData("Seed", ref seed);



                    break;
                case TuningType.Classifier:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 10;
                    DA.GetData("Seed", ref seed);
                    DA.GetData("BiPolarity", ref jacobean);
                    break;
                case TuningType.SOM:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 2000;
                    if (!DA.GetData("Radius", ref momentum)) momentum = 1;
                    DA.GetData("Seed", ref seed);
                    break;
                case TuningType.Contrastive_Divergence:
                    if (!DA.GetData("Iteration", ref iteration)) iteration = 2000;
                    if (!DA.GetData("Momentum", ref momentum)) momentum = 0.2;
                    if (!DA.GetData("Decay", ref decay)) decay = 1e-3;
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
            }

            DA.SetData(0, new TuningData(Model.TYPE, iteration, seed, learningRate, alpha, momentum, decay, adjustment, jacobean, population));

        }
        /// <summary>
        /// Keeps only the last Param_Tuner recipient wired to the output and disconnects the
        /// others, then returns the Model of that recipient's parent component. With no such
        /// recipient it returns a default TuningMODEL, and a parent that is not an
        /// ITunableComponent throws.
        /// </summary>
        private TuningMODEL GetModel()
        {
            // removing connectoin and get the companied model
            var tunerParam = Params.Output[0];
            var TunerParamConnections = tunerParam.Recipients.Where(i => i is GH.Param_Tuner).ToList();
            if (!TunerParamConnections.Any()) return new TuningMODEL();

            var theParam = TunerParamConnections.Last();
            TunerParamConnections.Remove(theParam);
            TunerParamConnections.ForEach(i => i.RemoveSource(tunerParam));
            if (!(theParam.Attributes.Parent.DocObject is ITunableComponent component)) throw new Exception("No ITunable Component is available");
            return component.Model;
        }
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            var modelText = "NAN";
            // A missing or unparsable modeltext leaves the current model in place. The model is
            // assigned before base.Read, so the type-specific inputs exist before the base reads
            // the stored parameters.
            if (reader.TryGetString("modeltext", ref modelText) && Enum.TryParse<TuningType>(modelText, out TuningType result))
            {
                Model = new TuningMODEL(result, reader.GetBoolean("alpha"));
            }

            return base.Read(reader);
        }
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The type name is stored as text so Read can parse it back with Enum.TryParse.
            writer.SetString("modeltext", _model.TYPE.ToString());
            writer.SetBoolean("alpha", _model.ALPHA);
            return base.Write(writer);
        }


        /// <summary>
        /// Button release and double click both pull the model from the connected machine and
        /// rebuild the inputs through the Model setter.
        /// </summary>
        public override void OnReleaseButton()
        {
            Model = GetModel();
        }
        public override void OnDoubleClick()
        {
            Model = GetModel();
        }
        public override void AfterDoubleClick()
        {
        }
    }

}
