/*
 * Runs a machine on a list of numbers and outputs the computed list. The computation method is
 * picked once per solution, from the length of the first input list, and its name is shown as the
 * component message.
 */
using System.Collections.Generic;
using Accord.Neuro;
using Accord.Neuro.Networks;
using Grasshopper.Kernel;
using Magpie.GH;
using Magpie.Types;

namespace Magpie.Components.Tools
{
    public class Computer : OtherComponent
    {
        /// <summary>
        /// Set true by BeforeSolveInstance and cleared after the first SolveInstance call of a
        /// solution, so the method is not chosen again for later iterations.
        /// </summary>
        private bool init;
        public Computer() : base("Computer", "Computer", "Computes values with test-data") { }
        protected override System.Drawing.Bitmap Icon => Magpie.Properties.Resources.computer;
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH.Param_Machine());
            pManager.AddNumberParameter("Input", "I", "Input Data to compute values from", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) => pManager.AddNumberParameter("Output", "O", "Computed Data (For Boltzmann and NeuralNetwork machines)", GH_ParamAccess.list);

        protected override void BeforeSolveInstance() => init = true;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Machine m = null;
            DA.GetData(0, ref m);
            List<double> d = new List<double>();
            DA.GetDataList(1, d);
            if (init)
            {
                // The method is chosen from d.Count, and later lists in the same solution reuse it
                // even if their length differs.
                m.Value.SelectComputationMethod(d.Count);
                Message = m.Value.MethodName;
                init = false;
            }
            DA.SetDataList(0, m.Value.Compute(d.ToArray()));
        }
        public override System.Guid ComponentGuid => new System.Guid("C4C6D847-219D-4017-AAE6-9081F01B1DA7");
    }
}
