using System;
using System.Collections.Generic;
using static BrataVex.Type05HuntTuning;

namespace BrataVex;

/// <summary>
/// The hunt and the search after it, free of Unity types: the hunted target and its trail, the
/// push past the end of the trail, the flight heading, speed bursts, and the search stages with
/// their point, clues and deadline. Times are on the rule clock; distances in metres unless a
/// name says units (see <see cref="Type05HuntTuning"/>).
/// </summary>
internal sealed class Type05HuntMind
{
    /// <summary>Pushes allowed after each loss of sight before the trail counts as ended.</summary>
    private const int MaxPushes = 2;

    private const int FlightSamples = 16;

    private readonly List<Type05Point> _trail = new List<Type05Point>(TrailPoints);
    private readonly Type05Point[] _flight = new Type05Point[FlightSamples];
    private readonly double[] _flightAt = new double[FlightSamples];
    private int _flightCount;
    private int _flightNext;
    private Type05Point _pathGoal;
    private Type05Point _failGoal;
    private bool _routeFailing;
    private double _burstUntil = double.NegativeInfinity;
    private float _burstFactor = 1f;
    private double _spotReadyAt = double.NegativeInfinity;
    private double _chaseStartAt = double.NegativeInfinity;
    private int _variant;
    private double _engagedAt = double.NegativeInfinity;
    private int _action;
    private bool _hasKept;
    private Type05Point _kept;

    internal bool Active { get; private set; }

    internal int Slot { get; private set; } = -1;

    internal ulong ClientId { get; private set; }

    /// <summary>Whether the target was seen on the last step.</summary>
    internal bool Visible { get; private set; }

    internal Type05Point LastKnown { get; private set; }

    internal double SeenAt { get; private set; } = double.NegativeInfinity;

    /// <summary>When the last trail point was recorded.</summary>
    internal double FreshAt { get; private set; } = double.NegativeInfinity;

    internal int TrailCount => _trail.Count;

    internal int Pushes { get; private set; }

    internal int Sounds { get; private set; }

    internal int Tracked { get; private set; }

    /// <summary>How far the target's aim points at the robot, as a dot product.</summary>
    internal float AimDot { get; private set; }

    internal bool AimsAway { get; private set; }

    internal Type05Clip GaitClip { get; private set; } = Type05Clip.WalkChase1;

    internal Type05HuntEnd EndReason { get; private set; }

    internal double NextPathAt { get; private set; }

    internal Type05SearchStage Stage { get; private set; }

    internal Type05Point SearchPoint { get; private set; }

    /// <summary>The search deadline.</summary>
    internal double Until { get; private set; }

    internal double ListenUntil { get; private set; }

    internal double ClearAt { get; private set; }

    /// <summary>Whether the travel walk reached the search point.</summary>
    internal bool Arrived { get; private set; }

    internal bool Tactics { get; private set; }

    /// <summary>A target aiming away is pursued faster than one facing the robot.</summary>
    internal static float ChaseSpeed(float huntSpeed, bool aimsAway, float factor, float burst)
    {
        return huntSpeed * (aimsAway ? PursuitFactor : ChaseFactor) * factor * burst;
    }

    internal static bool InReach(bool visible, float distance)
    {
        return visible && distance <= Type05BodyTuning.Metres(ReadyReachUnits);
    }

    /// <summary>Whether a NavMesh point found for a raw point lies near enough to it.</summary>
    internal static bool SnapAccepted(Type05Point raw, Type05Point snapped)
    {
        return Type05Point.PlanarDistance(raw, snapped) <= Type05BodyTuning.Metres(SnapShiftUnits)
            && Math.Abs(snapped.Y - raw.Y) <= Type05BodyTuning.Metres(SnapRiseUnits);
    }

    /// <summary>The chase-start clip is skipped for a target already close.</summary>
    internal static bool ChaseStartAllowed(bool targetRead, float distance)
    {
        return targetRead && distance > Type05BodyTuning.Metres(ChaseStartSkipUnits);
    }

    /// <summary>The chase-start clip ends once played through, after its longest time, or on reaching the target.</summary>
    internal static bool ChaseStartEnds(float walkPhase, double elapsed, bool targetRead, float distance)
    {
        return walkPhase >= 1f || elapsed >= ChaseStartMaxSeconds || targetRead && distance <= Type05BodyTuning.Metres(ChaseStartSkipUnits);
    }

    /// <summary>Holds at the stop distance and lets go only past the resume distance.</summary>
    internal static bool HoldsAtTolerance(bool visible, float distance, bool held)
    {
        return visible && distance <= (held ? CatchResumeMetres : CatchStopMetres);
    }

