/*
 * Reads a creature loot multiplier published as a capability by another plugin. It falls back to 1
 * when that plugin is not ready, the capability at version 1.0 is not registered, the value is NaN
 * or infinite, or anything throws.
 */
using ZalraRia.Cyribex.Crucible;
using System;

namespace ZalraRia.Magpie.Runtime.Loot
{
    internal static class WildbloodMultiplier
    {
        internal const string Capability = "meadworks.loot.creature_multiplier";
        private static readonly Version Version = new Version(1, 0);

        internal static float Read()
        {
            // Wildblood carries its own multiplier; Magpie must not compound it.
            try
            {
                if (!Cyribex.Crucible.Plugin.IsReady || !Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<Func<float>>(Capability, Version, out var read))
                    return 1f;
                var value = read();
                return float.IsNaN(value) || float.IsInfinity(value) ? 1f : value;
            }
            catch { return 1f; }
        }
    }
}
