/*
 * Defines the enumerations for tuning methods and parameter kinds, and an interface through which
 * a component exposes its TuningMODEL.
 */
using Grasshopper.Kernel;
using Magpie.Components;
using Magpie.Types;

namespace Magpie.Components
{
    public enum TuningType { Classifier, SOM, Contrastive_Divergence, Levenberg_Marquardt, BackPropagation, Delta_Rule, Resilient_BackPropagation, Evolutionary, NAN }

    public enum ParamType { NUM, INT, BOOL, NameValues }
}

namespace Magpie
{
    public interface ITunableComponent
    {
        TuningMODEL Model { get; }
    }
}
