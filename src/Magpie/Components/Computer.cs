/*
 * Grasshopper component that runs a machine on a list of numbers and outputs the computed list.
 * BeforeSolveInstance raises a flag so that only the first SolveInstance of each solution lets the
 * machine pick its computation method from the input length and shows that method's name as the
 * message. Later iterations in the same solution reuse the method chosen first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Magpie.GH;
using Magpie.Properties;

namespace Magpie.Components;

internal class Computer : MagComponent
{
    public Computer()
        : base("Computer", "Computer", "Computes values with test-data")
    {
    }

    protected override Bitmap Icon => Resources.computer;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new GH.Param_Machine());
        pManager.AddNumberParameter("Input", "I", "Input Data to compute values from", GH_ParamAccess.list);
    }

    public override GH_Exposure Exposure => GH_Exposure.tertiary;


    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Output", "O", "Computed Data (For Boltzmann and NeuralNetwork machines)", GH_ParamAccess.list);
    }

    private bool init;
    protected override void BeforeSolveInstance()
    {
        init = true;
    }


    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_Machine machine = null;
        DA.GetData(0, ref machine);
        var input = new List<double>();
        DA.GetDataList(1, input);

        if (init)
        {
            // The method is chosen from the first iteration's input count alone, so lists of a
            // different length later in the same solution still use it.
            machine.Value.SelectComputationMethod(input.Count);
            Message = machine.Value.MethodName;
            init = false;
        }

        DA.SetDataList(0, machine.Value.Compute(input.ToArray()));

    }

    public override Guid ComponentGuid => new("C4C6D847-219D-4017-AAE6-9081F01B1DA7");
}
