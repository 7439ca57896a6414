/*
 * Registers Magpie with the Crucible services, builds its settings and runtime, and patches the
 * game with Harmony. If any step fails, it tears everything back down. Each frame while Ready,
 * Update advances text and settings. With a UI, it then applies the start-of-session auto-pickup
 * default and reads the toggle key or pad chord, and it always ticks merging and floating items.
 * Every toggle and start step takes one snapshot of the local player, network and session. It then
 * re-checks that snapshot with ToggleOwner after each outside call, so a change of player, world
 * or session in between stops the step.
 */
using System;
using BepInEx;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.Runtime.Loot;
using ZalraRia.Magpie.Runtime.Pickup;
using ZalraRia.Magpie.StepAside;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ZalraRia.Magpie.Runtime
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.32")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.21")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.magpie";
        public const string Name = "Magpie";
        public const string Version = "0.1.15";
        public const string Family = "Hoard";

        /// <summary>
        /// Becomes true only as the last step of a fully successful Awake and is cleared first by
        /// Shutdown; Start and Update do nothing while it is false.
        /// </summary>
        public static bool Ready { get; private set; }
        public static bool AllowsUi { get; private set; }

        private ProductRegistration registration;
        private CyribexLog log;
        private Harmony harmony;
        private Magpie.Runtime.Settings.MagpieConfig settings;
        private MagpieImport imports;
        private string padText;
        /// <summary>
        /// Parsed form of padText; it is reparsed only when the configured chord text changes, so
        /// an unchanged setting reuses this array each frame.
        /// </summary>
        private PadButton[] padChord = Array.Empty<PadButton>();
        /// <summary>
        /// Together with the four fields below, identifies the owner tuple for which
        /// AutoPickupAtStart was last applied; a generation of -1 means none has been recorded.
        /// </summary>
        private Player startPlayer;
        private ZNet startNetwork;
        private long startGeneration = -1;
        private long startWorld;
        private string startSession;

        private void Awake()
        {
            log = CyribexLog.For(Logger, Name);
            try
            {
                // Throwing here sends control to the catch block, so Shutdown runs even though
                // nothing has been built yet.
                if (!Cyribex.Crucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                    Guid, Name, new Version(Version), new Version(0, 1), new Version(0, 1),
                    MultiplayerPolicy.Both, Family));
                AllowsUi = CyribexHeadless.AllowsUi;
                MagpieText.Initialize(Info.Metadata, Logger);
                settings = new Magpie.Runtime.Settings.MagpieConfig(Config, log);
                imports = new MagpieImport(Config, settings);
                MagpieRuntime.Initialize(settings, log);
                MagpiePickup.Register(registration);
                registration.AddCapability<Func<object, int, int>>(
                    "cyribex.loot.multiplier", new Version(1, 0),
                    LootPickup.MultiplyExternalCreatureLoot);
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Set only after every registration, binding and patch has succeeded.
                Ready = true;
                log.Info(AllowsUi ? "Magpie registered." : "Magpie registered on a headless process; no messages or effects are created.");
            }
            catch (Exception exception)
            {
                // Shutdown null-checks or resets each piece, so it copes with whichever steps
                // finished before the exception.
                Shutdown();
                log.Error("Magpie initialization rejected: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private void Start()
        {
            if (!Ready) return;
            try { MagpieRuntime.DecideStepAside(); }
            catch (Exception exception) { log?.Error("Magpie step-aside decision failed: " + exception); }
        }

        private void Update()
        {
            if (!Ready || settings == null) return;
            MagpieText.Tick();
            settings.Tick(UnityEngine.Time.unscaledTime);
            if (AllowsUi)
            {
                // Runs before Toggle, so the start default is applied first and a press in the
                // same frame toggles from that value.
                InitializePickupState();
                Toggle();
                Pickup.PickupEngine.FlushMessages();
            }
            // Merging and floating items keep ticking even on a headless process, unlike the
            // UI-only steps above.
            Merge.MergeEngine.Tick();
            Adopted.FloatingItems.FloatLive.Tick();
        }

        private void Toggle()
        {
            Player player = Player.m_localPlayer;
            ZNet network = ZNet.instance;
            long generation = Cyribex.Crucible.Plugin.Session.Generation;
            long world = Cyribex.Crucible.Plugin.Session.WorldId;
            string session = Cyribex.Crucible.Plugin.Session.SessionId;
            // Owner is checked before and after the input-context query, because that outside call
            // could run while the player, network or session changes.
            if (!MagpieRuntime.ModuleOn(MagpieModule.Pickup) ||
                !ToggleOwner(player, network, generation, world, session) ||
                !CyribexInput.Allows(InputContext.World) ||
                !ToggleOwner(player, network, generation, world, session)) return;
            string chordText = settings.Get<string>(MagpieSettings.PickupTogglePadChord);
            // If the chord text equals the cached padText, the parse is skipped and the previous
            // padChord is used.
            if (chordText != padText) { padText = chordText; padChord = MagpiePadChord.Parse(chordText); }
            bool key = CyribexInput.Pressed(settings.ToggleKey, InputContext.World);
            if (!ToggleOwner(player, network, generation, world, session)) return;
            bool worldInput = CyribexInput.Allows(InputContext.World);
            if (!worldInput || !ToggleOwner(player, network, generation, world, session)) return;
            bool pad = MagpiePadChord.Pressed(
                padChord, CyribexInput.GamepadActive, worldInput, CyribexInput.PadHeld,
                CyribexInput.PadDown, CyribexInput.PadConsume);
            // Parsed as (!key && !pad) || !ToggleOwner(...): returns when neither input fired or
            // when the snapshot no longer matches.
            if (!key && !pad || !ToggleOwner(player, network, generation, world, session)) return;
            // Flips the game's global auto-pickup flag and reports the new state as a localized
            // top-left message.
            Player.m_enableAutoPickup = !Player.m_enableAutoPickup;
            player.Message(MessageHud.MessageType.TopLeft,
                "$hud_autopickup:" + (Player.m_enableAutoPickup ? "$hud_on" : "$hud_off"));
        }

        private void InitializePickupState()
        {
            Player player = Player.m_localPlayer;
            ZNet network = ZNet.instance;
            long generation = Cyribex.Crucible.Plugin.Session.Generation;
            long world = Cyribex.Crucible.Plugin.Session.WorldId;
            string session = Cyribex.Crucible.Plugin.Session.SessionId;
            // readyForInput is false here, so a dead or teleporting player still counts as the
            // owner and the recorded start owner is kept.
            if (!ToggleOwner(player, network, generation, world, session, false))
            {
                ClearStartOwner();
                return;
            }
            // The default was already applied for this exact player, network, generation, world
            // and session, so a later manual toggle is not overwritten every frame.
            if (ReferenceEquals(startPlayer, player) && ReferenceEquals(startNetwork, network) && startGeneration == generation &&
                startWorld == world && startSession == session) return;
            // On a client, StartReceiptReady waits for the server's values, so a locked
            // AutoPickupAtStart is read from the server instead of the local file.
            if (!MagpieRuntime.ModuleOn(MagpieModule.Pickup) || settings == null || !settings.StartReceiptReady ||
                !ToggleOwner(player, network, generation, world, session)) return;
            bool enabled = settings.Get<bool>(MagpieSettings.AutoPickupAtStart);
            if (!ToggleOwner(player, network, generation, world, session)) return;
            // The owner tuple is recorded only after the flag is set, so an early return above
            // leaves the default to be applied on a later frame.
            Player.m_enableAutoPickup = enabled;
            startPlayer = player;
            startNetwork = network;
            startGeneration = generation;
            startWorld = world;
            startSession = session;
        }

        private void ClearStartOwner()
        {
            startPlayer = null;
            startNetwork = null;
            startGeneration = -1;
            // A world of 0 never passes ToggleOwner, so a cleared tuple can never match a live
            // one.
            startWorld = 0;
            startSession = null;
        }

        /// <summary>
        /// Returns true only when the snapshot still matches: the same local player and ZNet
        /// instance, a ready Crucible session with the same world, generation and session id, a
        /// loaded world whose UID equals world, and a valid network view owned by this player. When
        /// readyForInput is true, the player must also be alive and not teleporting.
        /// </summary>
        internal static bool ToggleOwner(Player player, ZNet network, long generation, long world, string session,
            bool readyForInput = true)
        {
            return player != null && ReferenceEquals(player, Player.m_localPlayer) && network != null &&
                   ReferenceEquals(network, ZNet.instance) && Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.AuthorityReady &&
                   ZNet.m_world != null && world != 0 && network.GetWorldUID() == world && Cyribex.Crucible.Plugin.Session.WorldId == world &&
                   Cyribex.Crucible.Plugin.Session.Generation == generation && Cyribex.Crucible.Plugin.Session.SessionId == session &&
                   player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner() && (!readyForInput || (!player.IsDead() && !player.IsTeleporting()));
        }

        private void OnDestroy() { Shutdown(); }

        /// <summary>
        /// Called both from a failed Awake and from OnDestroy, so every step tolerates fields that
        /// were never set. Ready is cleared first so Update stops running while the teardown
        /// proceeds.
        /// </summary>
        private void Shutdown()
        {
            Ready = false;
            imports?.Dispose();
            imports = null;
            padText = null;
            padChord = Array.Empty<PadButton>();
            ClearStartOwner();
            settings?.Shutdown();
            settings = null;
            harmony?.UnpatchAll(harmony.Id);
            harmony = null;
            MagpiePickup.Reset();
            Pickup.PickupEngine.Reset();
            Merge.MergeEngine.Reset();
            MagpieRuntime.Shutdown();
            MagpieText.Shutdown();
            registration?.Dispose();
            registration = null;
        }
    }
}
