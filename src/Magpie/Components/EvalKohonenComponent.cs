/*
 * Grasshopper component that samples a Kohonen map at an X-Y coordinate. It takes a machine, a
 * point and a neighbour count, passes the point's X and Y to the DistanceMachine's Evaluate, and
 * outputs both the evaluated values and the array that Evaluate returns through its out parameter.
 * The point's Z is not used, and a machine of any other type produces an error message and no
 * data.
 */
using Grasshopper.Kernel;
using Magpie.GH;
using Magpie.Machine;
using Rhino.Geometry;

namespace Magpie.Components
{
    public class EvalKohonenComponent : MagPie_Component
    {
        public EvalKohonenComponent() : base("Evaluate Kohonen Map", "EvalKohMap", "Evaluate an input by a X-Y coordinate on a kohonen map") { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.EvalKoh;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH.Param_Machine());
            pManager.AddPointParameter("Coordinate", "P", "The coordinate on Kohonen map to evaluate", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Neighbors", "N", "The number of neighbors for evaluate data from", GH_ParamAccess.item, 4);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Output", "O", "Evaluated Data", GH_ParamAccess.list);
            pManager.AddNumberParameter("Output", "O", "Evaluated Data", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Machine mch = null;
            DA.GetData(0, ref mch);
            // The as cast yields null for any machine that is not a DistanceMachine, which sends
            // the solve to the error branch.
            var kohonen = mch.Value as DistanceMachine;
            if (kohonen != null)
            {
                Point3d coordinates = Point3d.Unset;
                DA.GetData(1, ref coordinates);
                // Falls back to 4 neighbours, matching the input's default.
                int n = 4;
                DA.GetData(2, ref n);

                DA.SetDataList(0, kohonen.Evaluate(coordinates.X, coordinates.Y, n, out double[] d));
                DA.SetDataList(1, d);
            }
            else AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The given machine is not a Kohonen machine");
        }

        public override System.Guid ComponentGuid => new System.Guid("EB786BB3-77D1-47D7-93A6-961D94ADFE79");
    }
}
