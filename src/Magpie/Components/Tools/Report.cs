/*
 * Reads any machine from its single input and reports on it: the lines from GetReport, its Loss,
 * and its iteration count.
 */
using System;
using System.Drawing;
using Accord.Statistics;
using Grasshopper.Kernel;
using Magpie.AbstractMachines;
using Magpie.GH;
using Magpie.Kernel;
using Rhino.Geometry;

namespace Magpie.Components.Tools
{
    public class Report : OtherComponent
    {

        public Report() : base("Report", "Report", "Creates Report out of a machine") { }
        protected override Bitmap Icon => Properties.Resources.Report;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH.Param_Machine());
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The report is set as a list, one string per item that GetReport returns.
            pManager.Register_StringParam("Report", "", "Details about the machine");
            pManager.Register_DoubleParam("Loss", "", "Details about the machine");
            pManager.Register_IntegerParam("Iteration", "", "Details about the machine");
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IMachine machine = null;
            // Nothing is output when no machine arrives.
            if (!DA.GetData(0, ref machine)) return;
            DA.SetDataList(0, machine.GetReport());
            DA.SetData(1, machine.Loss);
            // Only an INeuralMachine has an iteration count; any other machine reports 0.
            DA.SetData(2, (machine as INeuralMachine)?.Iteration ?? 0);
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("9BDDD0A5-787D-4AAF-B8D6-1668B75D763A"); }
        }
    }

}
