/*
 * Builds or keeps training a feed-forward neural network from input and output rows. Each solve
 * wraps the activation and learner integers onto their enumerations, rebuilds the tuning model,
 * and reads tuning data from the tuner input. A fingerprint of those settings, the layer sizes and
 * the row widths decides between creating a fresh VanillaMachine and teaching the existing one
 * further on the same data.
 */
using Accord.Neuro.Learning;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Magpie.Components;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Properties;
using Magpie.Types;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Magpie.Components.Machines
{
    public class VanilaMachineComponent : NeuralComponents<VanillaMachine>
    {
        static string[] LearnerNames;
        static string[] ActivationNames;
        /// <summary>
        /// Replaced on every solve and exposed through Model, so it always matches the latest
        /// learner and activation.
        /// </summary>
        TuningMODEL _model = new TuningMODEL(TuningType.Resilient_BackPropagation, true);

        public VanilaMachineComponent()
         : base("Vanilla Machine", "Vanilla", "Creating a Vanilla Neural-Network machine")
        { }

        protected override System.Drawing.Bitmap Icon => Resources.NN;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Output", "Y", "Kernel Output Data for training", GH_ParamAccess.tree);
            // The hidden layers default to two layers of 7 and 5 neurons.
            pManager.AddIntegerParameter("Hidden Layers", "Layers", "Array of Integers representing the size of hidden layers", GH_ParamAccess.list, 7, 5);

            var p_activation = pManager.AddIntegerParameter("ActivationFunction", "Activation", "", GH_ParamAccess.item, 0);
            var p_learner = pManager.AddIntegerParameter("LearnerType", "Learner", "", GH_ParamAccess.item, 1);
            pManager.AddParameter(new Param_Tuner());

            (pManager[p_learner] as Param_Integer).Fill(((LearnerType)(-1)).GetNames());
            (pManager[p_activation] as Param_Integer).Fill(((ActivationType)(-1)).GetNames());

            pManager[5].Optional = true;
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reused for both integer reads; each GetData overwrites it when its input has a
            // value.
            var temp = 0;

            DA.GetData("ActivationFunction", ref temp);
            // The modulo by Identity + 1 wraps any index onto the eight activations. An input of 9
            // gives 1, which is Bernouli.
            var ACTIVATION = (ActivationType)(temp % ((int)ActivationType.Identity + 1));

            DA.GetData("LearnerType", ref temp);
            // Wraps onto the five learners; an input of 7 gives 7 % 5 = 2, which is
            // Levenberg_Marquardt.
            var LEARNER = (LearnerType)(temp % ((int)LearnerType.Evolutionary + 1));

            // The flag is true only for activations ordered before Linear, namely Gaussian,
            // Bernouli, Sigmoid, BiSigmoid and ReLu.
            _model = new TuningMODEL(LEARNER.Tunner(), ((int)ACTIVATION < (int)ActivationType.Linear));

            Message = $"{LEARNER.ToString().Replace("_", "")} ← [{ACTIVATION}] ";

            GH_Structure<GH_Number> inTree, outTree;
            DA.GetDataTree(0, out inTree);
            DA.GetDataTree(1, out outTree);

            // An empty tree stops the solve after the message is updated, so no machine is output.
            if (inTree.IsEmpty || outTree.IsEmpty) return;

            List<int> layers = new List<int>();
            DA.GetDataList(2, layers);

            // The input and output widths used below are taken from the first row of each matrix.
            var x = inTree.ToMatrix();
            var y = outTree.ToMatrix();

            var tData = TuningData.For(LEARNER.Tunner());
            DA.GetData(5, ref tData);

            // A change in any fingerprint entry (tuning data, layer sizes, input width, output
            // width, activation or learner) builds a new machine; otherwise the current machine
            // trains for tData.Iteration more iterations.
            if (IsNewMachine(new int[] { tData.GetHashCode(), Utilities.GenerateHash(layers), x[0].Length, y[0].Length, (int)ACTIVATION, (int)LEARNER }))
                this.Machine = VanillaMachine.Create(x, y, layers, ACTIVATION, tData);
            else
                Machine.Teach(tData.Iteration, x, y);

            DA.SetData(0, Machine);
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("3CB560B3-AA1F-4D75-8C6F-BFBCB82E802E"); }
        }

        public override TuningMODEL Model => _model;
    }
}
