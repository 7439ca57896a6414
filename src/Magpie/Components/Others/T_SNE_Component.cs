/*
 * Grasshopper component that embeds the rows of an input number tree into a lower-dimensional
 * space with Accord's t-SNE. Each input branch is one row. The dimension, perplexity, theta and
 * seed inputs configure the model. Output row i goes to branch {i}, matching input branch i in
 * order.
 */
using Magpie.Components;
using Accord.Statistics.Models.Regression.Fitting;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Accord.Math.Random;
using Accord.MachineLearning.Clustering;

namespace Magpie.Components.Others
{
    public class T_SNE_Component : OtherComponent
    {
        public T_SNE_Component() : base("T-SNE", "T-SNE", "Solves a T-Distributed-Stochastic-Neighbor-Embedding model by given data") { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Data", "X", "number[][] To do analysis on", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Dimension", "D", "The length of output vectors", GH_ParamAccess.item, 3);
            pManager.AddNumberParameter("Perplexity", "P", "[5-50] The balancing attention between local and global aspects of data", GH_ParamAccess.item, 12);
            pManager.AddNumberParameter("Theta", "T", "[0-1] The Trade-Off between preserving small and large distances", GH_ParamAccess.item, 0.5);
            pManager.AddIntegerParameter("Seed", "S", "Generator Seed", GH_ParamAccess.item, 8);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_DoubleParam("Result Vectors", "R", "The result of the applying the transformation (Computing Process of the Kernel) to given data", GH_ParamAccess.tree);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Number> t;
            // Nothing is output when the data tree is empty.
            DA.GetDataTree(0, out t); if (t.IsEmpty) return;
            var m = t.ToMatrix();
            int d = 0; DA.GetData(1, ref d);
            double perplexity = 0; double theta = 0;
            DA.GetData(2, ref perplexity);
            DA.GetData(3, ref theta);

            int seed = 0;
            DA.GetData(4, ref seed);
            // The seed is set on Accord's static generator before the model is built, so runs with
            // the same seed and data repeat. Because the generator is static, this also reseeds
            // any other code that draws from it.
            Generator.Seed = seed;
            // Perplexity and theta are passed through without range checks; the ranges in the
            // input descriptions are guidance only.
            TSNE tsne = new TSNE() { NumberOfOutputs = d, Theta = theta, Perplexity = perplexity };
            var result = tsne.Transform(m);
            DA.SetDataTree(0, result.ToTree());
        }
        protected override System.Drawing.Bitmap Icon => Magpie.Properties.Resources.BottleNeck;
        public override System.Guid ComponentGuid => new System.Guid("0073D98C-D0A2-49E4-A1FF-2B21670E1961");
    }
}