    internal static bool ListenAllowed(bool personality, bool listening)
    {
        return personality && listening;
    }

    internal void Begin(int slot, ulong clientId, Type05Point feet, double now)
    {
        Active = true;
        Slot = slot;
        ClientId = clientId;
        FreshAt = double.NegativeInfinity;
        Sounds = 0;
        Tracked = 0;
        _routeFailing = false;
        _flightCount = 0;
        Sighted(feet, now);
    }

    /// <summary>A first-spot burst, refused while the cooldown since the last one runs.</summary>
    internal bool TryTriggerSpotBurst(double now, float seconds, float factor, float cooldown)
    {
        if (seconds <= 0f || now < _spotReadyAt)
        {
            return false;
        }
        _spotReadyAt = now + cooldown;
        TriggerCatchBurst(now, seconds, factor);
        return true;
    }

    internal void TriggerCatchBurst(double now, float seconds, float factor)
    {
        _burstUntil = now + seconds;
        _burstFactor = factor;
    }

    /// <summary>The live burst's speed factor at <paramref name="now"/>.</summary>
    internal float ActiveBurstFactor(double now)
    {
        return now < _burstUntil ? _burstFactor : 1f;
    }

    /// <summary>
    /// Picks the hunt gait, alternating the two variants from hunt to hunt when they are on, and
    /// queues the matching chase-start clip for a robot that stands and has not started a chase
    /// within the cooldown.
    /// </summary>
    internal bool QueueChaseStart(bool variants, float speed, double now, out Type05Clip clip)
    {
        bool second = variants && (_variant++ & 1) == 1;
        GaitClip = second ? Type05Clip.WalkChase2 : Type05Clip.WalkChase1;
        clip = second ? Type05Clip.ChaseStart2 : Type05Clip.ChaseStart1;
        if (speed > Type05BodyTuning.Metres(ChaseStartMaxSpeedUnits) || now < _chaseStartAt + ChaseStartCooldownSeconds)
        {
            return false;
        }
        _chaseStartAt = now;
        return true;
    }

    /// <summary>A sighting clears the trail, takes the feet as last known and voids any pending end.</summary>
    internal void Sighted(Type05Point feet, double now)
    {
        Visible = true;
        SeenAt = now;
        LastKnown = feet;
        EndReason = Type05HuntEnd.None;
        Pushes = 0;
        _trail.Clear();
        AddFlight(feet, now);
    }

    /// <summary>
    /// One step with the target unseen: momentum while it is still read, a guard just after the
    /// loss, then the trail is followed to its end and pushed past it until it ends.
    /// </summary>
    internal Type05HuntStep Unseen(double now, float momentum, bool targetable, Type05Point robot)
    {
        Visible = false;
        double since = now - SeenAt;
        if (EndReason != Type05HuntEnd.None)
        {
            return Type05HuntStep.Ended;
        }
        if (targetable && since <= momentum)
        {
            return Type05HuntStep.Momentum;
        }
        if (since < LossGuardSeconds)
        {
            return Type05HuntStep.Guard;
        }
        if (since > LongestSeconds)
        {
            return End(Type05HuntEnd.TrailTooLong);
        }
        if (now - Math.Max(SeenAt, FreshAt) > FreshSeconds)
        {
            return End(Type05HuntEnd.ColdTrail);
        }
        if (Type05Point.PlanarDistance(robot, LastKnown) > Type05BodyTuning.Metres(TrailReachUnits)
            || Math.Abs(robot.Y - LastKnown.Y) > Type05BodyTuning.Metres(TrailReachHeightUnits))
        {
            return Type05HuntStep.Follow;
        }
        if (!targetable)
        {
            return End(Type05HuntEnd.TargetInvalid);
        }
        return Pushes < MaxPushes && TryFlight(out _, out _) ? Type05HuntStep.Push : End(Type05HuntEnd.EndOfTrail);
    }

    /// <summary>The body followed by momentum: its feet become the newest trail point.</summary>
    internal void Track(Type05Point point, double now)
    {
        Tracked++;
        AddTrail(point, now);
        AddFlight(point, now);
    }

    /// <summary>Adds a heard trail point; false when it is refused.</summary>
    internal bool Heard(Type05Point point, double now)
    {
        if (!Active || now - SeenAt < SoundAfterSightSeconds)
        {
            return false;
        }
        Sounds++;
        AddTrail(point, now);
        return true;
    }

