/*
 * Runs a component over several datasets held as branches of one number tree on input 0. The tree
 * becomes a triple matrix on the first iteration and is kept in DATASET, and SolveData receives
 * one branch per solve.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Magpie.Components;

public abstract class MultiProcessComponent : OtherComponent
{
    private double[][][] DATASET;

    protected MultiProcessComponent(string name, string nickname, string desc)
        : base(name, nickname,
            $"{desc}\nMultiple datasets can be processed within a single data-tree using this component.")
    {
    }

    protected abstract void SolveData(IGH_DataAccess DA, double[][] data);

    protected sealed override void SolveInstance(IGH_DataAccess DA)
    {
        // Only the first iteration reads the tree; later iterations index into DATASET, which was
        // kept from it.
        if (DA.Iteration == 0)
        {
            // With a single input the count is 0, which can only match an empty dataset.
            var countParamA = Params.Input.Count > 1
                ? Params.Input[1].VolatileDataCount
                : 0;

            DA.GetDataTree(0, out Grasshopper.Kernel.Data.GH_Structure<GH_Number> Dtree);

            DATASET = Dtree.ToTripleMatrix();

            if (DATASET is null)
            {
                DA.AbortComponentSolution();
                return;
            }

            // When input 1's item count differs from the branch count, Grasshopper's iterations
            // would not line up with the branches. So every branch is solved in this one call,
            // DA.Iteration is advanced after each, and the solution is then aborted.
            if ((countParamA - DATASET.Length) != 0)
            {
                foreach (var t in DATASET)
                {
                    SolveData(DA, DATASET[DA.Iteration]);
                    DA.IncrementIteration();
                }

                DA.AbortComponentSolution();
                return;
            }
        }

        // When the counts match, Grasshopper iteration i processes branch i.
        SolveData(DA, DATASET[DA.Iteration]);
    }
}
