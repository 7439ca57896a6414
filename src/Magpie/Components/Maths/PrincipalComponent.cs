/*
 * Fits a principal component analysis to a tree of numbers and outputs the fitted machine, the
 * projected data, the means, the component vectors and the proportions. A stored "standard" flag
 * selects centering or standardizing. Each menu click records an undo event, updates that flag and
 * expires the solution, so SolveInstance reads the flag again and reruns with the chosen method.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Accord.Math;
using Accord.Statistics.Analysis;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.AbstractMachines;
using Magpie.GH;
using Magpie.Machine;
using Magpie.Properties;

namespace Magpie.Components.Maths
{
    internal class PrincipalComponent : MagComponent
    {
        public PrincipalComponent()
          : base("PCA Kernel", "PCA",
              "Create a Principal-Component-Analysis Kernel")
        {
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            // The stored flag also decides which item is shown checked, so only one of the two is
            // ticked at a time.
            var standard = GetValue("standard", false);
            // Both items call itemClick, which tells them apart by their text.
            Menu_AppendItem(menu,"Center Method",(o,a)=>itemClick(o,null),true,!standard).ToolTipText=
            "It will be run on the mean - centered data\n In Principal Component Analysis this means the method will operate on the Covariance matrix of the given data.";

            Menu_AppendItem(menu, "Standardize Method", (o, a) => itemClick(o, null), true, standard).ToolTipText = 
                "It will be run on the mean - centered and standardized data. In Principal Component Analysis this means the method will operate on the Correlation matrix of the given data.One should always choose to standardize when dealing with different units of variables.";
        }

        private void itemClick(object sender,EventArgs e)
        {

            RecordUndoEvent("Change Mode");
            // A ToolStripMenuItem's ToString returns its text. "Standardize Method" therefore sets
            // the flag to true, and "Center Method" sets it to false.
            SetValue("standard", sender.ToString().StartsWith("S"));
            ExpireSolution(true);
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
            pManager.Register_DoubleParam("Result Vectors", "R", "The result of the applying the transformation (Computing Process of the Kernel) to given vectors (InputData)", GH_ParamAccess.tree);
            pManager.Register_DoubleParam("Mean", "M", "The vectors of Start and End of the Axises", GH_ParamAccess.item);
            pManager.Register_DoubleParam("EigenVector", "A", "The vectors of Start and End of the Axises", GH_ParamAccess.tree);
            pManager.Register_DoubleParam("Proportions", "P", "The respective role each component plays in the data set.", GH_ParamAccess.list);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var method = GetValue("standard", false) ? PrincipalComponentMethod.Standardize : PrincipalComponentMethod.Center;
            // Shows the active method, Center or Standardize, under the component.
            Message = method.ToString();

            DA.GetDataTree(0, out GH_Structure<GH_Number> tree);
            // With no data the component stops here and sets no outputs.
            if (tree.IsEmpty) return;

            double[][] data = tree.ToMatrix();

            int dim = 0;
            // If the Dimension input is left unconnected, its default of 2 is read into dim
            // instead of the 0 set above.
            DA.GetData(1, ref dim);
            PCAMachine pca = new PCAMachine(method, data,dim);

            // The analysis is applied to the same data it was fitted on, so R holds each input row
            // projected into component space.
            var results = pca.Transform(data);
           

            // Outputs are written in registration order through a running index, so changing the
            // order in RegisterOutputParams means changing these lines the same way.
            int port = 0;   
            DA.SetData(port++,pca);
            DA.SetDataTree(port++, results.ToTree());
            DA.SetDataList(port++, pca.Machine.Means);
            DA.SetDataTree(port++,pca.Machine.ComponentVectors.ToTree());
            DA.SetDataList(port++ , pca.Proportions);
        }

        protected override Bitmap Icon => Resources.PCA;

        public override Guid ComponentGuid => new Guid("E3DF43DD-DAE5-40DB-AF17-31BAB5AEDACE");
    }
}
