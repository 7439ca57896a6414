/*
 * Holds the shared component base, a retraining component and a small result type. Every
 * MagPie_Component sits under the Maths category and MagpieMachines subcategory. ExteraTrainer
 * takes an existing neural machine and trains it further on tree data, either for a number of
 * epochs or toward a threshold, then passes it on.
 */
using Accord.Neuro;
using Accord.Neuro.ActivationFunctions;
using Accord.Neuro.Learning;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.AbstractMachines;
using Magpie.GH;
using Magpie.Machine;
using Magpie.Types;
using Rhino.Geometry;
using System.Linq;

namespace Magpie
{
    public abstract class MagPie_Component : GH_Component 
    {
        public MagPie_Component(string name, string nickname, string desc) : base(name, nickname, desc, "Maths", "MagpieMachines") { }
        /// <summary>
        /// The two-argument form reuses the name as the nickname.
        /// </summary>
        public MagPie_Component(string name, string desc) : this(name, name, desc) { }

        public static System.Drawing.Bitmap CreateIcon(string text, System.Drawing.Color color, System.Drawing.Brush brush)
        {
            // A brush fills a circle inset by one pixel on a 24 by 24 bitmap, and the text is
            // centered over the whole square in bold 11-point sans-serif. The caller keeps
            // ownership of brush, and only the objects created here are disposed.
            var icon = new System.Drawing.Bitmap(24, 24);
            using (var g = System.Drawing.Graphics.FromImage(icon))
            using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 11f, System.Drawing.FontStyle.Bold))
            using (var fore = new System.Drawing.SolidBrush(color))
            {
                g.FillEllipse(brush, 1, 1, 22, 22);
                g.DrawString(text, font, fore, new System.Drawing.RectangleF(0, 0, 24, 24), new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center });
            }
            return icon;
        }
    }
    public class ExteraTrainer : MagPie_Component
    {
        public ExteraTrainer() : base("Extra Trainer", "Teacher", "Post-Iterative trainer can retrain machine with the same or additional data") { }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.TEACHER;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH.Param_Machine());
            pManager.AddNumberParameter("Input", "X", "Input Data to train (X)", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Output", "Y", "Output Data to train (Y)", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Epoch", "E", "(Optional) The number of epochs to train", GH_ParamAccess.item);
            pManager.AddNumberParameter("Threshold", "T", "(Optional) The threshold for train.\nThis forces the component to continuously iterate until reaching the given threshold", GH_ParamAccess.item, .001);
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            GH_Machine mch = null;
            int iterations = 1;
            GH_Structure<GH_Number> xTree = null;
            GH_Structure<GH_Number> yTree = null;
            // Without an X tree the component stops and sets no output.
            if (!DA.GetDataTree(1, out xTree)) return;
            DA.GetData(0, ref mch);
            var neural = mch.Value as INeuralMachine;
            if (neural != null)
            {
                double threshold = 1e-3;
                var x = GetArray(xTree);
                DA.GetDataTree(2, out yTree);
                // A missing or empty Y tree is passed on as null, not as an empty array.
                var y = yTree is null || yTree.IsEmpty ? null : GetArray(yTree);
                // Epoch takes precedence, and Threshold is read only when no epoch count arrives.
                // Threshold defaults to .001, so leaving both unconnected still trains toward that
                // value.
                if (DA.GetData(3, ref iterations))
                    neural.Teach(iterations, x, y);
                else if (DA.GetData(4, ref threshold)) 
                    neural.Teach(threshold, x, y);
                else return;
                // Training went through neural, which refers to the same machine, so this wrapper
                // carries the trained result.
                DA.SetData(0, mch);
            }
            else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The given machine is not a re-trainable type.");
        }

        public static double[][] GetArray(GH_Structure<GH_Number> m)
        {
            // Each branch becomes one row in branch order, and rows keep their own lengths. For
            // example, branches {1,2} and {3,4,5} give [[1,2],[3,4,5]].
            return m.Branches.Select(i => i.Select(k => k.Value).ToArray()).ToArray();
        }

        public override System.Guid ComponentGuid => new System.Guid("A1B44281-8610-438C-9D7A-E1BA7272D3AF");
    }

}
namespace Magpie
{
    public class ComputeResult
    {
        public int Label;
        public double[] Tensor;
        public ComputeResult(int label, double[] tensor)
        {
            this.Label = label;
            this.Tensor = tensor;
        }
        /// <summary>
        /// Used when there is no label, so Label is 0.
        /// </summary>
        public ComputeResult(double[] tensor)
        {
            this.Label = 0;
            this.Tensor = tensor;
        }
    }
}
