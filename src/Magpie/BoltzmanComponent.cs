/*
 * Grasshopper component that trains a restricted Boltzmann machine on a tree of numbers and
 * outputs the machine together with each row's reduced-dimension values. SolveInstance reads the
 * data, the target dimension and the tuning, then either creates a new machine or keeps teaching
 * the stored one, depending on what IsNewMachine returns for the dimension, the row length and the
 * tuning hash. Model declares contrastive divergence as the tuning type for this component.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Properties;
using static Magpie.Components.MagPieExtensions;
using TuningType = Magpie.Components.TuningType;

namespace Magpie
{
    internal class BoltzmanComponent : NeuralComponents<BoltzmanMachine>
    {
        public override Components.TuningMODEL Model { get; } = new(TuningType.Contrastive_Divergence);

        public BoltzmanComponent()
            : base("Boltzmann Kernel", "Boltzmann", "Creating a Bernouli-Restricted-Boltzmann Kernel for Dimension Reduction")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Dimension", "Dimension", "Output Dimensionality", GH_ParamAccess.item,2);
            pManager.AddParameter(new Param_Tuner());

            // The tuner input and the data input are optional, so the component can sit
            // unconnected; an empty data tree ends the solve early.
            pManager[2].Optional = true;
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
            pManager.Register_DoubleParam("Input Dimensions", "D", "New  dimensions of initial given features",GH_ParamAccess.tree );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetDataTree(0, out GH_Structure<GH_Number> xData);

            if(xData?.IsEmpty == true) return;
            // Used only if no tuner is connected; the dimension likewise keeps 2 when its input
            // gives nothing.
            var tune = TuningData.For(TuningType.Contrastive_Divergence);
            var dim = 2;

            DA.GetData(1, ref dim);
            DA.GetData(2, ref tune);

            var data = xData.ToMatrix();

            // When IsNewMachine returns true, a new machine is built from scratch; otherwise the
            // existing one is taught tune.Iteration more steps, so repeated solutions keep adding
            // training to the same machine.
            if (IsNewMachine(dim, data[0].Length, tune.GetHashCode()))
                Machine = BoltzmanMachine.Create(data, dim, tune);
           else
               Machine.Teach(tune.Iteration, data);

           DA.SetData(0, Machine);

            // Each input row is passed through ComputeDimension, and the jagged result becomes the
            // output tree, one branch per row.
            var dimensions = data.Select(i => Machine.ComputeDimension(i)).ToArray();
            DA.SetDataTree(1, dimensions.ToTree());
            
        }

        protected override Bitmap Icon => Resources.boltzmann;

        public override Guid ComponentGuid => new("26523C4E-4D7A-420C-8ACA-D79CD8705370");
    }
}
