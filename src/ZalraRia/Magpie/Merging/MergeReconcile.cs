/*
 * Decides what to do with a recorded merge intent and computes the stack to restore when its
 * target is rolled back.
 */
using System;

namespace ZalraRia.Magpie.Merging
{
    public static class MergeReconcile
    {
        public const double ReconcileAfterSeconds = 10;
        public const double BarrierTimeoutSeconds = 10;
        public const double ClearAfterSeconds = 60;
        public const float SearchMargin = 2;

        public static ReconcileAction Decide(
            MergeIntent intent,
            double now,
            bool areaReady,
            SourceObservation source)
        {
            // Checked before waiting: a saved phase 2 that destroys the source, while the source
            // is still present without its nonce, is finished at once.
            if (intent.Phase2Saved && intent.DestroysSource == true &&
                source == SourceObservation.FoundWithoutNonce)
            {
                return ReconcileAction.FinishDestroy;
            }

            if (!areaReady || now - intent.WorldTime < ReconcileAfterSeconds)
            {
                return ReconcileAction.Wait;
            }

            // Clears when the source carries the nonce or phase 2 was saved; otherwise rolls back
            // if phase 2 is tracked or the source survives without its nonce.
            if (source == SourceObservation.FoundWithNonce || intent.Phase2Saved) return ReconcileAction.Clear;
            return intent.TracksPhase2 || source == SourceObservation.FoundWithoutNonce
                ? ReconcileAction.RollBackTarget
                : ReconcileAction.Clear;
        }

        /// <summary>
        /// With 5 before and 3 moved, a saved 8 gives 5, 10 gives 7 and 6 gives 5; the result is
        /// never below 1.
        /// </summary>
        public static int StackAfterRollback(int savedStack, int moved, int? preMergeStack)
        {
            if (savedStack < 1) savedStack = 1;
            if (moved < 1) return savedStack;
            if (!preMergeStack.HasValue) return Math.Max(1, savedStack - moved);

            var before = preMergeStack.Value;
            var after = before + moved;
            if (savedStack == after)
                return Math.Max(1, savedStack - moved);

            var removableMoved = savedStack - moved;
            return removableMoved >= before
                ? removableMoved
                : Math.Max(1, Math.Min(savedStack, before));
        }

        public static float SearchRadius(MergeSettings settings)
        {
            return settings.Radius + SearchMargin;
        }
    }
}
