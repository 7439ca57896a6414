/*
 * Base for Magpie components whose toolbar exposure level comes from the last segment of the
 * subclass's namespace.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;

namespace Magpie.Components;

public abstract class OtherComponent : MagComponent
{
    protected OtherComponent(string name, string nickname, string desc) : base(name,
        nickname, desc)
    {
    }

    /// <summary>
    /// The first letter of the last namespace segment picks the level, for example a segment
    /// starting with M gives secondary, and any other letter gives septenary. Because the property
    /// is sealed, subclasses cannot change this.
    /// </summary>
    public sealed override GH_Exposure Exposure
        => GetType().Namespace.Split('.').Last().First() switch
        {
            'M' => GH_Exposure.secondary,
            'T' => GH_Exposure.tertiary,
            'O' => GH_Exposure.quarternary,
            'E' => GH_Exposure.quinary,
            _ => GH_Exposure.septenary
        };
}
