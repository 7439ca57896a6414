/*
 * Grasshopper component that treats each branch of the input number tree as one sample row and
 * computes the correlation matrix of those rows with Accord's Measures.Correlation. Each row of
 * the result is written to its own branch.
 */
using Magpie.Components;
using Accord.Statistics.Models.Regression.Fitting;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Accord.Statistics;

namespace Magpie.Components.Others
{
    public class A_CorrelationMatrix : OtherComponent
    {
        public A_CorrelationMatrix() : base("Correlation Matrix", "CorrelationMatrix", "Creates Correlation-Matrix for the given matrix of samples") { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Data", "D", "Data to analyze", GH_ParamAccess.tree);
            pManager[0].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_DoubleParam("Matrix", "M", "Correlation Matrix", GH_ParamAccess.tree);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Number> t;
            // An empty or unset tree ends the solve with no output, so the optional input can be
            // left unconnected.
            DA.GetDataTree(0, out t); if (t.IsEmpty) return;
            var m = t.ToMatrix();
            var output = Measures.Correlation(m);
            DA.SetDataTree(0, output.ToTree());
        }
        protected override System.Drawing.Bitmap Icon => Magpie.Properties.Resources.Correlation;
        public override System.Guid ComponentGuid => new System.Guid("06E60A13-0994-4D55-823D-F2CCC8BEC38B");
    }
}
