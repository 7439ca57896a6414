/*
 * Builds a principal component analysis machine from rows of numbers and projects those same rows
 * with it. A persistent "standard" flag, toggled from the right-click menu, selects standardizing
 * or only centering the data; BeforeSolveInstance turns it into the method field before SolveData
 * runs. SolveData then outputs the machine, the projected rows, the means, the component vectors
 * and their proportions, each under the current iteration.
 */
using Grasshopper.Kernel;
using Magpie.GH;
using Magpie.Machine;
using Magpie.Properties;
using System;
using System.Drawing;
using Accord.Statistics.Analysis;
using System.Windows.Forms;
using Magpie.Components;

namespace Magpie.Components.Machines
{
    public class PrincipalComponent : MultiProcessComponent
    {
        /// <summary>
        /// Refreshed from the stored "standard" flag before every solve, so the menu choice takes
        /// effect on the next solution.
        /// </summary>
        PrincipalComponentMethod method;

        public PrincipalComponent() : base
        (
            "PCA Machine",
            "PCA",
            "Create a Principal-Component-Analysis Machine"
        )
        {
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            // With no stored value, the flag is false and "Center Method" shows as checked.
            var standard = GetValue("standard", false);

            Menu_AppendItem(menu, "Center Method", itemClick, true, !standard).ToolTipText =
                "It will be run on the mean - centered data\n " +
                "In Principal Component Analysis this means the method will operate on " +
                "the Covariance matrix of the given data.";

            Menu_AppendItem(menu, "Standardize Method", itemClick, true, standard).ToolTipText =
                "It will be run on the mean - centered and standardized data. " +
                "In Principal Component Analysis this means the method will operate on the Correlation matrix of the given data." +
                "One should always choose to standardize when dealing with different units of variables.";
        }

        void itemClick(object sender, EventArgs e)
        {
            RecordUndoEvent("Change Mode");
            // Only "Standardize Method" begins with "S", so it sets the flag to true and "Center
            // Method" sets it to false.
            SetValue("standard", sender.ToString().StartsWith("S"));
            this.ExpireSolution(true);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Data", "X", "number[][] To do analysis on", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Dimension", "D", "The length of output vectors", GH_ParamAccess.item, 2);
            pManager[0].Optional = true;
            pManager[1].Optional = true;

        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
            pManager.Register_DoubleParam("Result Vectors", "R",
                "The result of the applying the transformation (Computing Process of the Kernel) to given vectors (InputData)", GH_ParamAccess.tree);
            pManager.Register_DoubleParam("Mean", "M", "The vectors of Start and End of the Axises");
            pManager.Register_DoubleParam("EigenVector", "A", "The vectors of Start and End of the Axises", GH_ParamAccess.tree);
            pManager.Register_DoubleParam("Proportions", "P", "The respective role each component plays in the data set.", GH_ParamAccess.list);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.method = GetValue("standard", false) ? PrincipalComponentMethod.Standardize : PrincipalComponentMethod.Center;
            this.Message = $"{method}";
        }

        protected override void SolveData(IGH_DataAccess DA, double[][] data)
        {
            // Overwritten by GetData when the Dimension input has a value; the input itself
            // defaults to 2.
            var dimension = 0;
            DA.GetData(1, ref dimension);

            var pca = new PCAMachine(method, data, dimension);
            // The machine is fitted and applied to the same rows, so Result Vectors are the
            // reduced form of the inputs.
            var result = pca.Transform(data);

            var h = DA.Iteration;
            var path = new Grasshopper.Kernel.Data.GH_Path(h);

            // The incrementing counter writes outputs 0 to 4 in the order they are registered, so
            // moving an output parameter means moving its call here too.
            var iter = 0;
            DA.SetData(iter++, pca, h);
            DA.SetDataTree(iter++, result.ToTree(path));
            DA.SetDataList(iter++, pca.Machine.Means, h);
            DA.SetDataTree(iter++, pca.Machine.ComponentVectors.ToTree(path));
            DA.SetDataList(iter++, pca.Proportions, h);
        }

        protected override System.Drawing.Bitmap Icon => Resources.PCA;

        public override Guid ComponentGuid
        {
            get { return new Guid("E3DF43DD-DAE5-40DB-AF17-31BAB5AEDACE"); }
        }
    }
}
