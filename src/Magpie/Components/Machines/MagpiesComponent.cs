/*
 * Clusters rows of numbers with either K-Means or a Gaussian mixture, chosen from the right-click
 * menu and stored as a persistent "method" value. BeforeSolveInstance reads that value into the
 * field before SolveData runs for each input. SolveData builds a ClusterMachine from the rows,
 * cluster count and seed, then outputs the machine, a cluster label per row, the per-cluster
 * scores and the cluster means.
 */
using Accord.MachineLearning;
using Grasshopper.Kernel;
using Magpie.Components;
using Magpie.GH;
using Magpie.Machine;
using Magpie.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using Accord;
using System.Windows.Forms.Layout;
using System.Windows.Forms;

namespace Magpie.Components.Machines
{
    public class MagpiesComponent : MultiProcessComponent
    {
        /// <summary>
        /// Overwritten in BeforeSolveInstance from the stored value, which defaults to 0 (K-Means).
        /// </summary>
        int method = 2;

        public MagpiesComponent() : base
          (
              "Clustering Machine",
              "Clustering",
              "Solver for Gaussian-Mixture and K-Means Clustering (Right-Click to choose)"
          )
        { }

        protected override System.Drawing.Bitmap Icon => Resources.Cluster;

        public override Guid ComponentGuid
        {
            get { return new Guid("4248A633-3952-4DC2-BB35-CCC42FFA033E"); }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            Menu_AppendItem(menu, "K-Means Clustering", itemClick, true, method == 0)
                .ToolTipText = "K-Means Clustering";
            Menu_AppendItem(menu, "Gaussian Mixture", itemClick, true, method == 1)
                .ToolTipText = "Gaussian Mixture Model";
        }

        void itemClick(object sender, EventArgs e)
        {
            RecordUndoEvent("Change Mode");
            // The first letter of the clicked item's text picks the method: "K-Means Clustering"
            // gives 'K' and index 0, "Gaussian Mixture" gives 'G' and index 1.
            var methods = new List<char> { 'K', 'G', 'C' };
            SetValue("method", methods.IndexOf(sender.ToString()[0]));
            this.ExpireSolution(true);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for clustering", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Clusters", "N", "Number of clusters", GH_ParamAccess.item, 2);
            pManager.AddIntegerParameter("Random Seed", "S", "Seed value for the Accord.", GH_ParamAccess.item, 5);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
            pManager.Register_IntegerParam("ClusterNumber", "I", "Resultant prediction", GH_ParamAccess.list);
            pManager.Register_DoubleParam("Scores", "S", "Scores (Probabilities) is the probability of belonging to each cluster per each input item.");
            pManager.Register_DoubleParam("Mean", "M", "The centroids of the clusters.", GH_ParamAccess.tree);
        }

        protected override void BeforeSolveInstance()
        {
            method = GetValue("method", 0);
            // Any stored value other than 0 or 1 is displayed as "NaN".
            Message = method switch { 0 => "K-Means", 1 => "Gaussian Mixture", _ => "NaN" };
        }

        protected override void SolveData(IGH_DataAccess DA, double[][] data)
        {

            // These fallbacks are overwritten by GetData whenever the inputs supply values; the
            // inputs themselves default to 2 clusters and seed 5.
            var n = 3;
            var s = 5;
            DA.GetData(1, ref n);
            DA.GetData(2, ref s);

            var machine = ClusterMachine.Create(data, n, method, s);
            var path = new Grasshopper.Kernel.Data.GH_Path(DA.Iteration);

            DA.SetData(0, machine, DA.Iteration);

            // Acceptable Way of avoiding GH_RuntimeException
            try
            {
                // Each row's score vector is reduced to the index of its largest score, so scores
                // of 0.2 and 0.8 give cluster 1.
                var scores = data.Select(i => machine.Compute(i)).ToArray();
                DA.SetDataList(1, scores.Select(i => i.MaxIndex()), DA.Iteration);
                DA.SetDataTree(2, scores.ToTree(path));
            }
            catch (Exception)
            {
                // If Compute throws, labels come from Decide instead and the Scores output stays
                // empty for this iteration.
                DA.SetDataList(1, machine.Decide(data), DA.Iteration);
            }

            // Set Meeans as data-tree
            DA.SetDataTree(3, machine.Means.ToTree(path));
        }
    }
}
