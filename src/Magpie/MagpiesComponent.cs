/*
 * Grasshopper component that groups rows of numbers into clusters with either K-Means or a
 * Gaussian mixture, picked from the right-click menu. The menu handler stores the chosen index
 * under the "method" key and expires the solution. SolveInstance reads that index back and builds
 * a ClusterMachine from the input tree, the cluster count and the seed. It then outputs the
 * machine, a cluster number for each row, per-cluster scores and the cluster means.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.GH;
using Magpie.Properties;
using Magpie.Types;
using static Magpie.Components.MagPieExtensions;

namespace Magpie
{
    internal class MagpiesComponent : MagComponent
    {

        /// <summary>
        /// SolveInstance overwrites this from the stored "method" value on every solve. The
        /// starting value of 2 therefore only matters for the menu check marks drawn before the
        /// first solve, where neither item is checked.
        /// </summary>
        private int method = 2;

        public MagpiesComponent()
            : base("Clustering Kernel", "Clustering", "Solver for Gaussian-Mixture and K-Means Clustering (Right-Click to choose)")
        { }

        protected override Bitmap Icon => Resources.Cluster;
        public override Guid ComponentGuid => new("4248A633-3952-4DC2-BB35-CCC42FFA033E");

        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            Menu_AppendItem(menu, "K-Means Clustering", itemClick, true, method == 0)
                .ToolTipText = "K-Means Clustering";
            Menu_AppendItem(menu, "Gaussian Mixture", itemClick, true, method == 1)
                .ToolTipText = "Gaussian Mixture Model";
        }


        /// <summary>
        /// The mode is the position of the clicked item's first character in K, G, C. "K-Means
        /// Clustering" gives 0 and "Gaussian Mixture" gives 1. A character not in the list gives
        /// -1, which SolveInstance shows as "NaN". The undo event is recorded before the value
        /// changes, so the mode switch can be undone.
        /// </summary>
        private void itemClick(object sender, EventArgs e)
        {
            RecordUndoEvent("Change Mode");
            var modes = new List<char> { 'K', 'G', 'C' };
            SetValue("method", modes.IndexOf(sender.ToString()[0]));
            ExpireSolution(true);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for clustering", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Clusters", "N", "Number of clusters", GH_ParamAccess.item, 2);
            pManager.AddIntegerParameter("Random Seed", "S", "Seed value for the Accord.", GH_ParamAccess.item,5);

            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
            pManager.Register_IntegerParam("ClusterNumber", "I", "Resultant prediction", GH_ParamAccess.list);
            pManager.Register_DoubleParam("Scores", "S", "Scores (Probabilities) is the probability of belonging to each cluster per each input item.");
            pManager.Register_DoubleParam("Mean", "M", "The centroids of the clusters.", GH_ParamAccess.tree);
        }



        protected override void SolveInstance(IGH_DataAccess DA)
        {
            method = GetValue("method", 0);

            Message = method switch
            {
                0 => $"K-Means",
                1 => $"Gaussian Mixture",
                _ => "NaN"
            };

            DA.GetDataTree(0, out GH_Structure<GH_Number> branches);
            // These starting values remain only if GetData yields nothing; otherwise the
            // parameters' own defaults of 2 clusters and seed 5 apply.
            var number = 3;
            var seed = 5;
            DA.GetData(1, ref number);
            DA.GetData(2, ref seed);

            // With no input rows the component stops here, after the mode message is set but
            // before any output is written.
            if (branches.IsEmpty) return;

            var xData = branches.ToMatrix();
            var machine = ClusterMachine.Create(xData, number,method,seed);


            DA.SetData(0, machine);
            try
            {
                // Compute scores each row, and MaxIndex of that row becomes its cluster number. If
                // scoring throws, the catch uses Decide on all rows for the cluster numbers and
                // leaves the Scores output unset.
                var scores = xData.Select(i => machine.Compute(i)).ToArray();
                DA.SetDataList(1, from i in scores select i.MaxIndex());
                DA.SetDataTree(2, scores.ToTree());
            }

            catch (Exception) { DA.SetDataList(1, machine.Decide(xData)); }

            // The means are written after both the scoring path and the fallback path.
            DA.SetDataTree(3, machine.Means.ToTree());
        }
    }
}
