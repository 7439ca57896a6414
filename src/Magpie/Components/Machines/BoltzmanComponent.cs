/*
 * Wraps a Bernoulli restricted Boltzmann machine as a Grasshopper component. Each solve reads a
 * numeric tree, an output dimension and optional tuning data. It then either builds a new
 * BoltzmanMachine or calls Teach on the stored one. Finally it outputs the machine along with
 * every input row mapped to its reduced dimensions. Whether it rebuilds or reuses depends on
 * IsNewMachine, which is given the dimension, the feature count and the tuner's hash.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using Magpie.Properties;
using Grasshopper.Kernel.Types;
using Magpie.Kernel;
using System.Linq;
using Grasshopper.Kernel.Data;

namespace Magpie.Components.Machines
{
    public class BoltzmanComponent : NeuralComponents<BoltzmanMachine>
    {
        public BoltzmanComponent() : base("Boltzmann Machine", "Boltzmann", "Creating a Bernouli-Restricted-Boltzmann Kernel for Dimension Reduction") { }

        /// <summary>
        /// The second argument is the alpha flag; a tuner holding a model with ALPHA set shows an
        /// extra Alpha input.
        /// </summary>
        public override TuningMODEL Model { get; } = new TuningMODEL(TuningType.Contrastive_Divergence, true);

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Dimension", "Dimension", "Output Dimensionality", GH_ParamAccess.item, 2);
            pManager.AddParameter(new GH.Param_Tuner());

            // The tuner and the inputs are optional, and Dimension falls back to 2 when left
            // empty.
            pManager[2].Optional = true;
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
            pManager.Register_DoubleParam("Input Dimensions", "D", "New  dimensions of initial given features", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            // basic parameters
            GH_Structure<GH_Number> preXtree;
            DA.GetDataTree(0, out preXtree);
            // Stops before any work when the tree is empty, leaving the outputs unset.
            if (preXtree?.IsEmpty == true) return;
            // Seed is inside TuningData
            TuningData Tuner = TuningData.For(TuningType.Contrastive_Divergence);
            int dim = 2;
            DA.GetData(1, ref dim);
            DA.GetData(2, ref Tuner);
            // Rows of preX are samples and preX[0].Length is taken as the feature count, so the
            // tree needs at least one branch of numbers.
            var preX = preXtree.ToMatrix();

            // every machine param
            if (IsNewMachine(dim, preX[0].Length, Tuner.GetHashCode()))
                Machine = BoltzmanMachine.Create(preX, dim, Tuner);
            else Machine.Teach(Tuner.Iteration, preX);

            // Each row goes through ComputeDimension on the current machine, and the resulting
            // arrays become the branches of output D.
            var tree = preX.Select(i => Machine.ComputeDimension(i)).ToArray().ToTree();
            DA.SetData(0, Machine);
            DA.SetDataTree(1, tree);
        }

        protected override Bitmap Icon => Resources.boltzmann;
        public override Guid ComponentGuid => new Guid("26523C4E-4D7A-420C-8ACA-D79CD8705370");
    }
}
