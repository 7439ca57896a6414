/*
 * Grasshopper component that trains a classifier machine from a tree of numbers in one of two
 * modes. When labels are given, each data row is paired with one label and the machine is created
 * or taught with them. Without labels, the tree is read as a three-level matrix and the machine
 * learns from that structure alone. In both modes the machine is rebuilt only when IsNewMachine
 * returns true for the tuning hash, sizes and hidden-neuron count, or, in the labelled mode, when
 * a new label appears; otherwise teaching continues. The machine and its label table are the
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Properties;
using static Magpie.Components.MagPieExtensions;

namespace Magpie.Components;

internal class ClassificationComponent : NeuralComponents<ClassifierMachine>
{
    public override TuningMODEL Model { get; } = new(TuningType.Classifier);

    public ClassificationComponent()
        : base("Classification Kernel", "Classifier", "Classification Kernel")
    { }

    protected override Bitmap Icon => Resources.Classifier;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Inputs", "X", "Kernel Input Data for training", GH_ParamAccess.tree);
        pManager.AddTextParameter("Labels", "Labels", "The list of Labels.", GH_ParamAccess.list);
        pManager.AddIntegerParameter("Hidden Neurons", "Hidden", "Number of Hidden Neurons.", GH_ParamAccess.item, 12);

        pManager.AddParameter(new Param_Tuner());

        pManager[0].Optional = true;
        pManager[1].Optional = true;
        pManager[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.RegisterParam(new GH.Param_Machine());
        pManager.Register_StringParam("Table", "T", "Table of Labels", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        DA.GetDataTree(0, out GH_Structure<GH_Number> xTree);
        var labels = new List<string>();
        if (xTree.IsEmpty)
        {
            return;
        }

        // Falls back to 12 hidden neurons, matching the input's default, and to the classifier's
        // default tuning when no tuner is connected.
        var number = 12;
        DA.GetData(2, ref number);
        var tune = TuningData.For(TuningType.Classifier);
        DA.GetData(3, ref tune);

        // A missing or empty label list selects the unlabelled path.
        if (!DA.GetDataList(1, labels) || labels.Count == 0)
        {
            var xMatrix = xTree.To3Matrix();
            if (xMatrix == null) return;

            // The feature count is taken from the length of the first innermost row of the
            // three-level matrix.
            if (IsNewMachine(tune.GetHashCode(), xMatrix[0][0].Length, xMatrix.Length, number))
                Machine = ClassifierMachine.Create(xMatrix, number, tune);
            else
                Machine.Teach(tune.Iteration, xMatrix);
        }
        else
        {
            var data = xTree.ToMatrix();

            // One label is needed per data row; for example, 10 rows with 9 labels stops here with
            // an error and no outputs.
            if (data.Length != labels.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Make sure the labels have the same number of data points!!");
                return;
            }
            // Except yields any label absent from the machine's table, so a label the machine has
            // not seen forces a fresh machine, while a subset of known labels lets the existing
            // machine keep learning.
            if (IsNewMachine(tune.GetHashCode(), data[0].Length, number) || labels.Except(Machine.TableOfLables).Any())
                Machine = ClassifierMachine.Create(data, labels, number, tune);
            else
                Machine.Teach(tune.Iteration, data, labels);
        }

        DA.SetData(0, Machine);
        DA.SetDataList(1, Machine?.TableOfLables);
    }

    public override Guid ComponentGuid => new("4772636D-0CD1-4081-BD33-5CECBC4514EE");

}
