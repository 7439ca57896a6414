/*
 * Grasshopper component that trains a feed-forward network on an input tree and an output tree.
 * Each solve reads the activation and learner indices and rebuilds the tuning model that the base
 * class reads through Model. It then either creates a new VanillaMachine or keeps training the one
 * it already holds. Which happens depends on whether the shape and settings match the previous
 * solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Properties;
using Magpie.Types;
using static Magpie.Components.MagPieExtensions;
using static Magpie.Kernel.Utilities;
using TuningType = Magpie.Components.TuningType;
using TuningMODEL = Magpie.Components.TuningMODEL;

namespace Magpie
{
    internal class VanilaMachineComponent:NeuralComponents<VanillaMachine>
    {
        private static string[] LearnerNames;
        private static string[] ActivationNames;

        public VanilaMachineComponent()
            : base("Vanilla Kernel", "Vanilla", "Creating a Vanilla Neural-Network machine")
        { }

        protected override Bitmap Icon => Resources.NN;

        /// <summary>
        /// Replaced on every solve, so this value only serves before the first one.
        /// </summary>
        private TuningMODEL _model= new(TuningType.Resilient_BackPropagation);
        
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {

            pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Output", "Y", "Kernel Output Data for training", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Hidden Layers", "Layers", "Array of Integers representing the size of hidden layers", GH_ParamAccess.list, new[] { 7, 5 });

            // Both index inputs are filled with their enum names so the user picks by name.
            // SolveInstance wraps out-of-range values.
            var activation = pManager.AddIntegerParameter("ActivationFunction", "Activation", "", GH_ParamAccess.item, 0);
            var learner = pManager.AddIntegerParameter("LearnerType", "Learner", "", GH_ParamAccess.item, 1);

            pManager.AddParameter(new Param_Tuner());

            (pManager[learner] as Param_Integer).Fill(GetNames<LearnerType>());
            (pManager[activation] as Param_Integer).Fill(GetNames<ActivationType>());

            // Index 5 is the tuner parameter added above, so the tuner and the two data inputs may
            // stay unconnected.
            pManager[5].Optional =true;
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int method=0;
            DA.GetData("ActivationFunction", ref method);
            // The index wraps modulo the number of values up to and including Identity, so one
            // past Identity comes back to the first activation. The learner index below wraps the
            // same way up to Evolutionary.
            var aType = (ActivationType)(method % ((int)ActivationType.Identity + 1));
            // The same variable is reused here, so if this read yields nothing the learner index
            // equals the activation index.
            DA.GetData("LearnerType", ref method);
            var lType = (LearnerType)(method % ((int)LearnerType.Evolutionary + 1));

            // The flag is true only for activations declared before Linear in the enum.
            _model = new TuningMODEL(lType.Tunner(), (int)aType < (int)ActivationType.Linear);

            Message = $"{lType.ToString().Replace("_", "")} ← [{aType}] ";

            DA.GetDataTree(0, out GH_Structure<GH_Number> xTree);
            DA.GetDataTree(1, out GH_Structure<GH_Number> yTree);

            // Both trees need data to go on; the message and the tuning model are updated even
            // when they are empty.
            if (xTree.IsEmpty || yTree.IsEmpty) return;

            var hidden = new List<int>();
            DA.GetDataList(2, hidden);



            var x = xTree.ToMatrix();
            var y = yTree.ToMatrix();
            var tune = TuningData.For(lType.Tunner());

            // The learner's default tuning data stays in use unless the tuner input supplies its
            // own.
            DA.GetData(5, ref tune);

            // A change in any of these builds a new machine: tuning, hidden-layer sizes, input
            // width, output width, activation or learner. Otherwise the existing machine is taught
            // tune.Iteration more rounds on the current data.
            if (IsNewMachine(tune.GetHashCode(), GenerateHash(hidden), x[0].Length, y[0].Length, (int)aType, (int)lType))
                Machine = VanillaMachine.Create(x, y, hidden, aType, tune);
            else
                Machine.Teach(tune.Iteration, x, y);

            DA.SetData(0, Machine);
        }

        public override Guid ComponentGuid => new("3CB560B3-AA1F-4D75-8C6F-BFBCB82E802E");

        public override Components.TuningMODEL Model => _model;

    }
}
