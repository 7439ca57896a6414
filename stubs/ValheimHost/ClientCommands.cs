// Stand-in host's commands for a client run: the local player joins another peer's server, whose synced values arrive through Jotunn.
// Commands:
//   client                                  (setup) the local player runs as a client of another peer's server
//   server set <Section>.<Key> = <value>    (setup) a value of Magpie's config on the server, as the .cfg writes it
//   sync                                    the server's values arrive, then Jotunn raises its configuration-synchronized event
using System.Collections.Generic;
using Jotunn.Managers;
using ZalraRia.Cyribex.Crucible;
using MagpiePlugin = ZalraRia.Magpie.Runtime.Plugin;

namespace ValheimHost;

public static partial class Host
{
    private static readonly Dictionary<(string Section, string Key), string> ServerValues = new Dictionary<(string, string), string>();

    [Command("client", Setup = true)]
    private static void Client(string args)
    {
        ZNet.instance.m_isServer = false;
        ZNet.instance.m_serverRpc = new ZRpc();
    }

    [Command("server set", Setup = true)]
    private static void ServerSet(string args)
    {
        var (section, key, value) = Entry(args);
        ServerValues[(section, key)] = value;
    }

    [Command("sync")]
    private static void Sync(string args)
    {
        foreach (var pair in ServerValues) CyribexConfig.Receive(MagpiePlugin.Guid, pair.Key.Section, pair.Key.Key, pair.Value);
        SynchronizationManager.Instance.InvokeOnConfigurationSynchronized(MagpiePlugin.Guid);
    }

    // "<Section>.<Key> = <value>": the section ends at the first dot.
    internal static (string Section, string Key, string Value) Entry(string text)
    {
        int dot = text.IndexOf('.'), equals = text.IndexOf('=');
        return (text.Substring(0, dot).Trim(), text.Substring(dot + 1, equals - dot - 1).Trim(), text.Substring(equals + 1).Trim());
    }

    [Cleanup]
    private static void ClearServer() => ServerValues.Clear();
}
