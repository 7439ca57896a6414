// Stand-in host's command for a client run: the local player joins another peer's server instead of a solo world.
// Commands:
//   client                                  (setup) the local player runs as a client of another peer's server
namespace ValheimHost;

public static partial class Host
{
    [Command("client", Setup = true)]
    private static void Client(string args)
    {
        ZNet.instance.m_isServer = false;
        ZNet.instance.m_serverRpc = new ZRpc();
    }
}
