namespace ZalraRia.Magpie.Config;

// Comma-separated prefab names; blanks ignored, matched without regard to case.
public sealed class NameList
{
    private readonly HashSet<string> names;

    private NameList(IEnumerable<string> names) => this.names = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Names => names;

    public static NameList Parse(string text)
        => new((text ?? "").Split(',').Select(name => name.Trim()).Where(name => name.Length > 0));

    public bool Contains(string name) => names.Contains(name);
}

// The admin's list of player settings the server locks; names that are no setting or no lockable one are set apart.
public sealed class LockList
{
    private readonly List<string> ids = [], unknown = [], notLockable = [];

    public static LockList Empty { get; } = new();

    public IReadOnlyList<string> Ids => ids;
    public IReadOnlyList<string> Unknown => unknown;
    public IReadOnlyList<string> NotLockable => notLockable;

    public static LockList Parse(string text)
    {
        var list = new LockList();
        foreach (var name in NameList.Parse(text).Names)
        {
            var spec = MagpieSettings.Find(name);
            (spec == null ? list.unknown : spec.Lockable ? list.ids : list.notLockable).Add(spec?.Id ?? name);
        }
        return list;
    }

    public bool Contains(string id) => ids.Contains(id);

    public string Describe() => string.Join("; ", new[]
    {
        unknown.Count == 0 ? null : "unknown: " + string.Join(", ", unknown),
        notLockable.Count == 0 ? null : "not lockable: " + string.Join(", ", notLockable),
    }.Where(part => part != null)) + ".";
}

// The server's serialized values of its locked settings as one line: id=value pairs, values percent-escaped.
public static class LockedValues
{
    public static string Compose(LockList locks, Func<string, string> valueOf) => string.Join(";",
        locks.Ids.Select(id => (Id: id, Value: valueOf(id))).Where(pair => pair.Value != null)
            .Select(pair => pair.Id + "=" + Uri.EscapeDataString(pair.Value)));

    public static IReadOnlyDictionary<string, string> Decode(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in string.IsNullOrEmpty(text) ? [] : text.Split(';'))
        {
            var equals = part.IndexOf('=');
            if (equals <= 0)
            {
                return new Dictionary<string, string>();
            }
            values[part[..equals]] = Uri.UnescapeDataString(part[(equals + 1)..]);
        }
        return values;
    }
}

public readonly struct PlayerLock(bool locked, string serverText)
{
    public bool Locked { get; } = locked;
    public string ServerText { get; } = serverText;
}

public static class PlayerLocks
{
    // Locked only while the server's values bind this peer, the id is listed and its value was received.
    public static PlayerLock Evaluate(string id, bool serverBinds, LockList locks, IReadOnlyDictionary<string, string> values)
        => serverBinds && locks.Contains(id) && values.TryGetValue(id, out var text) ? new PlayerLock(true, text) : default;
}

public static class PickupRadius
{
    // The configured range plus the live player's bonus over the prefab's base range, capped.
    public static float Effective(float pickupRange, float maxPickupRange, float playerAutoPickupRange, float baseRange)
        => Math.Min(maxPickupRange, pickupRange + Math.Max(0f, playerAutoPickupRange - baseRange));
}
