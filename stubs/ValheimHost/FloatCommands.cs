// Stand-in host's command for the floating job: a prefab that floats by itself; each scenario (and reload) starts with the floating module's memory of a fresh game process.
// Commands:
//   floats <prefab>                         (setup) the item prefab has its own Floating, as some of the game's items do
using HarmonyLib;
using MagpiePlugin = ZalraRia.Magpie.Runtime.Plugin;

namespace ValheimHost;

public static partial class Host
{
    [Command("floats", Setup = true)]
    private static void Floats(string args) => Prefab(args).AddComponent<Floating>();

    // FloatLive keeps what it saw and the floats it added in statics that live as long as the game process.
    [Cleanup]
    private static void FreshFloats()
    {
        var live = Traverse.Create(typeof(MagpiePlugin).Assembly.GetType("ZalraRia.Magpie.Runtime.Adopted.FloatingItems.FloatLive"));
        live.Field("seen").SetValue(false);
        live.Field("lastOn").SetValue(false);
        live.Field("lastExcluded").SetValue(null);
        live.Field("Added").Method("Clear").GetValue();
    }
}
