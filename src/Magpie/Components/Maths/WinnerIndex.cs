/*
 * Reads a list of numbers and outputs the position of its largest value, as computed by the
 * MaxIndex extension.
 */
using Grasshopper.Kernel;
using Magpie.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Magpie.Components.Maths
{
    internal class WinnerIndex : MagComponent
    {
        public WinnerIndex()
          : base("Winner Index", "Winner",
              "Gets the index of the max value in a tensor.")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Tensor", "T", "Given Tensor", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_IntegerParam("Index", "I", "Winner Feature's Index");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<double> list = new List<double>();
            // List access gathers every item of one input branch into this list per solve, so a
            // tree input yields one index per branch.
            DA.GetDataList(0, list);
            DA.SetData(0, list.MaxIndex());
        }


        public override GH_Exposure Exposure => GH_Exposure.septenary;
        protected override Bitmap Icon => Resources.Winner;
        /// <summary>
        /// This GUID identifies the component in saved definitions, so changing it breaks files
        /// that already contain it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1306C992-3BEA-45D5-AE33-4B786AEFC3C7");
    }
}
