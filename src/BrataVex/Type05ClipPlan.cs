using System;

namespace BrataVex
{
    /// <summary>
    /// Builds each next Type05State from the current one, and reads the pose a state shows.
    /// The Begin* plans take the clip shown now (fromClip at fromTime) so the new clip starts
    /// from where the body already is.
    /// </summary>
    internal static class Type05ClipPlan
    {
        public static Type05State Dormant(Type05State state, double start, int body)
        {
            throw new NotImplementedException();
        }

        /// <summary>Body -1 wakes in place.</summary>
        public static Type05State BeginWaking(Type05State state, double start, int body)
        {
            throw new NotImplementedException();
        }

        public static bool WakeDone(in Type05State state, double now, float wakeLength)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginIdle(Type05State state, double start, Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginWalking(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime, float phase, float rate)
        {
            throw new NotImplementedException();
        }

        /// <summary>Moves the walk anchor to phase at time, going on at rate strides per second.</summary>
        public static Type05State Reanchor(Type05State state, double time, float phase, float rate)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginTurning(Type05State state, double start, Type05Clip clip, float yaw,
            float step, Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginWorking(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginInspecting(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginAttacking(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginWelding(Type05State state, double start, Type05DoorMode mode, ulong door,
            int epoch, float duration, Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginHurt(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginShutdown(Type05State state, double start, Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State BeginRebooting(Type05State state, double start, Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        /// <summary>A fromClip of (Type05Clip)(-1) starts the clip with no blend.</summary>
        public static Type05State BeginDying(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            throw new NotImplementedException();
        }

        public static Type05State Dead(Type05State state)
        {
            throw new NotImplementedException();
        }

        public static Type05State WithLook(Type05State state, bool hasTarget, float x, float y, float z)
        {
            throw new NotImplementedException();
        }

        /// <summary>Slot -1 names no target.</summary>
        public static Type05State WithSense(Type05State state, Type05SensePhase phase, int slot, double verifyStart)
        {
            throw new NotImplementedException();
        }

        public static Type05State EndSense(Type05State state)
        {
            throw new NotImplementedException();
        }

        public static Type05State WithScan(Type05State state, byte movie, float brightness)
        {
            throw new NotImplementedException();
        }

        /// <summary>Movie 0 clears the search scan.</summary>
        public static Type05State WithSearchScan(Type05State state, byte movie, float brightness, double start)
        {
            throw new NotImplementedException();
        }

        public static Type05State WithLamp(Type05State state, bool on, float range, float beamWidth)
        {
            throw new NotImplementedException();
        }

        public static Type05State WithCatch(Type05State state, int serial, int slot, ulong clientId,
            Type05CatchStage stage)
        {
            throw new NotImplementedException();
        }

        public static Type05State EndCatch(Type05State state)
        {
            throw new NotImplementedException();
        }

        public static Type05State WithDoorOp(Type05State state, Type05DoorMode mode, ulong door, int epoch,
            double start, float duration)
        {
            throw new NotImplementedException();
        }

        public static Type05State EndDoorOp(Type05State state)
        {
            throw new NotImplementedException();
        }

        public static Type05State WithPools(Type05State state, float plate, float reactor)
        {
            throw new NotImplementedException();
        }

        public static Type05State WithDamagePolicy(Type05State state, bool electricalFault, bool plateDebris)
        {
            throw new NotImplementedException();
        }

        /// <summary>The clip and clip time a state shows at now.</summary>
        public static void Pose(in Type05State state, double now, float walkPhase, float[] clipLengths,
            out Type05Clip clip, out float time)
        {
            throw new NotImplementedException();
        }

        public static Type05ClipSample Sample(in Type05State state, double now, float walkPhase, float[] clipLengths,
            in Type05WalkExit walkExit)
        {
            throw new NotImplementedException();
        }

        public static Type05Clip PickWork(Random random)
        {
            throw new NotImplementedException();
        }

        public static Type05Clip PickInspect(Random random)
        {
            throw new NotImplementedException();
        }

        /// <summary>Clips shown in the walking phase, their phase moved by distance: the gaits and the chase starts.</summary>
        public static bool IsWalk(Type05Clip clip)
        {
            return clip >= Type05Clip.Walk && clip <= Type05Clip.WalkRight
                || clip == Type05Clip.ChaseStart1 || clip == Type05Clip.ChaseStart2;
        }

        public static bool IsChaseStart(Type05Clip clip)
        {
            throw new NotImplementedException();
        }

        /// <summary>The animator state name of a clip.</summary>
        public static string StateName(Type05Clip clip)
        {
            // The controller's states and clips carry the enum's names.
            return clip.ToString();
        }
    }
}
