/*
 * Builds or retrains a ClassifierMachine from a numeric tree and outputs the machine with its
 * label table. With labels, every tree row is paired with one label. Without labels, the tree is
 * read as a three-level array, and the machine is created or taught from that alone. In both modes
 * IsNewMachine decides between creating a new machine and calling Teach on the stored one. It is
 * given the tuner hash, the shape of the data and the hidden neuron count.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using Magpie.Properties;
using System.Collections.Generic;
using System.Linq;
using Magpie.Kernel;
using Magpie.Machine;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
namespace Magpie.Components.Machines
{
    public class ClassificationComponent : NeuralComponents<ClassifierMachine>
    {
        public ClassificationComponent() : base("Classification Machine", "Classifier", "Classification Machine") { }
        public override TuningMODEL Model { get; } = new TuningMODEL(TuningType.Classifier, true);
        protected override Bitmap Icon => Resources.Classifier;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree);
            pManager.AddTextParameter("Labels", "Labels", "The list of Labels.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Hidden Neurons", "Hidden", "Number of Hidden Neurons.", GH_ParamAccess.item,12);
            pManager.AddParameter(new GH.Param_Tuner());
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.RegisterParam(new GH.Param_Machine());
            pManager.Register_StringParam("Table", "T", "Table of Labels",GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Number> preXtree=new GH_Structure<GH_Number>();
            List<string> yList = new List<string>();
            // basic parameters
            DA.GetDataTree<GH_Number>(0, out preXtree);
            if (preXtree.IsEmpty) return;
            int hid = 12;
            DA.GetData(2, ref hid);

            // Seed is inside TuningData
            TuningData Tuner = TuningData.For(TuningType.Classifier);

            // When no tuner is connected, Tuner keeps the Classifier defaults from TuningData.For.
            DA.GetData(3, ref Tuner);

            

            // A missing or empty label list selects the unlabelled branch.
            if (!DA.GetDataList(1, yList) || yList.Count==0)
            {
                // The outer length and the innermost row length of this array are what
                // IsNewMachine compares.
                var preX = preXtree.To3Matrix();
                if (preX == null) return;
                // classifier inialization

                if (IsNewMachine(Tuner.GetHashCode(), preX[0][0].Length, preX.Length, hid))
                    Machine = ClassifierMachine.Create(preX, hid,Tuner);
                else Machine.Teach(Tuner.Iteration, preX);
            }
            else
            {
                // preX[0].Length is the feature count used for reuse. Any label absent from the
                // stored machine's TableOfLables also forces a rebuild: with table {A, B} and
                // labels {A, B, C}, Except yields C. IsNewMachine comes first in the ||, so the
                // table is only read when a machine is being reused.
                var preX = preXtree.ToMatrix();
                // Labels pair with rows by position, so 10 rows with 9 labels warns and exits
                // without setting outputs.
                if (preX.Length != yList.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Make sure the labels have the same number of data points!!");
                    return;
                }
                // lenth of second digit of preX
                // maximum lenth is the lenth of labels
                if (IsNewMachine(Tuner.GetHashCode(), preX[0].Length, hid) || yList.Except(Machine.TableOfLables).Any())
                    Machine = ClassifierMachine.Create(preX, yList, hid,Tuner);
                else Machine.Teach(Tuner.Iteration, preX, yList);
            }

            DA.SetData(0, Machine);
            DA.SetDataList(1, Machine?.TableOfLables);
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("4772636D-0CD1-4081-BD33-5CECBC4514EE"); }
        }
    }
}
