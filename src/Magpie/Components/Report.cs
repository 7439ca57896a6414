/*
 * Reports on a machine received through the machine parameter: its text report, its loss, and its
 * iteration count. Without a connected machine it returns before setting any output.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Magpie.AbstractMachines;
using Magpie.GH;
using Magpie.Properties;
using Param_Machine = Magpie.GH.Param_Machine;

namespace Magpie.Components
{
    internal class Report : MagComponent
    {
        public Report()
          : base("Report", "Report",
              "Creates Report out of a machine")
        {
        }

        protected override Bitmap Icon => Resources.Report;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH.Param_Machine());
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_StringParam("Report", "", "Details about the machine",GH_ParamAccess.item);
            pManager.Register_DoubleParam("Loss", "", "Details about the machine");
            pManager.Register_IntegerParam("Iteration", "", "Details about the machine");

        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IMachine machine = null;
            if (!DA.GetData(0, ref machine)) return;
            // The report goes out as a list, one output item per entry GetReport yields.
            DA.SetDataList(0, machine.GetReport());
            DA.SetData(1, machine.Loss);
            // Only an INeuralMachine has an iteration count. For any other machine the failed cast
            // gives null, and the ?? sends 0 instead.
            DA.SetData(2, (machine as INeuralMachine)?.Iteration??0);
        }

        public override Guid ComponentGuid => new Guid("9BDDD0A5-787D-4AAF-B8D6-1668B75D763A");
    }
}
