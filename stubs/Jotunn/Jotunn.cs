// Stand-in for Jotunn: the NetworkCompatibility attribute with its enums and the configuration-synchronized event.
using System;
using System.Collections.Generic;
using Jotunn.Utils;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        Minor,
    }

    // Jotunn's version check between peers; no peer here checks it.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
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
        public void InvokeOnConfigurationSynchronized(params string[] pluginGuids) =>
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs
            {
                UpdatedPluginGUIDs = new HashSet<string>(pluginGuids),
            });
    }
}
