/*
 * Grasshopper component that builds a TuningData object whose extra inputs depend on the selected
 * TuningType. Three inputs are fixed (Seed, Iteration, LearningRate), and everything after them is
 * dynamic. Setting Model schedules PostSolution, which removes the dynamic inputs the new type
 * does not list in bank, adds the missing ones, and lays the component out again. Write and Read
 * store the model and the dynamic input list, so the inputs can be rebuilt before the base class
 * restores parameter state. SolveInstance reads the inputs by name and applies per-type defaults
 * where they are empty.
 */
using Accord.Statistics.Models.Regression.Fitting;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Magpie.Components
{

    internal class MachineTuner : MagPie_Component
    {
        /// <summary>
        /// PostSolution indexes bank with this value, and bank has no NAN entry, so a listed type
        /// must be set before PostSolution runs.
        /// </summary>
        TuningType _model = TuningType.NAN;
        /// <summary>
        /// For each tuning type, these are the inputs added after the three fixed ones; their names
        /// must match the names SolveInstance passes to GetData.
        /// </summary>
        readonly Dictionary<TuningType, paramsData[]> bank = new Dictionary<TuningType, paramsData[]>()
        {
            { TuningType.Classifier, new paramsData[]{new paramsData(ParamType.NUM, "Alpha"),
            new paramsData(ParamType.BOOL, "BiPolarity"), new paramsData(ParamType.NUM, "Adjustment")  } },
            { TuningType.SOM, new paramsData[]{new paramsData(ParamType.NUM, "Radius")  } },
            { TuningType.Contrastive_Divergence, new paramsData[]{new paramsData(ParamType.NUM, "Alpha"), new paramsData(ParamType.NUM, "Momentum"), new paramsData(ParamType.NUM, "Decay")  } },
            { TuningType.Levenberg_Marquardt, new paramsData[]{new paramsData(ParamType.NUM, "Alpha"), new paramsData(ParamType.NUM, "Adjustment"), new paramsData(ParamType.BOOL, "Jacobean"), new paramsData(ParamType.NUM, "α"), new paramsData(ParamType.NUM, "β")  } },
            { TuningType.BackPropagation, new paramsData[]{new paramsData(ParamType.NUM, "Alpha"), new paramsData(ParamType.NUM, "Momentum")  } },
            { TuningType.Delta_Rule, new paramsData[]{new paramsData(ParamType.NUM, "Alpha")  } },
            { TuningType.Resilient_BackPropagation, new paramsData[]{new paramsData(ParamType.NUM, "Alpha")  } },
            { TuningType.Evolutionary, new paramsData[]{new paramsData(ParamType.NUM, "Alpha"), new paramsData(ParamType.INT, "Population"),
                new paramsData(ParamType.NUM, "Momentum")
            } }
        };

        public MachineTuner() : base("Machine Tuner", "Details for tuning the machine")
        {
        }

        protected override Bitmap Icon => Resources.adjustment;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        public override Guid ComponentGuid => new Guid("77CE132D-9687-457E-9226-104D5907303F");
        /// <summary>
        /// Assigning the current value does nothing. A change schedules PostSolution with a 20 ms
        /// delay, so the input list changes between solutions rather than during one.
        /// </summary>
        public TuningType Model { get => _model; set {
                if (_model == value) { return; }
                _model = value;
                OnPingDocument().ScheduleSolution(20, PostSolution);
            } }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Seed", "", "Random Seed",GH_ParamAccess.item);
            pManager.AddIntegerParameter("Iteration", "", "", GH_ParamAccess.item);
            pManager.AddNumberParameter("LearningRate", "", "The value determines speed of learning.\nIt would be also equivalent the Levenberg's damping factor (lambda) ", GH_ParamAccess.item,0.1);
            pManager[1].Optional = true;
            pManager[0].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new Param_Tuner());
        }
        /// <summary>
        /// Each '|'-separated entry in NameValues becomes a named value equal to its zero-based
        /// position, so "A|B|C" gives A = 0, B = 1 and C = 2; ToList forces the Select to run for
        /// its side effect.
        /// </summary>
        Param_Integer CreateNamevalueParam(paramsData a)
        {
            Param_Integer p = new Param_Integer()
            {
                Name = a.Name,
                NickName = a.Name,
                Description =a.Desc
            };
            a.NameValues.Split('|').Select((n,v)=> { p.AddNamedValue(n, v);
                return n;
                }).ToList();
            return p;
        }
        /// <summary>
        /// Maps a parameter back to the type tag written by Write; any parameter not matched is
        /// tagged INT.
        /// </summary>
        ParamType GetParamType(IGH_Param a)
        {
            if (a is Param_Integer) { return ParamType.INT; }
            if (a is Param_Boolean) { return ParamType.BOOL; }
            if (a is Param_Number) { return ParamType.NUM; }
            return ParamType.INT;
        }
        /// <summary>
        /// Every dynamic input is made optional so that an empty input falls back to the per-type
        /// default in SolveInstance; name and nickname both take the data name because
        /// SolveInstance looks inputs up by name.
        /// </summary>
        IGH_Param paramFactory(paramsData a)
        {
            IGH_Param param;
            switch (a.Type)
            {
                case ParamType.NUM:
                    param = new Param_Number();
                    break;
                case ParamType.INT:
                    param = new Param_Integer();
                    break;
                case ParamType.BOOL:
                    param = new Param_Boolean();
                    break;
                case ParamType.NameValues:
                    param = CreateNamevalueParam(a);
                    break;
                default:
                    param = new Param_Integer();
                    break;
            }
            param.Name = a.Name;
            param.NickName = a.Name;
            param.Description = a.Desc;
            
            param.Optional = true;
            return param;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("model", (int)_model);
            // Only inputs after the first three are saved, each as "TYPE:Name", for example
            // "NUM:Radius", which Read later parses by splitting on '|' and then on ':'.
            var commonParam = Params.Input.Skip(3).ToList();
            writer.SetString("names", commonParam.Select(i => $"{GetParamType(i)}:{i.Name}").ToStringChain());

                        return base.Write(writer);
        }
        public override bool Read(GH_IReader reader)
        {
            // _model is set directly, bypassing the setter, so loading does not schedule
            // PostSolution.
            _model = (TuningType)reader.GetInt32("model");
            foreach (var comp in reader.GetString("names").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = comp.Split(':');
                // An unknown type tag aborts the read with false before base.Read runs.
                if (!Enum.TryParse(pair[0], out ParamType result)) { return false; }
                paramsData data = new paramsData(result,pair[1]);
                // The saved inputs are registered before base.Read so that they exist when the
                // base class restores parameter state.
                Params.RegisterInputParam(paramFactory(data));

            }
            

            return base.Read(reader);
        }
        void PostSolution(GH_Document doc)
        {
            var pslot = bank[_model];
            var itemnames = pslot.Select(i => i.Name).ToList();
            // Example: switching from SOM to BackPropagation removes Radius here, and the next
            // step adds Alpha and Momentum.
            Params.Input.Skip(3).Where(i => !itemnames.Contains(i.Name)).ToList().ForEach(i => { Params.UnregisterInputParameter(i); });

            var inCommonNames = Params.Input.Skip(3).Select(i => i.Name).ToArray();
            // This is a lazy query, but inCommonNames was taken before any registration, so it
            // yields the same items when read again for Message below.
            var notInCommonParam = pslot.Where(i => !inCommonNames.Contains(i.Name));
            notInCommonParam.Select(i => {
                var k = paramFactory(i);
                Params.RegisterInputParam(k);
                return k;
            }).ToList();
            // The message lists only the inputs that were just added.
            Message = notInCommonParam.Select(i => i.Name).ToStringChain();
            // After the input list changes, associations and layout are repaired, proxy parameters
            // and the attribute cache are refreshed, and the solution is expired to recompute with
            // the new inputs.
            Params.RepairParamAssociations();
            Attributes.ExpireLayout();
            Attributes.PerformLayout();

            Params.RepairProxyParams(doc);
            doc.DestroyAttributeCache();
            ExpireSolution(true);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // General fallbacks; each case below replaces them with its own default when an input
            // gives no value.
            int iter = 500;
            int seed = 5;
            int pop = 100;
            double lr = 0.1;
            double alpha = 0.5;
            double momentum = 0;
            double decay = 0;
            double adjustment = 0;

            bool jacobean = false;
            DA.GetData(0, ref seed);
            // Read by name; its input default is 0.1.
            DA.GetData("LearningRate", ref lr);
            
            // Some values reuse shared slots: BiPolarity and Jacobean go into jacobean, Radius and
            // α into momentum, and β into decay.
            switch (Model)
            {
                case TuningType.Classifier:
                    if (!DA.GetData("Iteration", ref iter)) { iter = 200; }
                    if (!DA.GetData("Alpha", ref alpha)) { alpha = 1; }
                    if (!DA.GetData("BiPolarity", ref jacobean)) { jacobean = true; }
                    if (!DA.GetData("Adjustment", ref adjustment)) { adjustment = 0.1; }
                    break;
                case TuningType.SOM:
                    if (!DA.GetData("Iteration", ref iter)) { iter = 2000; }
                    if (!DA.GetData("Radius", ref momentum)) { momentum = 1; }
                    break;
                case TuningType.Contrastive_Divergence:
                    if (!DA.GetData("Iteration", ref iter)) { iter = 2000; }
                    if (!DA.GetData("Alpha", ref alpha)) { alpha = 1; }
                    if (!DA.GetData("Momentum", ref momentum)) { momentum = 0.2; }
                    if (!DA.GetData("Decay", ref decay)) { decay = 0.001; }
                    break;
                case TuningType.BackPropagation:
                    if (!DA.GetData("Iteration", ref iter)) { iter = 1000; }
                    if (!DA.GetData("Alpha", ref alpha)) { alpha = 1; }
                    if (!DA.GetData("Momentum", ref momentum)) { momentum = 0.1; }
                    break;
                case TuningType.Levenberg_Marquardt:
                    if (!DA.GetData("Iteration", ref iter)) { iter = 200; }
                    if (!DA.GetData("Alpha", ref alpha)) { alpha = 1; }
                    if (!DA.GetData("α", ref momentum)) { momentum = 0; }
                    if (!DA.GetData("β", ref decay)) { decay = 1; }
                    if (!DA.GetData("Adjustment", ref adjustment)) { adjustment = 0.1; }
                    if (!DA.GetData("Jacobean", ref jacobean)) { jacobean = true; }
                    break;
                case TuningType.Evolutionary:
                    if (!DA.GetData("Iteration", ref iter)) { iter = 1000; }
                    if (!DA.GetData("Alpha", ref alpha)) { alpha = 1; }
                    if (!DA.GetData("Momentum", ref momentum)) { momentum = 0.3; }
                    if (!DA.GetData("Population", ref pop)) { pop = 100; }
                    break;
                case TuningType.Delta_Rule:
                case TuningType.Resilient_BackPropagation:
                    if (!DA.GetData("Iteration", ref iter)) { iter = 800; }
                    if (!DA.GetData("Alpha", ref alpha)) { alpha = 1; }
                    break;
                default:
                    break;
            }

            // The arguments are positional, so their order must match the TuningData constructor.
            DA.SetData(0, new TuningData(Model, iter, seed, lr, alpha, momentum, decay,adjustment,jacobean,pop));
        }

    }
}
