/*
 * Grasshopper parameter for GH_Machine data, listed under Params, Primitive, with the name and
 * nickname "Π". Its value comes only from wires or stored persistent data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;

namespace Magpie.GH;

public class Param_Machine : GH_PersistentParam<GH_Machine>
{
    public Param_Machine() : base("Π", "Π", "Mag-Pie Machine", "Params",
        "Primitive")
    {
    }

    public override string ToString() => "mon";

    /// <summary>
    /// The fixed GUID identifies this parameter in saved documents, so changing it stops existing
    /// files from resolving it.
    /// </summary>
    public override Guid ComponentGuid
        => new Guid("8F124D01-6B53-4C65-B0ED-F7BC7F9EDACE");

    public override GH_Exposure Exposure => GH_Exposure.septenary;
    protected override Bitmap Icon => Properties.Resources.ParamMagpie;

    /// <summary>
    /// Both prompts cancel, so the parameter menu offers no way to set a machine by hand.
    /// </summary>
    protected override GH_GetterResult Prompt_Singular(ref GH_Machine value)
        => GH_GetterResult.cancel;

    protected override GH_GetterResult Prompt_Plural(
        ref List<GH_Machine> values) => GH_GetterResult.cancel;
}
