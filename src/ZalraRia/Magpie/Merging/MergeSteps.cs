/*
 * Enumerations naming the merge steps, barrier states, peer roles, reconcile actions and source
 * observations that the merge code uses.
 */
namespace ZalraRia.Magpie.Merging;

public enum MergeStep
{
    EnsureSourceToken,
    WriteTarget,
    AwaitBarrier,
    DestroySource,
    DecreaseSource,
    ClearIntent,
}

public enum BarrierState
{
    Unavailable,
    Pass,
}

public enum MergeRole
{
    None,
    Client,
    ServerPeer,
    SoloWorld,
}

public enum ReconcileAction
{
    Wait,
    Clear,
    RollBackTarget,
    FinishDestroy,
}

public enum SourceObservation
{
    Absent,
    FoundWithNonce,
    FoundWithoutNonce,
}
