/*
 * Decides each frame whether a drop is left alone, taken, or pulled closer, and by how far.
 */
namespace ZalraRia.Magpie.Pickup;

public enum MagnetAction
{
    Outside,
    Pull,
    Take,
}

public readonly struct MagnetStep(MagnetAction action, float move)
{
    public MagnetAction Action { get; } = action;
    public float Move { get; } = move;
}

public static class Magnet
{
    public const float TakeDistance = 0.3f;

    /// <summary>
    /// A distance equal to radius still counts as inside; e.g. speed 10 and deltaTime 0.02 give a
    /// 0.2 step, capped at the remaining distance.
    /// </summary>
    public static MagnetStep Step(float distance, float radius, float speed, float deltaTime)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance > radius)
        {
            return new MagnetStep(MagnetAction.Outside, 0f);
        }
        if (distance < TakeDistance)
        {
            return new MagnetStep(MagnetAction.Take, 0f);
        }
        var limit = Math.Max(0f, speed) * Math.Max(0f, deltaTime);
        return new MagnetStep(MagnetAction.Pull, Math.Min(limit, distance));
    }
}
