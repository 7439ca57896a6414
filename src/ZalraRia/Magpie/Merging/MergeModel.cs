/*
 * Supplies the plain inputs for merging: a position type with squared distance, an immutable
 * per-pass snapshot of a drop, and a gate on whether the current role may merge at all. MayMerge
 * is true exactly when Decide returns Pass, and any role not listed maps to Unavailable.
 */
namespace ZalraRia.Magpie.Merging;

// World position as plain numbers.
public readonly struct Point3(float x, float y, float z)
{
    public float X { get; } = x;
    public float Y { get; } = y;
    public float Z { get; } = z;

    /// <summary>
    /// The square root is skipped, so compare the result against a squared radius; e.g. points 3
    /// and 4 apart on two axes give 25, not 5.
    /// </summary>
    public float DistanceSquared(Point3 other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        var dz = Z - other.Z;
        return dx * dx + dy * dy + dz * dz;
    }
}

// One pass's reading of a drop.
public sealed class GroundItem(
    long id,
    ZalraRia.Magpie.Items.ItemIdentity identity,
    int stack,
    int maxStack,
    Point3 position,
    long created,
    double spawnTime,
    bool ownedLocally,
    bool valid,
    bool moving,
    double ageSeconds,
    bool pulled,
    bool pendingIntent,
    string token)
{
    public long Id { get; } = id;

    public ZalraRia.Magpie.Items.ItemIdentity Identity { get; } = identity;

    public int Stack { get; } = stack;

    public int MaxStack { get; } = maxStack;

    public Point3 Position { get; } = position;

    public long Created { get; } = created;

    public double SpawnTime { get; } = spawnTime;

    public bool OwnedLocally { get; } = ownedLocally;

    public bool Valid { get; } = valid;

    public bool Moving { get; } = moving;

    public double AgeSeconds { get; } = ageSeconds;

    public bool Pulled { get; } = pulled;

    public bool PendingIntent { get; } = pendingIntent;

    public string Token { get; } = token;
}

// Merging passes only in single player or on the server.
public static class MergeBarrier
{
    public static BarrierState Decide(MergeRole role) => role switch
    {
        MergeRole.SoloWorld or MergeRole.ServerPeer => BarrierState.Pass,
        _ => BarrierState.Unavailable,
    };

    public static bool MayMerge(MergeRole role) => Decide(role) == BarrierState.Pass;
}
