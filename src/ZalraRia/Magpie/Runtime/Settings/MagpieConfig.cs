/*
 * Binds one config entry per Magpie setting and adds a hidden synced entry that carries the host's
 * serialized values for the "Locked Player Settings" list. On a host, Refresh writes that hidden
 * entry from the lock list and the current entry values. On a client, Refresh decodes the received
 * text, and Get returns the server's value for any locked client setting while ServerBinds holds.
 * Refresh runs once in the constructor, at most every half second through Tick, and forced
 * whenever a configuration sync names this plugin. MagpieSyncReceipt ties received values to the
 * connection and session seen at sync time, so values from an earlier connection are not treated
 * as binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.Loot;
using ZalraRia.Magpie.Text;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ZalraRia.Magpie.Runtime.Settings
{
    internal sealed class MagpieConfig
    {
        /// <summary>
        /// Key name of the hidden synced entry that holds the server-published locked values.
        /// </summary>
        internal const string LockedValuesKey = "Locked Player Values";

        private readonly ConfigFile file;
        private readonly CyribexLog log;
        /// <summary>
        /// Filled once in the constructor; the lookup methods index it directly, so asking for a
        /// spec that was never bound throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<SettingSpec, ConfigEntryBase> entries = new Dictionary<SettingSpec, ConfigEntryBase>();
        /// <summary>
        /// Caches the parsed NameList together with the text it came from, so List parses again
        /// only when the effective text changes.
        /// </summary>
        private readonly Dictionary<SettingSpec, (string Text, NameList List)> lists = new Dictionary<SettingSpec, (string, NameList)>();
        private readonly MagpieSyncReceipt receipt = new MagpieSyncReceipt();
        /// <summary>
        /// Lockable specs currently tracked as blocked because they are locked, so Track and
        /// Untrack run only when a spec's locked state changes.
        /// </summary>
        private readonly HashSet<SettingSpec> trackedLocks = new HashSet<SettingSpec>();
        private ConfigEntry<string> lockedValues;
        private string lockText;
        private string valuesText;
        private LockList lockList = LockList.Empty;
        private IReadOnlyDictionary<string, string> values = new Dictionary<string, string>();
        /// <summary>
        /// Unscaled time before which Tick skips refreshing.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Once set by Shutdown, Tick, Refresh and OnSynchronized all return immediately.
        /// </summary>
        private bool stopped;

        public MagpieConfig(ConfigFile file, CyribexLog log)
        {
            this.file = file;
            this.log = log;
            try
            {
                // Dictionary.Add throws on a duplicate spec; the catch below shuts down the
                // partial state and rethrows to the plugin's Awake.
                foreach (SettingSpec spec in MagpieSettings.All) entries.Add(spec, Bind(file, spec));
                // Client-scope entries are never tracked here; they are tracked only through
                // locking in Refresh.
                foreach (KeyValuePair<SettingSpec, ConfigEntryBase> pair in entries)
                    if (pair.Key.Scope != SettingScope.Client)
                        CyribexBlockedOptions.Track(Plugin.Guid, pair.Value, Map(pair.Key.Scope), true);
                lockedValues = CyribexConfig.BindHidden(
                    file, MagpieSettings.LockedPlayerSettings.Section, LockedValuesKey, "",
                    "Managed by Magpie: the server's serialized values for Locked Player Settings.",
                    ConfigScope.Synced);
                // Subscribed before the first Refresh; if anything throws, Shutdown removes the
                // handler again.
                SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
                Refresh(true);
            }
            catch { Shutdown(); throw; }
        }

        /// <summary>
        /// The cast throws InvalidCastException when T is not the type the spec was bound with.
        /// </summary>
        public ConfigEntry<T> Entry<T>(SettingSpec spec) { return (ConfigEntry<T>)entries[spec]; }
        public KeyboardShortcut ToggleKey
        {
            get
            {
                PlayerLock locked = Lock(MagpieSettings.PickupToggleKey);
                if (locked.Locked)
                {
                    // If the server text does not deserialize, the local key binding is used
                    // instead.
                    try { return KeyboardShortcut.Deserialize(locked.ServerText); }
                    catch { }
                }
                return Entry<KeyboardShortcut>(MagpieSettings.PickupToggleKey).Value;
            }
        }

        internal ConfigEntryBase Entry(SettingSpec spec) { return entries[spec]; }

        public T Get<T>(SettingSpec<T> spec) => Get<T>((SettingSpec)spec);
        /// <summary>
        /// Client-scope values come from the server's text when locked, converted with
        /// TomlTypeConverter, otherwise from the local entry. Other scopes go through
        /// CyribexConfig.Effective, with the spec default as fallback. Every path passes through
        /// spec.Clamp, and a failed conversion of server text falls back to the local value.
        /// </summary>
        public T Get<T>(SettingSpec spec)
        {
            ConfigEntry<T> entry = Entry<T>(spec);
            if (spec.Scope == SettingScope.Client)
            {
                PlayerLock locked = Lock(spec);
                if (locked.Locked)
                {
                    try { return spec.Clamp<T>((T)TomlTypeConverter.ConvertToValue(locked.ServerText, typeof(T))); }
                    catch { }
                }
                return spec.Clamp(entry.Value);
            }
            return spec.Clamp(CyribexConfig.Effective(entry, Plugin.Guid, Map(spec.Scope), (T)spec.Default, true));
        }

        public bool Flag(SettingSpec spec) { return Get<bool>(spec); }

        public NameList List(SettingSpec spec)
        {
            string text = Get<string>(spec) ?? "";
            // For example, two calls with the same text "a,b" return the same cached list; once
            // the text changes, it is parsed and the cache entry is replaced.
            if (lists.TryGetValue(spec, out (string Text, NameList List) cached) && cached.Text == text) return cached.List;
            NameList list = NameList.Parse(text);
            lists[spec] = (text, list);
            return list;
        }

        public int LootMultiplier()
        {
            ConfigEntry<int> entry = Entry<int>(MagpieSettings.LootMultiplier);
            // A local value that clamps to 1 or less returns 1 directly, without consulting
            // blocked options or the effective value.
            if (MagpieSettings.LootMultiplier.Clamp(entry.Value) <= 1) return 1;
            bool blocked = CyribexBlockedOptions.TryUse(
                Plugin.Guid, entry.Definition.Key, ConfigScope.Server, MagpieText.Text(MagpieTextKeys.LootMultiplier), true);
            return LootPolicy.EffectiveMultiplier(Get<int>(MagpieSettings.LootMultiplier), blocked);
        }

        public static ConfigScope Map(SettingScope scope)
        {
            switch (scope)
            {
                case SettingScope.Client: return ConfigScope.Client;
                case SettingScope.Synced: return ConfigScope.Synced;
                case SettingScope.Server: return ConfigScope.Server;
                // Only reached by an undefined enum value; the constructor's catch turns this into
                // a failed start.
                default: throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unknown setting scope.");
            }
        }

        private ConfigEntryBase Bind(ConfigFile file, SettingSpec spec)
        {
            // Shortcut specs keep their default as text and are deserialized into a
            // KeyboardShortcut before binding.
            if (spec.Shortcut)
            {
                return CyribexConfig.Bind(file, spec.Section, spec.Key,
                    KeyboardShortcut.Deserialize((string)spec.Default),
                    new ConfigDescription(spec.Description, null, Dependencies(spec)), Map(spec.Scope));
            }
            switch (spec.Default)
            {
                case bool flag:
                    return Bind(file, spec, flag, null);
                case int number:
                    // Int and float specs must carry Minimum and Maximum; unboxing a null bound
                    // throws here.
                    return Bind(file, spec, number, new AcceptableValueRange<int>((int)spec.Minimum!, (int)spec.Maximum!));
                case float number:
                    return Bind(file, spec, number, new AcceptableValueRange<float>((float)spec.Minimum!, (float)spec.Maximum!));
                case string text:
                    return Bind(file, spec, text, null);
                case LootSources sources:
                    return Bind(file, spec, sources, null);
                default:
                    // Any other default type aborts binding with the spec id and value type in the
                    // message.
                    throw new NotSupportedException(spec.Id + ": unsupported value type " + spec.ValueType.Name + ".");
            }
        }

        private ConfigEntry<T> Bind<T>(ConfigFile file, SettingSpec spec, T value, AcceptableValueBase acceptable)
        {
            // Server-scope settings are bound through BindCheat, which receives no dependency
            // list.
            if (spec.Scope != SettingScope.Server)
            {
                return CyribexConfig.Bind(file, spec.Section, spec.Key, value,
                    new ConfigDescription(spec.Description, acceptable, Dependencies(spec)), Map(spec.Scope));
            }
            return CyribexConfig.BindCheat(file, spec.Section, spec.Key, value, spec.Description, acceptable);
        }

        /// <summary>
        /// Links pickup, merge and float settings to their module switch through one
        /// ConfigDependency whose condition reads live values through Flag. For example,
        /// GroupPickupMessages requires Enabled, PickupEnabled and ShowPickupMessages, and its
        /// message names all three.
        /// </summary>
        private object[] Dependencies(SettingSpec spec)
        {
            SettingSpec parent = null;
            bool grouped = spec == MagpieSettings.GroupPickupMessages;
            if (grouped || spec == MagpieSettings.AutoPickupAtStart || spec == MagpieSettings.PickupRange ||
                spec == MagpieSettings.MagnetSpeed || spec == MagpieSettings.ScanInterval ||
                spec == MagpieSettings.MaxPickupsPerScan || spec == MagpieSettings.IgnoreItems ||
                spec == MagpieSettings.MaxPickupRange || spec == MagpieSettings.ShowPickupMessages ||
                spec == MagpieSettings.SkipPickupEffects || spec == MagpieSettings.PickupToggleKey ||
                spec == MagpieSettings.PickupTogglePadChord) parent = MagpieSettings.PickupEnabled;
            else if (spec == MagpieSettings.MergeRadius || spec == MagpieSettings.MergeMinCount ||
                     spec == MagpieSettings.MaxMergesPerScan || spec == MagpieSettings.MergeScanInterval ||
                     spec == MagpieSettings.MergeSettleTime || spec == MagpieSettings.MergeIgnoreItems) parent = MagpieSettings.MergeEnabled;
            else if (spec == MagpieSettings.ExcludedItems) parent = MagpieSettings.FloatEnabled;
            // Specs not listed above, including the module switches themselves, get no dependency.
            if (parent == null) return Array.Empty<object>();
            return new object[]
            {
                new ConfigDependency(
                    () => Flag(MagpieSettings.Enabled) && Flag(parent) &&
                          (!grouped || Flag(MagpieSettings.ShowPickupMessages)),
                    () => "Requires " + MagpieSettings.Enabled.Section + ": Enabled and " + parent.Key +
                          (grouped ? " and " + MagpieSettings.ShowPickupMessages.Key : "") + ".")
            };
        }

        /// <summary>
        /// A host or single-player session is ready at once; a client waits until ServerBinds
        /// confirms values received for the current generation.
        /// </summary>
        internal bool StartReceiptReady { get { return Cyribex.Crucible.Plugin.IsReady && (Cyribex.Crucible.Plugin.Session.Role != SessionRole.Client || ServerBinds()); } }
        /// <summary>
        /// A spec that is not Lockable is never reported as locked, whatever the lock list
        /// contains.
        /// </summary>
        internal bool IsLocked(SettingSpec spec) { return spec.Lockable && Lock(spec).Locked; }

        private PlayerLock Lock(SettingSpec spec)
        {
            // ServerBinds tells PlayerLocks whether the server's list and values apply to this
            // process.
            return PlayerLocks.Evaluate(spec.Id, ServerBinds(), lockList, values);
        }

        /// <summary>
        /// True only on a client whose sync receipt matches the current session generation and
        /// whose synced authority decision reports values received from the server.
        /// </summary>
        private bool ServerBinds()
        {
            return Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.Role == SessionRole.Client &&
                   receipt.CurrentGeneration == Cyribex.Crucible.Plugin.Session.Generation && CyribexAuthority.Decide(
                       Plugin.Guid, ConfigScope.Synced, true).Source == ConfigValueSource.Received;
        }

        internal void Tick(float now)
        {
            // For example, a refresh at time 10.0 sets nextRefresh to 10.5, so calls at 10.2
            // return early.
            if (stopped || now < nextRefresh) return;
            nextRefresh = now + 0.5f;
            Refresh(false);
        }

        private void Refresh(bool force)
        {
            if (stopped) return;
            try
            {
                // Only a non-client composes the published values, from its own lock list and its
                // own entries' serialized values.
                if (Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.Role != SessionRole.Client)
                {
                    string publication = LockedValues.Compose(LockList.Parse(
                        Entry<string>(MagpieSettings.LockedPlayerSettings).Value), id =>
                    {
                        SettingSpec spec = MagpieSettings.Find(id);
                        // Ids that match no setting map to null, leaving LockedValues.Compose to
                        // handle them.
                        return spec == null ? null : Entry(spec).GetSerializedValue();
                    });
                    // The synced entry is amended only when the composed text differs, so an
                    // unchanged publication is not rewritten on every refresh.
                    if (publication != lockedValues.Value)
                        CyribexConfig.Amend(lockedValues, Plugin.Guid, ConfigScope.Synced, publication);
                }
                string text = Get<string>(MagpieSettings.LockedPlayerSettings);
                if (force || text != lockText)
                {
                    lockText = text;
                    lockList = LockList.Parse(text);
                    // Unknown or non-lockable ids are logged only when the list text changes or on
                    // a forced refresh, not on every tick.
                    if (lockList.Unknown.Count != 0 || lockList.NotLockable.Count != 0)
                        log.Warning("Locked Player Settings: " + lockList.Describe());
                }
                // The empty string is the fallback, so no received or local publication decodes
                // from empty text.
                string effectiveValues = CyribexConfig.Effective(lockedValues, Plugin.Guid, ConfigScope.Synced, "", true);
                if (force || effectiveValues != valuesText)
                {
                    valuesText = effectiveValues;
                    values = LockedValues.Decode(effectiveValues);
                }
                // Compares each lockable spec's locked state with trackedLocks and tracks or
                // untracks it only when that state has changed.
                foreach (SettingSpec spec in MagpieSettings.All.Where(setting => setting.Lockable))
                {
                    if (IsLocked(spec)) { if (trackedLocks.Add(spec)) CyribexBlockedOptions.Track(Plugin.Guid, Entry(spec), ConfigScope.Synced, true); }
                    else if (trackedLocks.Remove(spec)) CyribexBlockedOptions.Untrack(Entry(spec));
                }
            }
            catch (Exception exception) { log.Warning("Configuration refresh failed: " + exception.GetType().Name + ": " + exception.Message); }
        }

        private void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            // Ignores syncs that do not list this plugin's GUID, and every sync after Shutdown or
            // while Crucible is not ready.
            if (stopped || args.UpdatedPluginGUIDs == null || !args.UpdatedPluginGUIDs.Contains(Plugin.Guid) || !Cyribex.Crucible.Plugin.IsReady) return;
            // The receipt is renewed before the forced refresh, so ServerBinds sees the new
            // connection during it.
            receipt.Observe();
            Refresh(true);
        }

        /// <summary>
        /// Safe to call twice because stopped guards it; the bound entries stay in place, but their
        /// blocked-option tracking and the lock data are cleared.
        /// </summary>
        internal void Shutdown()
        {
            if (stopped) return;
            stopped = true;
            SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
            foreach (ConfigEntryBase entry in entries.Values) CyribexBlockedOptions.Untrack(entry);
            trackedLocks.Clear();
            lockList = LockList.Empty;
            values = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Remembers the network, server connection, session id and world seen at the last sync, and
    /// reports the session generation only while all of them still match.
    /// </summary>
    internal sealed class MagpieSyncReceipt
    {
        private string epoch = "";
        private ZNet network;
        private ZRpc server;
        private long world;

        internal void Observe()
        {
            network = ZNet.instance;
            // On a host, or with no network, server stays null, and CurrentGeneration then reports
            // -1.
            server = network != null && !network.IsServer() ? network.GetServerRPC() : null;
            // Cleared first, so a sync that arrives without a connected client session leaves no
            // epoch behind.
            epoch = "";
            world = 0;
            if (server != null && server.IsConnected() && Cyribex.Crucible.Plugin.IsReady)
            {
                SessionSnapshot session = Cyribex.Crucible.Plugin.Session;
                if (session.Role == SessionRole.Client && !string.IsNullOrEmpty(session.SessionId))
                {
                    epoch = session.SessionId;
                    world = session.WorldId;
                }
            }
        }

        internal long CurrentGeneration
        {
            get
            {
                // Any change of ZNet instance or server connection since Observe, or a lost
                // connection, makes the receipt report -1.
                if (!Cyribex.Crucible.Plugin.IsReady || network == null || server == null || !server.IsConnected() || !ReferenceEquals(network, ZNet.instance) ||
                    network.IsServer() || !ReferenceEquals(server, network.GetServerRPC())) return -1;
                SessionSnapshot session = Cyribex.Crucible.Plugin.Session;
                if (session.Role != SessionRole.Client || !session.AuthorityReady || session.WorldId == 0 || string.IsNullOrEmpty(session.SessionId)) return -1;
                // If Observe ran before the session id was known, the first later read adopts the
                // current session id and world as the epoch.
                if (epoch.Length == 0) { epoch = session.SessionId; world = session.WorldId; }
                return epoch == session.SessionId && world == session.WorldId ? session.Generation : -1;
            }
        }
    }
}
