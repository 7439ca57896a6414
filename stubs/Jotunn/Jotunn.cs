// Stand-in for Jotunn: the NetworkCompatibility attribute with its enums and the configuration-synchronized event.
using System;
using System.Collections.Generic;
using Jotunn.Utils;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }

        public VersionStrictness EnforceSameVersion { get; }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }

        public HashSet<string> UpdatedPluginGUIDs { get; set; }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Raised when a server's configuration for these plug-ins has arrived.
        public void InvokeOnConfigurationSynchronized(bool initial, params string[] pluginGuids) =>
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs
            {
                InitialSynchronization = initial,
                UpdatedPluginGUIDs = new HashSet<string>(pluginGuids),
            });
    }
}
