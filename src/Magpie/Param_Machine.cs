/*
 * Declares the hidden Grasshopper parameter that carries trained machines as NeuralMachine_Goo
 * between components. Both prompts return cancel, so a machine can only arrive through a wire,
 * never by manual entry.
 */
using Grasshopper.Kernel;

using System;
using System.Collections.Generic;
using System.Drawing;

namespace Magpie
{
    internal class Param_Machine : GH_PersistentParam<NeuralMachine_Goo>
    {
        public Param_Machine() : base("Model", "M", "", "Maths", "ML")
        { }
        public override Guid ComponentGuid => new Guid("8F124D01-6B53-4C65-B0ED-F7BC7F9EDACE");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override Bitmap Icon => MagPie_Component.CreateIcon("M", Color.Black, Brushes.RoyalBlue);
        protected override GH_GetterResult Prompt_Singular(ref NeuralMachine_Goo value)
        {
            return GH_GetterResult.cancel;
        }
        protected override GH_GetterResult Prompt_Plural(ref List<NeuralMachine_Goo> values)
        {
            return GH_GetterResult.cancel;
        }
    }
}
