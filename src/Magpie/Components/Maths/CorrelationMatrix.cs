/*
 * Computes a correlation matrix from a tree of numbers: the tree is converted to a jagged array,
 * passed to Accord's Correlation, and the result is written back as a tree. Tree access on both
 * input and output hands the whole tree to a single SolveInstance call.
 */
using System;
using System.Drawing;
using static Accord.Statistics.Measures;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.Properties;

namespace Magpie.Components.Maths
{
    internal class CorrelationMatrix : MagComponent
    {
        public CorrelationMatrix()
          : base("CorrelationMatrix", "CorrelationMatrix",
              "CorrelationMatrix")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.septenary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Data", "", "", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_DoubleParam("Matrix", "", "", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetDataTree(0, out GH_Structure<GH_Number> tree);

            // Accord treats rows as observations and columns as variables, giving a square matrix
            // with one row and one column per input column.
            double[][] result = Correlation(tree.ToMatrix());

            DA.SetDataTree(0, result.ToTree());
        }

        protected override Bitmap Icon => Resources.Correlation;
        public override Guid ComponentGuid => new Guid("06E60A13-0994-4D55-823D-F2CCC8BEC38B");
    }
}
