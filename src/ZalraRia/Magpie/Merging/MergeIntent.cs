/*
 * Encodes a pending stack merge as a semicolon-separated record and plans the ordered steps that
 * carry it out. MergePlan derives the post-move stacks and a step list from two GroundItem
 * snapshots. Its Intent method builds a MergeIntent holding the target's pre-merge stack and the
 * removal bit. Format writes that record, and Parse reads it back, returning null on malformed
 * text instead of throwing. AppendNonce and HasNonce keep a separate capped comma-separated list
 * of recent nonces.
 */
using System.Globalization;

namespace ZalraRia.Magpie.Merging;

public sealed class MergeIntent
{
    /// <summary>
    /// Records tagged v1 carry exactly five fields and no phase-two flag; v2 records add the flag
    /// and optionally the baseline pair, giving six or eight fields.
    /// </summary>
    public const string Version = "v1";
    public const string VersionWithFlag = "v2";
    public const int MaxSourceNonces = 8;

    /// <summary>
    /// Intents built here always track phase two, so Format writes v2 for them; only Parse of a v1
    /// record yields TracksPhase2 false.
    /// </summary>
    public MergeIntent(string nonce, string sourceToken, int moved, double worldTime)
        : this(nonce, sourceToken, moved, worldTime, true, false) { }

    private MergeIntent(
        string nonce,
        string sourceToken,
        int moved,
        double worldTime,
        bool tracksPhase2,
        bool phase2Saved,
        int? preMergeStack = null,
        bool? destroysSource = null)
    {
        if (!ValidField(nonce))
        {
            throw new ArgumentException("Nonce must be non-empty and contain no ';'.", nameof(nonce));
        }
        if (!ValidField(sourceToken))
        {
            throw new ArgumentException("Source token must be non-empty and contain no ';'.", nameof(sourceToken));
        }
        if (moved <= 0)
        {
            throw new ArgumentException("Moved amount must be above zero.", nameof(moved));
        }
        if (double.IsNaN(worldTime) || double.IsInfinity(worldTime))
        {
            throw new ArgumentException("World time must be finite.", nameof(worldTime));
        }
        // A null stack passes, but a present stack must be positive, and the removal bit may
        // appear only alongside it, which matches the eight-field record shape.
        if (preMergeStack is < 1)
        {
            throw new ArgumentException("Pre-merge stack must be at least 1.", nameof(preMergeStack));
        }
        if (preMergeStack is null && destroysSource is not null)
        {
            throw new ArgumentException("A removal bit requires a pre-merge stack.", nameof(destroysSource));
        }

        Nonce = nonce;
        SourceToken = sourceToken;
        Moved = moved;
        WorldTime = worldTime;
        TracksPhase2 = tracksPhase2;
        Phase2Saved = phase2Saved;
        PreMergeStack = preMergeStack;
        DestroysSource = destroysSource;
    }

    public string Nonce { get; }
    public string SourceToken { get; }
    public int Moved { get; }
    public double WorldTime { get; }
    public bool TracksPhase2 { get; }
    public bool Phase2Saved { get; }
    public int? PreMergeStack { get; }
    public bool? DestroysSource { get; }

    public MergeIntent WithPhase2Saved() => new(
        Nonce, SourceToken, Moved, WorldTime, tracksPhase2: true, phase2Saved: true,
        PreMergeStack, DestroysSource);

    public MergeIntent WithBaseline(int preMergeStack, bool destroysSource) => new(
        Nonce, SourceToken, Moved, WorldTime, tracksPhase2: true, Phase2Saved,
        preMergeStack, destroysSource);

    /// <summary>
    /// Example: new MergeIntent("n1", "t1", 5, 12.5).WithBaseline(3, false).Format() gives
    /// "v2;n1;t1;5;12.5;0;3;s"; without the baseline it stops after the flag, as
    /// "v2;n1;t1;5;12.5;0".
    /// </summary>
    public string Format()
    {
        // Invariant culture keeps the decimal separator a period, and the round-trip "R" format
        // lets Parse recover the exact double.
        var text = string.Join(";", new[]
        {
            TracksPhase2 ? VersionWithFlag : Version, Nonce, SourceToken,
            Moved.ToString(CultureInfo.InvariantCulture),
            WorldTime.ToString("R", CultureInfo.InvariantCulture),
        });
        if (!TracksPhase2)
        {
            return text;
        }
        text += ";" + (Phase2Saved ? "1" : "0");
        if (PreMergeStack is null)
        {
            return text;
        }
        return text + ";" + PreMergeStack.Value.ToString(CultureInfo.InvariantCulture)
            + ";" + (DestroysSource == true ? "d" : "s");
    }

