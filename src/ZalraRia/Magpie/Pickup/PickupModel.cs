namespace ZalraRia.Magpie.Pickup;

// Verdict for one listed item.
public enum PickupAction
{
    Skip,
    RequestOwnership,
    Hold,
    Pull,
}

// Snapshot of an item for one pickup pass. Facts only; no Valheim type.
public readonly struct PickupFacts(
    bool autoPickup,
    bool isPiece,
    bool valid,
    bool haveUnique,
    bool ignored,
    bool owned,
    bool inTar,
    bool fits)
{
    public bool AutoPickup { get; } = autoPickup;
    public bool IsPiece { get; } = isPiece;
    public bool Valid { get; } = valid;
    public bool HaveUnique { get; } = haveUnique;
    public bool Ignored { get; } = ignored;
    public bool Owned { get; } = owned;
    public bool InTar { get; } = inTar;
    public bool Fits { get; } = fits;
}

public static class PickupRules
{
    public static PickupAction Decide(PickupFacts item)
    {
        if (!item.AutoPickup || item.IsPiece || !item.Valid
            || item.HaveUnique || item.Ignored)
        {
            return PickupAction.Skip;
        }
        if (!item.Owned)
        {
            return PickupAction.RequestOwnership;
        }
        return item.InTar || !item.Fits ? PickupAction.Hold : PickupAction.Pull;
    }

    public static bool CanTakeNow(bool valid, bool owned) => valid && owned;
}

// Repeated finds under one key are summed while their line is open for one
// window; ungrouped lines are released on the next flush, in sequence order.
public sealed class PickupMessageGroup<T>
{
    public const double Window = 1.0;

    private readonly List<PickupLine<T>> open = [];
    private readonly List<bool> immediate = [];

    public int Pending => open.Count;

    public void Add(string key, int amount, double now, T payload, bool grouping)
    {
        if (amount <= 0)
        {
            return;
        }
        if (grouping)
        {
            for (var i = 0; i < open.Count; i++)
            {
                if (!immediate[i] && open[i].Key == key)
                {
                    open[i].Amount += amount;
                    return;
                }
            }
        }
        open.Add(new PickupLine<T>(key, amount, payload, now));
        immediate.Add(!grouping);
    }

    public IReadOnlyList<PickupLine<T>> Flush(double now)
    {
        var ready = new List<PickupLine<T>>();
        var index = 0;
        while (index < open.Count)
        {
            if (immediate[index] || now - open[index].Opened >= Window)
            {
                ready.Add(open[index]);
                open.RemoveAt(index);
                immediate.RemoveAt(index);
                continue;
            }
            index++;
        }
        return ready;
    }

    public void Clear()
    {
        open.Clear();
        immediate.Clear();
    }
}

public sealed class PickupLine<T>(string key, int amount, T payload, double opened)
{
    public string Key { get; } = key;

    public int Amount { get; internal set; } = amount;

    public T Payload { get; } = payload;

    public double Opened { get; } = opened;
}

// Clock gate and per-pass budget. Time is passed in.
public sealed class PickupScheduler
{
    private double nextScan = double.NegativeInfinity;
    private int remaining;
    private bool unlimited;

    // Also clears the frame guard.
    public void Reset()
    {
        nextScan = double.NegativeInfinity;
        remaining = 0;
        unlimited = false;
        lastTakeFrame = int.MinValue;
    }

    public bool ScanDue(double now, float interval)
    {
        if (now + 1e-6 < nextScan)
        {
            return false;
        }
        nextScan = now + Math.Max(0d, interval);
        return true;
    }

    public void BeginScan(int budget)
    {
        // A budget of zero or less means unlimited.
        unlimited = budget <= 0;
        remaining = Math.Max(0, budget);
    }

    // Returns false once the budget is spent, leaving the rest for next pass.
    // At most one take per frame.
    public bool TryTake(int frame)
    {
        if (frame == lastTakeFrame || (!unlimited && remaining <= 0))
        {
            return false;
        }
        lastTakeFrame = frame;
        if (!unlimited)
        {
            remaining--;
        }
        return true;
    }

    private int lastTakeFrame = int.MinValue;
}
