// Stand-in for Crucible's configuration services: scoped binding with metadata, effective values (a client reads the server's), amendments, blocked options, dependencies, conversions with a backed-up, validated, atomic config target.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ConfigEntryMetadata
    {
        private readonly ConfigDefinition definition;

        internal ConfigEntryMetadata(string productId, ConfigDefinition definition, ConfigScope scope)
        {
            this.definition = definition;
            ProductId = productId;
            Scope = scope;
        }

        public string ProductId { get; }

        public ConfigScope Scope { get; }

        // An entry the admin locked is not allowed to change.
        public ConfigDecision Decision
        {
            get
            {
                ConfigDecision decision = CyribexAuthority.Decide(ProductId, Scope, true);
                return new ConfigDecision(decision.Source, decision.Allowed && !CyribexConfig.Locked.Contains((ProductId, definition)),
                    decision.RequiresServerAmendment);
            }
        }
    }

    public readonly struct ConfigAmendResult
    {
        public ConfigAmendResult(bool applied) { Applied = applied; }

        public bool Applied { get; }
    }

    // An entry's product is its file's name: BepInEx names a plug-in's config <GUID>.cfg.
    public static class CyribexConfig
    {
        internal static readonly Dictionary<(string Product, ConfigDefinition Definition), string> Received =
            new Dictionary<(string, ConfigDefinition), string>();
        public static HashSet<(string Product, ConfigDefinition Definition)> Locked { get; } = new HashSet<(string, ConfigDefinition)>();
        private static readonly ConditionalWeakTable<ConfigEntryBase, ConfigEntryMetadata> metadata = new ConditionalWeakTable<ConfigEntryBase, ConfigEntryMetadata>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, ConfigDescription description, ConfigScope scope) =>
            Track(file.Bind(section, key, value, description), scope);

        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T value, string description, AcceptableValueBase acceptableValues) =>
            Track(file.Bind(section, key, value, new ConfigDescription(description, acceptableValues)), ConfigScope.Server);

        public static ConfigEntry<string> BindHidden(ConfigFile file, string section, string key, string value, string description, ConfigScope scope) =>
            Track(file.Bind(section, key, value, description), scope);

        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata result) => metadata.TryGetValue(entry, out result);

        // The server's serialized value of a product's entry, as it arrived on this client in the current session.
        public static void Receive(string productId, string section, string key, string serializedValue) =>
            Received[(productId, new ConfigDefinition(section, key))] = serializedValue;

        public static T Effective<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T fallback, bool strict)
        {
            ConfigDecision decision = CyribexAuthority.Decide(productId, scope, strict);
            if (decision.Source == ConfigValueSource.Local) return entry.Value;
            if (decision.Source == ConfigValueSource.Received && Received.TryGetValue((productId, entry.Definition), out string text))
            {
                try
                {
                    object value = TomlTypeConverter.ConvertToValue(text, typeof(T));
                    return (T)(entry.Description.AcceptableValues?.Clamp(value) ?? value);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { }
            }
            return strict ? fallback : entry.Value;
        }

        public static void Amend(ConfigEntry<string> entry, string productId, ConfigScope scope, string value)
        {
            ConfigDecision decision = CyribexAuthority.Decide(productId, scope, true);
            if (!decision.Allowed || decision.RequiresServerAmendment)
                throw new InvalidOperationException(entry.Definition + " is amended by the server only.");
            entry.Value = value;
        }

        // Refuses before writing unless every entry is the product's and this peer may amend it here.
        public static ConfigAmendResult AmendBatch(string productId, List<ConfigEntryBase> entries, Action write, string label)
        {
            foreach (ConfigEntryBase entry in entries)
                if (!TryGetMetadata(entry, out ConfigEntryMetadata data) || data.ProductId != productId || !data.Decision.Allowed ||
                    data.Decision.RequiresServerAmendment)
                {
                    Plugin.Log.LogWarning(label + " refused: " + entry.Definition + " cannot be amended here.");
                    return new ConfigAmendResult(false);
                }
            write();
            Plugin.Log.LogInfo(label + ": " + entries.Count + " settings amended.");
            return new ConfigAmendResult(true);
        }

        private static ConfigEntry<T> Track<T>(ConfigEntry<T> entry, ConfigScope scope)
        {
            metadata.Remove(entry);
            metadata.Add(entry, new ConfigEntryMetadata(Path.GetFileNameWithoutExtension(entry.ConfigFile.ConfigFilePath), entry.Definition, scope));
            return entry;
        }
    }

    // Options whose value only the authority sets; a client may use one once the server's value has arrived.
    public static class CyribexBlockedOptions
    {
        private static readonly Dictionary<ConfigEntryBase, string> tracked = new Dictionary<ConfigEntryBase, string>();
        private static readonly HashSet<string> told = new HashSet<string>();

        public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool notify) => tracked[entry] = productId;

        public static void Untrack(ConfigEntryBase entry) => tracked.Remove(entry);

        public static bool TryUse(string productId, string key, ConfigScope scope, string label, bool notify)
        {
            if (!tracked.Any(pair => pair.Value == productId && pair.Key.Definition.Key == key)) return true;
            if (CyribexAuthority.Decide(productId, scope, true).Source != ConfigValueSource.Fallback) return true;
            if (notify && told.Add(Plugin.Session.Generation + label)) Plugin.Log.LogWarning(label + " is blocked until the server's value arrives.");
            return false;
        }
    }

    // A UI dependency (the option is editable while enabled() holds, else reason() says why not); no UI here reads it.
    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> enabled, Func<string> reason)
        {
        }
    }

    public sealed class ConversionRegistration
    {
        public ConversionRegistration(string id, string productId, string sourceId, string displayName, Func<bool> available,
            Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
        {
            Id = id;
            Available = available;
            Preview = preview;
            Apply = apply;
        }

        public string Id { get; }

        public Func<bool> Available { get; }

        public Func<object> Preview { get; }

        public Func<object, IReadOnlyDictionary<string, string>, bool, object> Apply { get; }
    }

    public interface IConversionTarget
    {
        void Backup();

        void WriteAtomic(Dictionary<string, object> values);
    }

    public interface IValidatedConversionTarget : IConversionTarget
    {
        void Validate(Dictionary<string, object> values);
    }

    public static class CyribexConversion
    {
        private static readonly List<ConversionRegistration> registrations = new List<ConversionRegistration>();

        public static IReadOnlyList<ConversionRegistration> Registrations => registrations;

        public static IDisposable Register(ConversionRegistration registration)
        {
            if (registrations.Any(existing => existing.Id == registration.Id))
                throw new InvalidOperationException("Conversion already registered: " + registration.Id);
            registrations.Add(registration);
            return new Registration(() => registrations.Remove(registration));
        }

        public static IConversionTarget Target(ConfigFile file) => new ConfigTarget(file);

        private sealed class Registration(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    // Values are named by their key without spaces; they are written only after a backup, all in one save.
    internal sealed class ConfigTarget(ConfigFile file) : IValidatedConversionTarget
    {
        private bool backedUp;

        public void Backup()
        {
            if (File.Exists(file.ConfigFilePath)) File.Copy(file.ConfigFilePath, file.ConfigFilePath + ".bak", true);
            backedUp = true;
        }

        public void Validate(Dictionary<string, object> values)
        {
            foreach (KeyValuePair<string, object> pair in values)
            {
                ConfigEntryBase entry = Find(pair.Key);
                if (!entry.SettingType.IsInstanceOfType(pair.Value) || entry.Description.AcceptableValues is { } range && !range.IsValid(pair.Value))
                    throw new ArgumentException("Invalid value for " + pair.Key + ".");
            }
        }

        public void WriteAtomic(Dictionary<string, object> values)
        {
            if (!backedUp) throw new InvalidOperationException("Back the configuration up before writing it.");
            Validate(values);
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<string, object> pair in values) Find(pair.Key).BoxedValue = pair.Value;
            }
            finally { file.SaveOnConfigSet = save; }
            file.Save();
        }

        private ConfigEntryBase Find(string name)
        {
            List<ConfigDefinition> matches = file.Keys.Where(key => key.Key.Replace(" ", "") == name).ToList();
            return matches.Count == 1 ? file[matches[0]] : throw new ArgumentException("Unknown setting: " + name + ".");
        }
    }
}
