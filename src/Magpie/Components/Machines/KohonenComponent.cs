/*
 * Trains a self-organising distance network and publishes its state. A column count and a row
 * count pick the map shape; a row count under 1 selects a 1D elastic mode, and the message shows
 * Elastic or Kohonen. IsNewMachine is given the feature count, sample count, columns, rows and
 * tuner hash, and decides between creating a DistanceMachine and teaching the stored one.
 * Afterwards each input row gets its winning neuron. The machine's weights and a grid of neuron
 * position vectors are output as well.
 */
using Grasshopper;
using Grasshopper.Kernel;
using System;
using System.Drawing;
using Magpie.Properties;
using Magpie.Kernel;
using Grasshopper.Kernel.Types;
using System.Linq;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Grasshopper.Kernel.Parameters;
using GH = Magpie.GH;

namespace Magpie.Components.Machines
{
    public class KohonenComponent : NeuralComponents<Magpie.Machine.DistanceMachine>
    {

        public KohonenComponent() : base("KohMap Machine", "Koh-Map", "Creates a Distance-Network with Kohonen SelfOrganizing Map with SOM learning algorithm") { }
        public override TuningMODEL Model { get; } = new TuningMODEL(TuningType.SOM, false);

        protected override Bitmap Icon => Resources.Koh_Map;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager[pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree)].Optional = true;

            pManager.AddIntegerParameter("Column Count", "Columns", "The number of neurons existing in a row", GH_ParamAccess.item, 10);

            // Named values 0 and 1 expose the two 1D modes on the input's menu, while the default
            // of 8 rows gives a 2D map.
            var rowsParam = pManager[pManager.AddIntegerParameter("Rows Count", "Rows", "The number of rows of neurons,\n set it 1 for 1D 'Kohonen Map', and set it 0 for 1D 'Elastic Trainer'", GH_ParamAccess.item, 8)] as Param_Integer;
            rowsParam.AddNamedValue("1D Elastic", 0);
            rowsParam.AddNamedValue("1D Kohonen", 1);

            pManager[pManager.AddParameter(new GH.Param_Tuner())].Optional = true;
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
            // basic parameters
            GH_Structure<GH_Number> preXtree = null;
            DA.GetDataTree(0, out preXtree);
            if (preXtree?.IsEmpty == true) return;
            TuningData Tuner = TuningData.For(TuningType.SOM);
            // network archetecture
            // number of neurons in map
            int cols = 10;
            // 1 => kohonen, 0 =>elastic nets
            int rows = 10;
            DA.GetData(1, ref cols);
            DA.GetData(2, ref rows);

            // Fewer than two columns is raised to two with a warning rather than rejected.
            if (cols < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The minimum allowed number of neurons in a row is Two");
                cols = 2;
            }
            // is an 1D map
            bool is1D = rows < 1;

            DA.GetData(3, ref Tuner);


            Message = is1D ? "Elastic" : "Kohonen";
            var preX = preXtree.ToMatrix();

            // every machine param
            if (IsNewMachine(preX[0].Length, preX.Length, cols, rows, Tuner.GetHashCode()))

                Machine = Magpie.Machine.DistanceMachine.Create(preX, cols, rows, Tuner);
            else Machine.Teach(Tuner.Iteration, preX);
            DA.SetData(0, Machine);

            // and outputs
            var Winners = preX.Select(i => (Machine.ComputeDistances(i)).MinIndex()).ToArray();
            DA.SetDataTree(1, Machine.PartitionalExpandedWeights().ToTree());
            DA.SetDataList(2, Winners);
            DataTree<Vector3d> vtr = new DataTree<Vector3d>();
            // Builds one branch per map row i holding vectors (j, i, 0); with 2 rows and 3 columns
            // that is {0}: (0,0,0),(1,0,0),(2,0,0) and {1}: (0,1,0),(1,1,0),(2,1,0). The machine's
            // own Rows and Cols are used, not the raw inputs.
            for (int i = 0; i < Machine.Rows; i++)
            {
                var r = new GH_Path(i);
                for (int j = 0; j < Machine.Cols; j++) vtr.Add(new Vector3d(j, i ,0), r);
            }
            DA.SetDataTree(3, vtr);
        }



        public override Guid ComponentGuid => new Guid("05FDA739-A77D-4027-9EC5-03FFE6C402E5");
    }
}