    /// <summary>Takes the push past the end of the trail; false when the hunt ends instead.</summary>
    internal bool Push(bool found, Type05Point point)
    {
        if (!found)
        {
            EndReason = Type05HuntEnd.NoPoint;
            return false;
        }
        Pushes++;
        LastKnown = point;
        return true;
    }

    /// <summary>The target's flight heading on the ground plane, when one is known.</summary>
    internal bool TryFlight(out float x, out float z)
    {
        x = z = 0f;
        if (_flightCount < 2)
        {
            return false;
        }
        int newest = (_flightNext + FlightSamples - 1) % FlightSamples;
        int oldest = newest;
        for (int i = 1; i < _flightCount; i++)
        {
            int index = (newest + FlightSamples - i) % FlightSamples;
            if (_flightAt[newest] - _flightAt[index] > FlightWindowSeconds)
            {
                break;
            }
            oldest = index;
        }
        float dx = _flight[newest].X - _flight[oldest].X, dz = _flight[newest].Z - _flight[oldest].Z;
        float metres = MathF.Sqrt(dx * dx + dz * dz);
        double seconds = _flightAt[newest] - _flightAt[oldest];
        if (metres < Type05BodyTuning.Metres(FlightMinUnits) || metres < seconds * Type05BodyTuning.Metres(FlightMinSpeedUnits))
        {
            return false;
        }
        x = dx / metres;
        z = dz / metres;
        return true;
    }

    /// <summary>Records a route build; near goals are rebuilt sooner than far ones.</summary>
    internal void PathBuilt(Type05Point goal, float distance, double now)
    {
        _pathGoal = goal;
        float far = (distance * 39.37008f - RepathNearUnits) / RepathFarSpanUnits;
        NextPathAt = now + RepathBaseSeconds + RepathSpanSeconds * Math.Clamp(far, 0f, 1f);
    }

    internal bool RepathDue(Type05Point goal, double now)
    {
        return now >= NextPathAt && Type05Point.Distance(goal, _pathGoal) > Type05BodyTuning.Metres(RepathMoveUnits);
    }

    /// <summary>
    /// True when the failure is a new one worth logging. Past the momentum window a failed route
    /// ends the hunt at its next unseen step.
    /// </summary>
    internal bool RouteFailed(double now, float momentum)
    {
        bool fresh = !_routeFailing || Type05Point.Distance(_failGoal, _pathGoal) > Type05BodyTuning.Metres(RepathMoveUnits);
        _routeFailing = true;
        _failGoal = _pathGoal;
        if (now - SeenAt > momentum)
        {
            EndReason = Type05HuntEnd.NoRoute;
        }
        return fresh;
    }

    internal void Entitle(float aimX, float aimY, float aimZ, Type05Point feet, Type05Point robot)
    {
        float tx = robot.X - feet.X, ty = robot.Y - feet.Y, tz = robot.Z - feet.Z;
        float lengths = MathF.Sqrt((aimX * aimX + aimY * aimY + aimZ * aimZ) * (tx * tx + ty * ty + tz * tz));
        AimDot = lengths > 1e-6f ? (aimX * tx + aimY * ty + aimZ * tz) / lengths : 0f;
        AimsAway = AimDot < AimAwayDot;
    }

    /// <summary>True while engaged and for a while after the last engaged step.</summary>
    internal bool RecentHunt(bool engaged, double now)
    {
        if (engaged)
        {
            _engagedAt = now;
        }
        return now - _engagedAt <= RecentHuntSeconds;
    }

    /// <summary>Lets go of the target; the trail is kept for the search.</summary>
    internal void ClearHandle()
    {
        Active = false;
        Visible = false;
    }

    internal void DropTrail()
    {
        _trail.Clear();
        _flightCount = 0;
        Pushes = 0;
    }

    internal void Clear()
    {
        ClearHandle();
        DropTrail();
        Slot = -1;
        ClientId = 0;
        SeenAt = FreshAt = _burstUntil = _spotReadyAt = _chaseStartAt = _engagedAt = double.NegativeInfinity;
        EndReason = Type05HuntEnd.None;
        NextPathAt = 0;
        _routeFailing = false;
        _hasKept = false;
        Stage = default;
        Until = ListenUntil = ClearAt = 0;
        Arrived = false;
        _action++;
    }

    /// <summary>
    /// Starts a search: listening first when it has seconds, then the walk to the point. A search
    /// not following a hunt forgets the old trail and flight.
    /// </summary>
    internal void BeginSearch(Type05Point point, double now, float firstSeconds, float listenSeconds, bool afterHunt, bool tactics)
    {
        if (!afterHunt)
        {
            DropTrail();
        }
        SearchPoint = point;
        ListenUntil = now + listenSeconds;
        Until = ListenUntil + firstSeconds;
        Stage = listenSeconds > 0f ? Type05SearchStage.Listen : Type05SearchStage.Travel;
        Arrived = false;
        Tactics = tactics;
        _hasKept = false;
        _action++;
    }

