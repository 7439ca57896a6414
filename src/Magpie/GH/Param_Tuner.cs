/*
 * Grasshopper parameter for GH_Tuner data; its value comes only from wires or stored persistent
 * data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;

namespace Magpie.GH;

public class Param_Tuner : GH_PersistentParam<GH_Tuner>
{
    public Param_Tuner() : base("Tuner", "+", "Kernel Tuner", "Params",
        "Primitives")
    {
    }

    protected override Bitmap Icon => Properties.Resources.ParamD;
    /// <summary>
    /// Hidden exposure keeps it off the toolbar, so it is only reachable through components that
    /// use it.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    /// <summary>
    /// The fixed GUID identifies this parameter in saved documents.
    /// </summary>
    public override Guid ComponentGuid
        => new Guid("{B594E5B1-0716-4FEA-81B2-19D4587A1D85}");


    protected override GH_GetterResult Prompt_Singular(
        ref GH_Tuner value) => GH_GetterResult.cancel;

    protected override GH_GetterResult Prompt_Plural(
        ref List<GH_Tuner> values) => GH_GetterResult.cancel;
}
