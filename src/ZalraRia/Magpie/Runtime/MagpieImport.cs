/*
 * Offers each import source as a conversion that an authority session can preview and then apply
 * to the plugin's BepInEx config, once per preview. Preview reads the source file, builds a plan
 * and records a snapshot: session identity, a hash of the source bytes and a hash of the target
 * config. The snapshot is keyed to that exact plan object. Apply needs a backup and a recorded
 * snapshot. It checks session, target and source again both before and inside the batch amend,
 * then backs up, writes atomically and marks the snapshot consumed. If registration fails partway,
 * the constructor disposes whatever it had already registered and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Magpie.Conversion;
using ZalraRia.Magpie.Config;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Magpie.Runtime.Settings;
using ZalraRia.Magpie.Text;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Magpie.Runtime;

/// <summary>Current-authority exact-source import behind Core preview/apply retention.</summary>
internal sealed class MagpieImport : IDisposable
{
    private readonly ConfigFile config;
    private readonly MagpieConfig settings;
    /// <summary>
    /// Every conversion registered by the constructor, released together in Dispose.
    /// </summary>
    private readonly List<IDisposable> registrations = new();
    /// <summary>
    /// Weak keys let a snapshot live only as long as its plan object; lookup is by reference, so an
    /// equal but different plan finds nothing.
    /// </summary>
    private readonly ConditionalWeakTable<ImportPlan, Snapshot> previews = new();
    /// <summary>
    /// Also read by each registration's availability lambda, so disposal hides the conversions
    /// without waiting for the registrations to be released.
    /// </summary>
    private bool disposed;

    internal MagpieImport(ConfigFile config, MagpieConfig settings)
    {
        this.config = config; this.settings = settings;
        try
        {
            // One registration per enum value; the id is "magpie." plus the lowercased enum name.
            foreach (ImportSource source in Enum.GetValues(typeof(ImportSource)))
            {
                // The availability lambda runs on every query, so it reflects the current session
                // and whether the file exists. The apply delegate ignores the resolutions argument
                // and rejects any document that is not an ImportPlan.
                registrations.Add(CyribexConversion.Register(new ConversionRegistration("magpie." + source.ToString().ToLowerInvariant(),
                    Plugin.Guid, SourceImport.SourceId(source), source.ToString(),
                    () => !disposed && CruciblePlugin.IsReady && CruciblePlugin.Session.IsAuthority && File.Exists(SourcePath(source)),
                    () => Preview(source),
                    (document, resolutions, backup) => Apply(document as ImportPlan ?? throw new ArgumentException("Wrong Magpie preview."), backup))));
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Source files sit in the BepInEx config directory, under the name SourceImport gives for each
    /// source.
    /// </summary>
    private static string SourcePath(ImportSource source) => Path.Combine(Paths.ConfigPath, SourceImport.FileName(source));

    private static string Hash(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        // The Base64 SHA-256 digest is compared as a plain string by the admission checks.
        return Convert.ToBase64String(sha.ComputeHash(bytes));
    }

    private static string Read(string path, out string hash)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file longer than 1,048,576 bytes is refused before any of it is read.
        if (stream.Length > 1_048_576) throw new InvalidDataException("Import source exceeds 1 MiB.");
        using MemoryStream buffer = new(); stream.CopyTo(buffer); byte[] bytes = buffer.ToArray(); hash = Hash(bytes);
        using StreamReader reader = new(new MemoryStream(bytes), Encoding.UTF8, true, 4096, false);
        return reader.ReadToEnd();
    }

    private string TargetHash()
    {
        // The "missing" marker makes an absent file hash differently from any real contents.
        string file = File.Exists(config.ConfigFilePath) ? Hash(File.ReadAllBytes(config.ConfigFilePath)) : "missing";
        // Keys are sorted ordinally by section and then key, so the result does not depend on
        // enumeration order. Current in-memory values are included, so an unsaved change also
        // alters the hash.
        var values = config.Keys.OrderBy(key => key.Section, StringComparer.Ordinal).ThenBy(key => key.Key, StringComparer.Ordinal)
            .Select(key => $"{key.Section}.{key.Key}={TomlTypeConverter.ConvertToString(config[key].BoxedValue, config[key].SettingType)}");
        return Hash(Encoding.UTF8.GetBytes(file + "\n" + string.Join("\n", values)));
    }

    private void AuthorityAdmission()
    {
        // Even an authority session is refused when its role is Custodian.
        if (disposed || !CruciblePlugin.IsReady || !CruciblePlugin.Session.IsAuthority || CruciblePlugin.Session.Role == SessionRole.Custodian)
            throw new InvalidOperationException("Preview and apply Magpie imports on the current authority.");
    }

    private ImportPlan Preview(ImportSource source)
    {
        AuthorityAdmission();
        SessionSnapshot session = CruciblePlugin.Session;
        Snapshot snapshot = new()
        {
            Generation = session.Generation, World = session.WorldId, Session = session.SessionId, Role = session.Role,
            TargetHash = TargetHash()
        };
        // The snapshot is filled in before the source is read, so the session and target state it
        // records come from before the plan was built.
        ImportPlan plan = SourceImport.Plan(source, Read(SourcePath(source), out snapshot.SourceHash));
        // This dry run skips the permission checks, but still enforces product ownership, type and
        // acceptable values, so a malformed plan fails at preview.
        Values(plan, out _, false);
        Admission(plan, snapshot);
        previews.Add(plan, snapshot);
        return plan;
    }

    private void Admission(ImportPlan plan, Snapshot snapshot)
    {
        AuthorityAdmission();
        SessionSnapshot session = CruciblePlugin.Session;
        // Consumed makes a snapshot single-use: once a write succeeds, the same plan can no longer
        // be applied.
        if (snapshot.Consumed || snapshot.Generation != session.Generation || snapshot.World != session.WorldId ||
            snapshot.Session != session.SessionId || snapshot.Role != session.Role || snapshot.TargetHash != TargetHash())
            throw new InvalidOperationException("Import target or session changed; preview again.");
        // The file is read again only to compare hashes; any byte change since preview forces a
        // new preview.
        Read(SourcePath(plan.Source), out string hash);
        if (hash != snapshot.SourceHash) throw new InvalidOperationException("Import source changed; preview again.");
    }

    private Dictionary<string, object> Values(ImportPlan plan, out List<ConfigEntryBase> entries, bool requirePermission = true)
    {
        entries = new List<ConfigEntryBase>(); var values = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var pair in plan.Values)
        {
            // Single throws unless exactly one known setting has this id.
            SettingSpec setting = MagpieSettings.All.Single(setting => setting.Id == pair.Key);
            ConfigEntryBase entry = settings.Entry(setting);
            if (!CyribexConfig.TryGetMetadata(entry, out ConfigEntryMetadata metadata) || metadata.ProductId != Plugin.Guid ||
                (requirePermission && (!metadata.Decision.Allowed || metadata.Decision.RequiresServerAmendment || settings.IsLocked(setting))))
                throw new InvalidOperationException("Import setting is blocked: " + pair.Key);
            // Shortcut values arrive as strings and are turned into KeyboardShortcut before the
            // type check.
            object typed = setting.Shortcut ? KeyboardShortcut.Deserialize((string)pair.Value) : pair.Value;
            if (!entry.SettingType.IsInstanceOfType(typed) || entry.Description.AcceptableValues is { } acceptable && !acceptable.IsValid(typed))
                throw new ArgumentException("Invalid imported value: " + pair.Key);
            entries.Add(entry); values.Add(pair.Key, typed);
        }
        ((IValidatedConversionTarget)CyribexConversion.Target(config)).Validate(values);
        return values;
    }

    private object Apply(ImportPlan plan, bool backup)
    {
        // The caller must request a backup, and the plan must come from this instance's Preview.
        if (!backup || !previews.TryGetValue(plan, out Snapshot snapshot)) throw new InvalidOperationException("Current preview and backup required.");
        Admission(plan, snapshot);
        Dictionary<string, object> values = Values(plan, out List<ConfigEntryBase> entries);
        // An empty plan reports zero imported settings and writes nothing.
        if (entries.Count == 0) return string.Format(CultureInfo.CurrentCulture, MagpieText.Text(MagpieTextKeys.ImportDone), 0);
        IConversionTarget target = CyribexConversion.Target(config); bool savedLocally = false;
        ConfigAmendResult result;
        try
        {
            result = CyribexConfig.AmendBatch(Plugin.Guid, entries, () =>
            {
                // Admission and the permission checks run again inside the amend callback, just
                // before writing, which catches changes made after the outer checks. The backup is
                // taken before the atomic write.
                Admission(plan, snapshot); Values(plan, out _, true); target.Backup(); target.WriteAtomic(values);
                // Set only after the write returns, so the catch below turns a later failure into
                // a sync-incomplete IOException rather than a plain error.
                savedLocally = true; snapshot.Consumed = true;
            }, "Magpie import");
        }
        catch (Exception ex) when (savedLocally) { throw new IOException(MagpieText.Text(MagpieTextKeys.ImportSyncIncomplete), ex); }
        // A batch that reports not applied without throwing means nothing was written.
        if (!result.Applied) throw new InvalidOperationException("Magpie import was refused before writing.");
        return string.Format(CultureInfo.CurrentCulture, MagpieText.Text(MagpieTextKeys.ImportDone), values.Count);
    }

    public void Dispose()
    {
        // Repeat calls return early; the flag is set before the registrations are released.
        if (disposed) return; disposed = true; foreach (IDisposable registration in registrations) registration.Dispose(); registrations.Clear();
    }

    private sealed class Snapshot
    {
        /// <summary>
        /// Identity of the session at preview; Consumed flips after the first successful write.
        /// </summary>
        internal long Generation, World; internal SessionRole Role; internal bool Consumed;
        internal string SourceHash = "", TargetHash = "", Session = "";
    }
}