    /// <summary>The heading toward the heard point, or the flight when the robot stands on it.</summary>
    internal bool TryListenDirection(Type05Point from, Type05Point to, float minDistance, out float x, out float z)
    {
        x = to.X - from.X;
        z = to.Z - from.Z;
        float metres = MathF.Sqrt(x * x + z * z);
        if (metres < minDistance)
        {
            return TryFlight(out x, out z);
        }
        x /= metres;
        z /= metres;
        return true;
    }

    internal bool ListenDone(double now)
    {
        return Stage == Type05SearchStage.Listen && now >= ListenUntil;
    }

    internal void EndListen()
    {
        Stage = Type05SearchStage.Travel;
    }

    internal bool SearchExpired(double now)
    {
        return now >= Until;
    }

    internal bool Cleared(double now)
    {
        return Stage == Type05SearchStage.Clear && now >= ClearAt;
    }

    /// <summary>Starts a new search action and returns its generation.</summary>
    internal int NextAction()
    {
        return ++_action;
    }

    internal bool Current(int generation)
    {
        return generation == _action;
    }

    /// <summary>
    /// Ends the inspect at the search point. The search clears (2 to 6 s by the roll) when it has
    /// no tactics or too little time left for them; a kept clue keeps it searching.
    /// </summary>
    internal bool InspectDone(int generation, double now, double roll)
    {
        if (!Current(generation) || Stage != Type05SearchStage.Inspect)
        {
            return false;
        }
        ClearAt = now + ClearMinSeconds + (ClearMaxSeconds - ClearMinSeconds) * roll;
        Stage = !_hasKept && (!Tactics || ClearAt >= Until) ? Type05SearchStage.Clear : Type05SearchStage.Ranked;
        return true;
    }

    internal void SearchReached(bool arrived)
    {
        Arrived = arrived;
        Stage = Type05SearchStage.Inspect;
    }

    internal void RestartSearch(double now, float seconds)
    {
        Until = now + seconds;
    }

    /// <summary>Stores a clue for later without disturbing the running search.</summary>
    internal bool KeepClue(Type05Point clue, double now, float seconds)
    {
        _kept = clue;
        _hasKept = true;
        Until = Math.Max(Until, now + seconds);
        return true;
    }

    internal bool TakeKeptClue()
    {
        if (!_hasKept)
        {
            return false;
        }
        _hasKept = false;
        SearchPoint = _kept;
        return true;
    }

    /// <summary>
    /// A new clue moves the search and renews its time. While the robot has not yet reached the
    /// point, a clue at the same point only renews the time and is not taken.
    /// </summary>
    internal bool SearchClue(Type05Point clue, double now, float seconds)
    {
        Until = Math.Max(Until, now + seconds);
        if ((Stage == Type05SearchStage.Listen || Stage == Type05SearchStage.Travel) && Type05Point.Distance(clue, SearchPoint) <= Type05BodyTuning.Metres(SearchArrivalUnits))
        {
            return false;
        }
        SearchPoint = clue;
        Stage = Type05SearchStage.Travel;
        Arrived = false;
        _hasKept = false;
        return true;
    }

    /// <summary>The search goes on in another body: it walks to the point again.</summary>
    internal void ResumeSearch()
    {
        Stage = Type05SearchStage.Travel;
        Arrived = false;
        _action++;
    }

    internal void ShortenSearch(double until)
    {
        Until = Math.Min(Until, until);
    }

    internal void ExtendSearch(double seconds)
    {
        Until += seconds;
    }

    private Type05HuntStep End(Type05HuntEnd reason)
    {
        EndReason = reason;
        return Type05HuntStep.Ended;
    }

    /// <summary>The newest trail point is the goal; the oldest points give way when the trail is full.</summary>
    private void AddTrail(Type05Point point, double now)
    {
        if (_trail.Count == TrailPoints)
        {
            _trail.RemoveAt(0);
        }
        _trail.Add(point);
        LastKnown = point;
        FreshAt = now;
    }

    private void AddFlight(Type05Point point, double now)
    {
        _flight[_flightNext] = point;
        _flightAt[_flightNext] = now;
        _flightNext = (_flightNext + 1) % FlightSamples;
        _flightCount = Math.Min(_flightCount + 1, FlightSamples);
    }
}