    public static MergeIntent? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Fields cannot contain ';', so the split count fixes the layout; a seven-field v2 record,
        // an unknown tag, or a flag other than "0" or "1" falls through to null.
        var parts = text.Split(';');
        if (parts.Length == 5 && parts[0] == Version)
        {
            return From(parts, false, false);
        }
        if (parts.Length >= 6 && parts[0] == VersionWithFlag && Flag(parts[5]))
        {
            if (parts.Length == 6)
            {
                return From(parts, true, parts[5] == "1");
            }
            // NumberStyles.None rejects signs and spaces, so "-3" and " 3" fail TryParse, as do
            // values that overflow int; zero is refused by the check after.
            if (parts.Length == 8 && (parts[7] == "d" || parts[7] == "s")
                && int.TryParse(parts[6], NumberStyles.None, CultureInfo.InvariantCulture, out var stack)
                && stack > 0)
            {
                return From(parts, true, parts[5] == "1", stack, parts[7] == "d");
            }
        }
        return null;
    }

    private static bool Flag(string text) => text == "0" || text == "1";

    // Bounded comma-separated ledger of recent nonces; the oldest are dropped first.
    public static string AppendNonce(string record, string nonce)
    {
        if (!ValidField(nonce) || nonce.IndexOf(',') >= 0)
        {
            throw new ArgumentException("Nonce must be non-empty and contain no ';' or ','.", nameof(nonce));
        }
        // Re-joining drops empty entries, so a record like ",a,,b" comes back as "a,b" even when
        // the nonce is already present.
        var nonces = new List<string>(Split(record));
        if (nonces.Contains(nonce))
        {
            return string.Join(",", nonces);
        }
        // Example: with eight nonces a through h recorded, appending i makes nine, and RemoveRange
        // drops the first, leaving b through i.
        nonces.Add(nonce);
        if (nonces.Count > MaxSourceNonces)
        {
            nonces.RemoveRange(0, nonces.Count - MaxSourceNonces);
        }
        return string.Join(",", nonces);
    }

    /// <summary>
    /// Matches whole entries by ordinal equality, so a nonce that is only a prefix of a recorded
    /// one is not found; a null or empty record holds none.
    /// </summary>
    public static bool HasNonce(string record, string nonce)
        => Array.IndexOf(Split(record), nonce) >= 0;

    private static MergeIntent? From(
        string[] parts,
        bool tracksPhase2,
        bool phase2Saved,
        int? preMergeStack = null,
        bool? destroysSource = null)
    {
        if (!ValidField(parts[1]) || !ValidField(parts[2])
            || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var moved)
            || moved <= 0
            || !double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var worldTime)
            || double.IsNaN(worldTime) || double.IsInfinity(worldTime))
        {
            return null;
        }
        return new MergeIntent(parts[1], parts[2], moved, worldTime, tracksPhase2, phase2Saved,
            preMergeStack, destroysSource);
    }

    private static string[] Split(string record) => string.IsNullOrEmpty(record)
        ? []
        : record.Split([','], StringSplitOptions.RemoveEmptyEntries);

    private static bool ValidField(string? value)
        => !string.IsNullOrEmpty(value) && value.IndexOf(';') < 0;
}

public sealed class MergePlan
{
    private readonly MergeStep[] steps;

    internal MergePlan(GroundItem target, GroundItem source,
        int moved, string nonce, double worldTime)
    {
        Target = target;
        Source = source;
        Moved = moved;
        Nonce = nonce;
        WorldTime = worldTime;
        var built = new List<MergeStep>();
        // EnsureSourceToken is added only when the source has no token; the target write and
        // AwaitBarrier always precede the source change, and ClearIntent comes last.
        if (NeedsSourceToken)
        {
            built.Add(MergeStep.EnsureSourceToken);
        }
        built.Add(MergeStep.WriteTarget);
        built.Add(MergeStep.AwaitBarrier);
        built.Add(DestroysSource
            ? MergeStep.DestroySource
            : MergeStep.DecreaseSource);
        built.Add(MergeStep.ClearIntent);
        steps = [.. built];
    }

    public GroundItem Target { get; }
    public GroundItem Source { get; }
    public int Moved { get; }
    public string Nonce { get; }
    public double WorldTime { get; }

    public int TargetStackAfter => Target.Stack + Moved;
    public int SourceStackAfter => Source.Stack - Moved;
    /// <summary>
    /// Example: target 10, source 3, moved 3 gives 13 and 0, so the plan uses DestroySource; moving
    /// 2 leaves 1 and uses DecreaseSource.
    /// </summary>
    public bool DestroysSource => SourceStackAfter == 0;

    public double TargetSpawnTimeAfter => Math.Max(Target.SpawnTime, Source.SpawnTime);

    public bool NeedsSourceToken => string.IsNullOrEmpty(Source.Token);

    public IReadOnlyList<MergeStep> Steps => steps;

    /// <summary>
    /// The baseline is the target's stack before the move, which must be at least 1 or the
    /// MergeIntent constructor throws; sourceToken must be non-empty and contain no ';'.
    /// </summary>
    public MergeIntent Intent(string sourceToken) => new MergeIntent(
        Nonce, sourceToken, Moved, WorldTime)
        .WithBaseline(Target.Stack, DestroysSource);
}
