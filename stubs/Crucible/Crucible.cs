// Stand-in for the Cyribex Crucible framework plug-in: ready flag, products and capabilities, the session, authority decisions, log, headless flag, step-aside reports, instance identity tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class Plugin
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Crucible");

        public static bool IsReady { get; private set; }

        public static CrucibleServices Services { get; } = new CrucibleServices();

        public static SessionSnapshot Session { get; private set; } = new SessionSnapshot(0, SessionRole.None, 0, "", false);

        public static void Initialize() => IsReady = true;

        public static void Shutdown() => IsReady = false;

        // Each session gets the next generation; values received from an earlier server are dropped.
        public static SessionSnapshot BeginSession(SessionRole role, long worldId, string sessionId, bool authorityReady = true)
        {
            CyribexConfig.Received.Clear();
            return Session = new SessionSnapshot(Session.Generation + 1, role, worldId, sessionId ?? "", authorityReady);
        }

        public static SessionSnapshot EndSession() => BeginSession(SessionRole.None, 0, "", false);
    }

    public enum SessionRole
    {
        None,
        Solo,
        Server,
        Client,
        Custodian,
    }

    public sealed class SessionSnapshot
    {
        public SessionSnapshot(long generation, SessionRole role, long worldId, string sessionId, bool authorityReady)
        {
            Generation = generation;
            Role = role;
            WorldId = worldId;
            SessionId = sessionId;
            AuthorityReady = authorityReady;
        }

        public long Generation { get; }

        public SessionRole Role { get; }

        public long WorldId { get; }

        public string SessionId { get; }

        public bool AuthorityReady { get; }

        public bool IsAuthority => AuthorityReady && (Role == SessionRole.Solo || Role == SessionRole.Server || Role == SessionRole.Custodian);
    }

    public enum MultiplayerPolicy
    {
        Both,
    }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string guid, string name, System.Version version, System.Version protocolVersion,
            System.Version minimumProtocolVersion, MultiplayerPolicy policy, string family)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        public string Guid { get; }

        public string Name { get; }

        public System.Version Version { get; }
    }

    public sealed class CrucibleServices
    {
        internal readonly Dictionary<string, ProductRegistration> Registered = new Dictionary<string, ProductRegistration>();

        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();

        public IEnumerable<ProductMetadata> Products => Registered.Values.Select(registration => registration.Metadata).ToList();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (!Plugin.IsReady) throw new InvalidOperationException("Crucible is not ready.");
            if (Registered.ContainsKey(metadata.Guid)) throw new InvalidOperationException("Product already registered: " + metadata.Guid);
            var registration = new ProductRegistration(metadata);
            Registered.Add(metadata.Guid, registration);
            Plugin.Log.LogInfo("Registered " + metadata.Name + " " + metadata.Version + ".");
            return registration;
        }
    }

    // Disposing the registration withdraws the product and its capabilities.
    public sealed class ProductRegistration : IDisposable
    {
        internal ProductRegistration(ProductMetadata metadata) { Metadata = metadata; }

        public ProductMetadata Metadata { get; }

        public void AddCapability<T>(string name, System.Version version, T implementation)
        {
            if (!Current) throw new ObjectDisposedException(Metadata.Guid);
            Plugin.Services.Capabilities.Add(Metadata.Guid, name, version, implementation);
        }

        public void Dispose()
        {
            if (!Current) return;
            Plugin.Services.Registered.Remove(Metadata.Guid);
            Plugin.Services.Capabilities.Remove(Metadata.Guid);
        }

        private bool Current => Plugin.Services.Registered.TryGetValue(Metadata.Guid, out ProductRegistration registration) && registration == this;
    }

    // A capability resolves for a request of the same major version and a minor no higher than the registered one.
    public sealed class CapabilityRegistry
    {
        private readonly List<(string Product, string Name, System.Version Version, object Value)> entries =
            new List<(string, string, System.Version, object)>();

        internal void Add(string product, string name, System.Version version, object value)
        {
            if (entries.Any(entry => entry.Name == name && entry.Version.Major == version.Major))
                throw new InvalidOperationException("Capability already registered: " + name + " " + version);
            entries.Add((product, name, version, value));
        }

        internal void Remove(string product) => entries.RemoveAll(entry => entry.Product == product);

        public bool TryResolve<T>(string name, System.Version version, out T capability)
        {
            foreach (var entry in entries)
                if (entry.Name == name && entry.Version.Major == version.Major && entry.Version >= version && entry.Value is T value)
                {
                    capability = value;
                    return true;
                }
            capability = default;
            return false;
        }
    }

    public sealed class CyribexLog
    {
        private readonly ManualLogSource source;

        private CyribexLog(ManualLogSource source) { this.source = source; }

        public static CyribexLog For(ManualLogSource source, string product) => new CyribexLog(source);

        public void Info(string message) => source.LogInfo(message);
        public void Warning(string message) => source.LogWarning(message);
        public void Error(string message) => source.LogError(message);
        public void Debug(string message) => source.LogDebug(message);
        public void Verbose(string message) => source.LogDebug(message);
    }

    public static class CyribexHeadless
    {
        public static bool IsHeadless { get; set; }

        public static bool AllowsUi => !IsHeadless;
    }

    public enum ConfigScope
    {
        Client,
        Synced,
        Server,
    }

    public enum ConfigValueSource
    {
        Local,
        Received,
        Fallback,
    }

    public readonly struct ConfigDecision
    {
        public ConfigDecision(ConfigValueSource source, bool allowed, bool requiresServerAmendment)
        {
            Source = source;
            Allowed = allowed;
            RequiresServerAmendment = requiresServerAmendment;
        }

        public ConfigValueSource Source { get; }

        public bool Allowed { get; }

        public bool RequiresServerAmendment { get; }
    }

    public static class CyribexAuthority
    {
        public static bool ProductActive(string productId, out string reason)
        {
            SessionSnapshot session = Plugin.Session;
            reason = !Plugin.IsReady ? "Crucible is not ready."
                : !Plugin.Services.Registered.ContainsKey(productId) ? "The product is not registered."
                : !session.AuthorityReady ? "The session's authority is not ready."
                : null;
            return reason == null;
        }

        // Client values are the player's own. Synced and server values are amended by the authority (a custodian through
        // the server); a client reads what the server sent, with strict callers taking the fallback until it arrives.
        public static ConfigDecision Decide(string productId, ConfigScope scope, bool strict)
        {
            SessionSnapshot session = Plugin.Session;
            if (scope == ConfigScope.Client) return new ConfigDecision(ConfigValueSource.Local, true, false);
            if (session.Role == SessionRole.Client)
                return new ConfigDecision(CyribexConfig.Received.Keys.Any(key => key.Product == productId) ? ConfigValueSource.Received
                    : strict ? ConfigValueSource.Fallback : ConfigValueSource.Local, false, true);
            return new ConfigDecision(strict && session.Role != SessionRole.None && !session.AuthorityReady ? ConfigValueSource.Fallback
                : ConfigValueSource.Local, true, session.Role == SessionRole.Custodian);
        }
    }

    public sealed class SourceMod
    {
        public SourceMod(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }

        public string Name { get; }
    }

    public static class CyribexStepAside
    {
        // The text is the product's translation of the key, with {0} the source mod's name.
        public static void ReportModule(string productId, string moduleId, SourceMod source, string textNamespace, string textKey)
        {
            string text = CyribexTranslations.Resolve(textNamespace, textKey);
            try { text = string.Format(CultureInfo.CurrentCulture, text, source.Name); }
            catch (FormatException) { }
            Plugin.Log.LogInfo(productId + " " + moduleId + " steps aside for " + source.Name + " (" + source.Guid + "): " + text);
        }
    }

    public readonly struct InstanceToken
    {
        public InstanceToken(string value) { Value = value; }

        public string Value { get; }
    }

    public readonly struct InstanceIdentityResult
    {
        public InstanceIdentityResult(InstanceToken? token) { Token = token; }

        public InstanceToken? Token { get; }

        public bool HasToken => Token.HasValue;
    }

    // A token of letters and digits kept in the ZDO under the key; only the owner writes a new one.
    public static class CyribexInstanceIdentity
    {
        public static InstanceIdentityResult Ensure(ZDO zdo, string key)
        {
            if (zdo == null || !zdo.IsValid() || string.IsNullOrEmpty(key)) return default;
            string token = zdo.GetString(key, "");
            if (token.Length > 0 && token.Length <= 64 && token.All(char.IsLetterOrDigit)) return new InstanceIdentityResult(new InstanceToken(token));
            if (!zdo.IsOwner()) return default;
            token = System.Guid.NewGuid().ToString("N");
            zdo.Set(key, token);
            return new InstanceIdentityResult(new InstanceToken(token));
        }
    }
}
