/*
 * Grasshopper component that trains a neural classifier from a tree of numeric samples and a list
 * of integer labels and outputs the trained machine. SolveInstance turns the tree into sample rows
 * with ExteraTrainer.GetArray, reads hidden size, alpha, iteration count and seed, and builds a
 * ClassifierMagpieNeuralMachine only when there is at least one sample and exactly one label per
 * sample.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

using System;

namespace Magpie.Components
{
    internal class Classification : MagPie_Component
    {
        public Classification()
          : base("Neural Classification Machine", "Classification Machine")
        {
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Classifier;


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Training Inputs", "Inputs", "The list of training inputs.", Grasshopper.Kernel.GH_ParamAccess.tree);
            // Labels are one-hot encoded with max label + 1 classes, so they are expected to be
            // non-negative.
            pManager.AddIntegerParameter("Labels", "Labels", "The list of Labels.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddIntegerParameter("Hidden Neurons", "Hidden", "Number of Hidden Neurons.", Grasshopper.Kernel.GH_ParamAccess.item, 12);
            pManager.AddNumberParameter("Alpha", "Alpha", "Activation's alpha value.", Grasshopper.Kernel.GH_ParamAccess.item, 2);
            pManager.AddIntegerParameter("Iterations", "Iteration", "Number of iterations to teach the network.", Grasshopper.Kernel.GH_ParamAccess.item, 30);
            pManager.AddIntegerParameter("Random Seed", "Seed", "Random seed for the learning algorithm", Grasshopper.Kernel.GH_ParamAccess.item, 4);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new Param_Machine()
                , "Machine", "M", "Neural Machine", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Number> iTree = new GH_Structure<GH_Number>();
            System.Collections.Generic.List<int> labels = new System.Collections.Generic.List<int>();

            DA.GetDataTree<GH_Number>(0, out iTree);
            var inputs = ExteraTrainer.GetArray(iTree);
            DA.GetDataList(1, labels);
            // These local starting values only survive if GetData fails; otherwise the registered
            // defaults (12, 2, 30, 4) or connected values replace them.
            var hiddenNeurons = 5;
            DA.GetData(2, ref hiddenNeurons);
            var alpha = 0.5;
            var iterate = 50;
            var seed = 0;
            DA.GetData(3, ref alpha);
            DA.GetData(4, ref iterate);
            DA.GetData(5, ref seed);
            // A count mismatch or empty input leaves the output unset without any message.
            if (inputs.Length == labels.Count)
            {
                if (inputs.Length != 0)
                    DA.SetData(0, new ClassifierMagpieNeuralMachine(inputs, labels.ToArray(),
                        hiddenNeurons, seed, iterate, alpha));
            }
        }
        /// <summary>
        /// The GUID identifies this component in saved definitions, so changing it breaks existing
        /// files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4772636D-0CD1-4081-BD33-5CECBC4514EE");
    }
}
