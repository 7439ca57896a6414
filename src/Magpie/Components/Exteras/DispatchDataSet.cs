/*
 * Three Grasshopper components for reshaping data. DispatchDataSet splits the rows of a number
 * tree into branches keyed by a per-row integer index. MeanTensor emits one mean result per
 * processed input under a branch keyed by the iteration. WinnerIndex outputs the position of the
 * largest value in a list.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Magpie.Components.Exteras
{
    public class DispatchDataSet : OtherComponent
    {

        public DispatchDataSet() : base
            (
                "Dispatch DataSet",
                "Dispatch",
                "Dispatches a data-set to several data-sets. "
            )
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("DataSet", "D", "Initial Data-set to dispatch", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Indexes", "I", "Here is a list of indexes corresponding to each data point, indicating where it should be allocated in the related set.", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_DoubleParam("DataSets", "D", "A list of Dispatched Data-sets within a single DataTree", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Number> treeData;
            DA.GetDataTree(0, out treeData);
            var indexes = new List<int>();

            // An empty input tree returns before the indexes are read, so the output is left
            // unset.
            if (treeData.IsEmpty)
                return;
            DA.GetDataList(1, indexes);

            // With no indexes there is nothing to dispatch, so the input tree is passed through
            // unchanged.
            if (indexes.Count == 0)
            {
                DA.SetDataTree(0, treeData);
                return;
            }

            var data = treeData.ToMatrix();

            // Each row of the matrix needs exactly one index, because Zip below would otherwise
            // silently drop the unmatched tail of the longer sequence.
            if (data.Length != indexes.Count)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The number of data-points must be equivalent to the number of indexes.\n" +
                    $"The number of datapoints is {data.Length} while you have provided {indexes.Count} indexes ");
                return;
            }

            // Rows are paired with their indexes, grouped, and the groups are sorted by index
            // ascending; within a group rows keep their input order. For rows a, b, c with indexes
            // 1, 0, 1 this gives group 0 = [b] and group 1 = [a, c].
            var categories = data
                .Zip(indexes, (i, j) => new { index = j, data = i })
                .GroupBy(i => i.index)
                .Select(i => new { index = i.Key, data = i.Select(p => p.data).ToArray() })
                .OrderBy(i => i.index)
                .ToList();

            DataTree<double> tree = new DataTree<double>();

            // Each group is turned into a subtree under the path named by its index and merged
            // into one output tree, so groups land under separate branches.
            categories.ForEach(cat => tree.MergeTree(cat.data.ToTree(new Grasshopper.Kernel.Data.GH_Path(cat.index))));
            DA.SetDataTree(0, tree);
        }

        protected override System.Drawing.Bitmap Icon => Resources.Dispatch;

        public override Guid ComponentGuid
        {
            get { return new Guid("D2A2C2B9-D13A-4C66-A57E-63EA7AC3639A"); }
        }
    }

    public class MeanTensor : MultiProcessComponent
    {
        public MeanTensor()
            : base("Mean Tensor", "Mean",
                  "Calculates the mean tensor of the given tensors.")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("DataCluster", "X", "Given Tensors", GH_ParamAccess.tree);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.Register_DoubleParam("Mean", "M", "Mean Tensor", GH_ParamAccess.list);
        }

        protected override void SolveData(IGH_DataAccess DA, double[][] data)
        {

            var mean = data.Mean();

            // Keying the branch by DA.Iteration keeps results from different processed inputs
            // apart in the output tree.
            var path = new Grasshopper.Kernel.Data.GH_Path(DA.Iteration);

            var result = mean.ToTree(path);
            DA.SetDataTree(0, result);
        }

        protected override System.Drawing.Bitmap Icon => Resources.Mean;

        public override Guid ComponentGuid
        {
            get { return new Guid("BE27D9A7-460B-4E0F-81E8-4B4241867DE2"); }
        }
    }

    public class WinnerIndex : OtherComponent
    {
        public WinnerIndex()
            : base("Winner Index", "Winner",
                  "Gets the index of the max value in a tensor.")
        { }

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
            var inputs = new List<double>();
            DA.GetDataList(0, inputs);

            // One integer is produced per solve, whatever the length of the input list.
            DA.SetData(0, inputs.MaxIndex());
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Winner;

        public override Guid ComponentGuid
        {
            get { return new Guid("1306C992-3BEA-45D5-AE33-4B786AEFC3C7"); }
        }
    }
}
