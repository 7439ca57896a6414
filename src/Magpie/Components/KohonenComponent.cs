/*
 * Grasshopper component that trains a self-organising distance network laid out as a grid of
 * columns and rows and reports its state. SolveInstance reads the data and the grid size, clamps
 * the column count, picks the elastic or Kohonen label from the row count, and then either creates
 * a new machine or keeps teaching the stored one. It outputs the machine, its expanded neuron
 * weights, the best-matching neuron index for each data row, and a grid of node vectors.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Machine;
using Magpie.Properties;
using Rhino.Geometry;
using static Magpie.Components.MagPieExtensions;

namespace Magpie.Components;

internal class KohonenComponent : NeuralComponents<DistanceMachine>
{
    public override TuningMODEL Model { get; } = new(TuningType.SOM, false);

    public KohonenComponent()
        : base("KohMap Kernel", "Koh-Map", "Creates a Distance-Network with Kohonen SelfOrganizing Map with SOM learning algorithm")
    { }

    protected override Bitmap Icon => Resources.Koh_Map;


    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager[pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree)].Optional = true;
        pManager.AddIntegerParameter("Column Count", "Columns", "The number of neurons existing in a row", GH_ParamAccess.item, 10);
        var rowsParam = pManager[pManager.AddIntegerParameter("Rows Count", "Rows", "The number of rows of neurons,\n set it 1 for 1D 'Kohonen Map', and set it 0 for 1D 'Elastic Trainer'", GH_ParamAccess.item, 8)] as Param_Integer;
        rowsParam.AddNamedValue("1D Elastic", 0);
        rowsParam.AddNamedValue("1D Kohonen", 1);
        // The tuner input is optional; without it the SOM defaults from TuningData are used.
        pManager[pManager.AddParameter(new Param_Tuner())].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.RegisterParam(new GH.Param_Machine());
        pManager.Register_DoubleParam("Neurons", "N", "Neurons Weights", GH_ParamAccess.tree);
        pManager.Register_IntegerParam("Winners", "W", "The GetWinner (Best Matched) neuron's index'", GH_ParamAccess.list);
        pManager.Register_VectorParam("Nodes", "V", "Translation Vectors of the neurons", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        DA.GetDataTree(0, out GH_Structure<GH_Number> xTree);

        if (xTree?.IsEmpty == true) return;

        int cols = 10, rows = 10;

        DA.GetData(1, ref cols);
        DA.GetData(2, ref rows);
        // Fewer than two columns is reported as an error but not fatal: the count is clamped to 2
        // and the solve continues.
        if (cols < 2)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The minimum allowed number of neurons in a row is Two");
            cols = 2;
        }
        // Zero or a negative row count selects the one-dimensional elastic mode; the row value
        // itself is passed on to Create unchanged.
        bool elasticType = rows < 1;

        var tune = TuningData.For(TuningType.SOM);
        DA.GetData(3, ref tune);

        Message = elasticType ? "Elastic" : "Kohonen";


        var data = xTree.ToMatrix();
        // The machine is rebuilt when IsNewMachine returns true for the feature count, row count,
        // grid size or tuning hash; otherwise it is taught tune.Iteration more steps on the same
        // data.
        if (IsNewMachine(data[0].Length, data.Length, cols, rows, tune.GetHashCode()))
            Machine = DistanceMachine.Create(data, cols, rows, tune);
        else
            Machine.Teach(tune.Iteration, data);

        DA.SetData(0, Machine);
        // The best-matching unit of a row is the index of its smallest neuron distance, the same
        // rule BestMatchingUnit applies.
        var bmu = data.Select(i => Machine.ComputeDistances(i).MinIndex()).ToArray();
        DA.SetDataTree(1, Machine.PartitionalExpandedWeights().ToTree());
        DA.SetDataList(2, bmu);
        DataTree<Vector3d> nodes = new();

        // One branch per machine row holds a vector for each column at (col, row, 0); with 3
        // columns and 2 rows, branch {0} holds (0,0,0), (1,0,0), (2,0,0) and branch {1} holds
        // (0,1,0), (1,1,0), (2,1,0).
        for (var row = 0; row < Machine.Rows; row++)
        {
            var p = new GH_Path(row);
            for (var col = 0; col < Machine.Cols; col++)
                nodes.Add(new(col, row, 0), p);
        }
        DA.SetDataTree(3, nodes);
    }

    public override Guid ComponentGuid => new("05FDA739-A77D-4027-9EC5-03FFE6C402E5");

    private int BestMatchingUnit(double[] i) => Machine.ComputeDistances(i).MinIndex();

}
