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
        /// <summary>Seconds a new clip takes to fade in over the one shown before it.</summary>
        public const float BlendSeconds = 0.25f;
        /// <summary>A hit reaction cuts in faster.</summary>
        public const float HurtBlendSeconds = 0.1f;

        public static Type05State Dormant(Type05State state, double start, int body)
        {
            state = Begin(state, Type05Phase.Dormant, Type05Clip.Sleep, start, (Type05Clip)(-1), 0f, 0f);
            state.BodyIndex = body;
            return state;
        }

        /// <summary>Body -1 wakes in place.</summary>
        public static Type05State BeginWaking(Type05State state, double start, int body)
        {
            state = Begin(state, Type05Phase.Waking, Type05Clip.Wake, start, (Type05Clip)(-1), 0f, 0f);
            state.BodyIndex = body;
            return state;
        }

        public static bool WakeDone(in Type05State state, double now, float wakeLength)
        {
            return state.Phase == Type05Phase.Waking && now >= state.ClipStartTime + wakeLength;
        }

        public static Type05State BeginIdle(Type05State state, double start, Type05Clip fromClip, float fromTime)
        {
            return Begin(state, Type05Phase.Idle, Type05Clip.Idle, start, fromClip, fromTime, BlendSeconds);
        }

        public static Type05State BeginWalking(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime, float phase, float rate)
        {
            return Reanchor(Begin(state, Type05Phase.Walking, clip, start, fromClip, fromTime, BlendSeconds),
                start, phase, rate);
        }

        /// <summary>Moves the walk anchor to phase at time, going on at rate strides per second.</summary>
        public static Type05State Reanchor(Type05State state, double time, float phase, float rate)
        {
            state.WalkPhase = phase;
            state.WalkAnchorTime = time;
            state.WalkRate = rate;
            return state;
        }

        public static Type05State BeginTurning(Type05State state, double start, Type05Clip clip, float yaw,
            float step, Type05Clip fromClip, float fromTime)
        {
            state = Begin(state, Type05Phase.Turning, clip, start, fromClip, fromTime, BlendSeconds);
            state.TurnYaw = yaw;
            state.TurnStep = step;
            return state;
        }

        public static Type05State BeginWorking(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            return Begin(state, Type05Phase.Working, clip, start, fromClip, fromTime, BlendSeconds);
        }

        public static Type05State BeginInspecting(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            return Begin(state, Type05Phase.Inspecting, clip, start, fromClip, fromTime, BlendSeconds);
        }

        public static Type05State BeginAttacking(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            return Begin(state, Type05Phase.Attacking, clip, start, fromClip, fromTime, BlendSeconds);
        }

        public static Type05State BeginWelding(Type05State state, double start, Type05DoorMode mode, ulong door,
            int epoch, float duration, Type05Clip fromClip, float fromTime)
        {
            return WithDoorOp(Begin(state, Type05Phase.Welding, Type05Clip.Unweld, start, fromClip, fromTime, BlendSeconds),
                mode, door, epoch, start, duration);
        }

        public static Type05State BeginHurt(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            return Begin(EndVerify(state), Type05Phase.Hurt, clip, start, fromClip, fromTime, HurtBlendSeconds);
        }

        public static Type05State BeginShutdown(Type05State state, double start, Type05Clip fromClip, float fromTime)
        {
            return Begin(EndVerify(state), Type05Phase.Shutdown, Type05Clip.Shutdown, start, fromClip, fromTime, BlendSeconds);
        }

        public static Type05State BeginRebooting(Type05State state, double start, Type05Clip fromClip, float fromTime)
        {
            return Begin(state, Type05Phase.Waking, Type05Clip.Wake, start, fromClip, fromTime, BlendSeconds);
        }

        /// <summary>A fromClip of (Type05Clip)(-1) starts the clip with no blend.</summary>
        public static Type05State BeginDying(Type05State state, double start, Type05Clip clip,
            Type05Clip fromClip, float fromTime)
        {
            return Begin(EndVerify(state), Type05Phase.Dying, clip, start, fromClip, fromTime, BlendSeconds);
        }

        /// <summary>The clip and its start are kept, so the corpse holds the fall's last frame.</summary>
        public static Type05State Dead(Type05State state)
        {
            state.Phase = Type05Phase.Dead;
            return state;
        }

        public static Type05State WithLook(Type05State state, bool hasTarget, float x, float y, float z)
        {
            state.HasLookTarget = hasTarget;
            state.LookX = x;
            state.LookY = y;
            state.LookZ = z;
            return state;
        }

        /// <summary>Slot -1 names no target.</summary>
        public static Type05State WithSense(Type05State state, Type05SensePhase phase, int slot, double verifyStart)
        {
            state.SensePhase = phase;
            state.TargetSlot = slot;
            state.VerifyStartTime = verifyStart;
            return state;
        }

        /// <summary>A hit, shutdown or death cuts a running verify scan short on every peer.</summary>
        private static Type05State EndVerify(Type05State state)
        {
            return state.SensePhase == Type05SensePhase.Verifying ? EndSense(state) : state;
        }

        /// <summary>The look and scans belonged to the sense and end with it.</summary>
        public static Type05State EndSense(Type05State state)
        {
            return WithLook(WithSearchScan(WithSense(state, Type05SensePhase.None, -1, 0d), 0, 0f, 0d), false, 0f, 0f, 0f);
        }

        public static Type05State WithScan(Type05State state, byte movie, float brightness)
        {
            state.ScanMovie = movie;
            state.ScanBrightness = brightness;
            return state;
        }

        /// <summary>Movie 0 clears the search scan.</summary>
        public static Type05State WithSearchScan(Type05State state, byte movie, float brightness, double start)
        {
            state = WithScan(state, movie, brightness);
            state.SearchScanStartTime = start;
            return state;
        }

        public static Type05State WithLamp(Type05State state, bool on, float range, float beamWidth)
        {
            state.HeadLampOn = on;
            state.HeadLampRange = range;
            state.HeadLampBeamWidth = beamWidth;
            return state;
        }

        public static Type05State WithCatch(Type05State state, int serial, int slot, ulong clientId,
            Type05CatchStage stage)
        {
            state.CatchSerial = serial;
            state.CatchSlot = slot;
            state.CatchClientId = clientId;
            state.CatchStage = stage;
            return state;
        }

        /// <summary>The serial stays, so the next catch is still told apart from the last.</summary>
        public static Type05State EndCatch(Type05State state)
        {
            return WithCatch(state, state.CatchSerial, -1, 0ul, Type05CatchStage.None);
        }

        public static Type05State WithDoorOp(Type05State state, Type05DoorMode mode, ulong door, int epoch,
            double start, float duration)
        {
            state.DoorOpMode = mode;
            state.DoorOpDoor = door;
            state.DoorOpEpoch = epoch;
            state.DoorOpStartTime = start;
            state.DoorOpDuration = duration;
            return state;
        }

        public static Type05State EndDoorOp(Type05State state)
        {
            return WithDoorOp(state, Type05DoorMode.None, 0ul, 0, 0d, 0f);
        }

        public static Type05State WithPools(Type05State state, float plate, float reactor)
        {
            state.PlateHealth = plate;
            state.ReactorHealth = reactor;
            return state;
        }

        public static Type05State WithDamagePolicy(Type05State state, bool electricalFault, bool plateDebris)
        {
            state.ElectricalFault = electricalFault;
            state.PlateDebris = plateDebris;
            return state;
        }

        /// <summary>
        /// The clip and clip time a state shows at now. A walk shows walkPhase of its cycle; other
        /// clips run on the clock from their start, Sleep, Idle and Unweld looping and the rest
        /// holding their last frame.
        /// </summary>
        public static void Pose(in Type05State state, double now, float walkPhase, float[] clipLengths,
            out Type05Clip clip, out float time)
        {
            clip = (Type05Clip)state.Clip;
            float length = clipLengths[state.Clip];
            time = state.Phase == Type05Phase.Walking
                ? walkPhase * length
                : ClipTime(clip, (float)Math.Max(0d, now - state.ClipStartTime), length);
        }

        /// <summary>
        /// While the blend lasts, the clip left runs on from BlendTime; a walk this peer left is
        /// held at the phase it showed then, since only walking moves it.
        /// </summary>
        public static Type05ClipSample Sample(in Type05State state, double now, float walkPhase, float[] clipLengths,
            in Type05WalkExit walkExit)
        {
            Pose(in state, now, walkPhase, clipLengths, out Type05Clip to, out float toTime);
            Type05ClipSample sample = new Type05ClipSample { To = to, ToTime = toTime };
            float elapsed = (float)Math.Max(0d, now - state.ClipStartTime);
            if (state.BlendClip < 0 || elapsed >= state.BlendSeconds)
            {
                return sample;
            }
            Type05Clip from = (Type05Clip)state.BlendClip;
            float length = clipLengths[state.BlendClip];
            sample.Blending = true;
            sample.From = from;
            sample.FromTime = walkExit.Clip == state.BlendClip && walkExit.At == state.ClipStartTime
                ? walkExit.Phase * length
                : ClipTime(from, state.BlendTime + elapsed, length);
            sample.BlendSeconds = state.BlendSeconds;
            sample.BlendProgress = elapsed / state.BlendSeconds;
            return sample;
        }

        private static Type05State Begin(Type05State state, Type05Phase phase, Type05Clip clip, double start,
            Type05Clip fromClip, float fromTime, float blendSeconds)
        {
            state.Phase = phase;
            state.Clip = (int)clip;
            state.ClipStartTime = start;
            state.BlendClip = fromClip < 0 ? -1 : (int)fromClip;
            state.BlendTime = fromTime;
            state.BlendSeconds = fromClip < 0 ? 0f : blendSeconds;
            return state;
        }

        private static float ClipTime(Type05Clip clip, float elapsed, float length)
        {
            if (length <= 0f)
            {
                return 0f;
            }
            bool loops = clip == Type05Clip.Sleep || clip == Type05Clip.Idle || clip == Type05Clip.Unweld;
            return loops ? elapsed % length : Math.Min(elapsed, length);
        }

        public static Type05Clip PickWork(Random random)
        {
            return Type05Clip.Work1 + random.Next(3);
        }

        public static Type05Clip PickInspect(Random random)
        {
            return Type05Clip.Inspect1 + random.Next(3);
        }

        /// <summary>Clips shown in the walking phase, their phase moved by distance: the gaits and the chase starts.</summary>
        public static bool IsWalk(Type05Clip clip)
        {
            return clip >= Type05Clip.Walk && clip <= Type05Clip.WalkRight
                || clip == Type05Clip.ChaseStart1 || clip == Type05Clip.ChaseStart2;
        }

        public static bool IsChaseStart(Type05Clip clip)
        {
            return clip == Type05Clip.ChaseStart1 || clip == Type05Clip.ChaseStart2;
        }

        /// <summary>The animator state name of a clip.</summary>
        public static string StateName(Type05Clip clip)
        {
            // The controller's states and clips carry the enum's names.
            return clip.ToString();
        }
    }
}
