/*
 * Grasshopper component that embeds rows of numbers into a lower dimension with the Accord.NET
 * t-SNE implementation. Each solve builds a new TSNE object from the requested output dimension,
 * perplexity and theta, transforms the whole data set at once and outputs one result row per input
 * row. Nothing is kept between solves, so every recomputation starts the embedding again.
 */
using System.Drawing;
using Accord.MachineLearning.Clustering;
using Accord.Math;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.Properties;

namespace Magpie.Components.MachineComps
{
    internal class T_SNE_Component : MagComponent
    {
        public T_SNE_Component()
          : base("T-SNE", "T-SNE",
              "Creates a T-DISTRIBUTED-STOCHASTIC-NEIGHBOR-EMBEDDING model")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Data", "X", "number[][] To do analysis on", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Dimension", "D", "The length of output vectors", GH_ParamAccess.item, 3);
            pManager.AddNumberParameter("Perplexity", "P", "[5-50] The balancing attention between local and global aspects of data", GH_ParamAccess.item, 12);
            pManager.AddNumberParameter("Theta", "T", "[0-1] The Trade-Off between preserving small and large distances", GH_ParamAccess.item, 0.5);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_DoubleParam( "Result Vectors", "R", "The result of the applying the transformation (Computing Process of the Kernel) to given data", GH_ParamAccess.tree);
        }

        public override GH_Exposure Exposure => GH_Exposure.septenary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetDataTree(0, out GH_Structure<GH_Number> tree);
            if (tree.IsEmpty) return;

            double[][] data = tree.ToMatrix();

            // These start values are replaced by the input defaults (dimension 3, perplexity 12,
            // theta 0.5) whenever the inputs supply data.
            var dim = 0;
            DA.GetData(1, ref dim);

            var p = 0.0; var t = 0.0;
            DA.GetData(2, ref p);
            DA.GetData(3, ref t);

          TSNE Kernel = new TSNE();
          Kernel.NumberOfOutputs = dim;
          // The ranges given in the input descriptions are not checked here; values pass straight
          // to TSNE.
          Kernel.Perplexity = p;
          Kernel.Theta = t;
          // Transform returns one row per input row, each with NumberOfOutputs values, which
          // becomes the output tree.
          var results= Kernel.Transform(data);
            DA.SetDataTree(0,results.ToTree());
        }

        protected override Bitmap Icon => Resources.BottleNeck;

        public override System.Guid ComponentGuid => new System.Guid("0073D98C-D0A2-49E4-A1FF-2B21670E1961");
    }
}
