using System;

namespace BrataVex;

/// <summary>
/// The hunt and the search after it, free of Unity types: the hunted target and its trail, the
/// push past the end of the trail, the flight heading, speed bursts, and the search stages with
/// their point, clues and deadline. Times are on the rule clock; distances in metres unless a
/// name says units (see <see cref="Type05HuntTuning"/>).
/// </summary>
internal sealed class Type05HuntMind
{
    internal bool Active { get; private set; }

    internal int Slot { get; private set; }

    internal ulong ClientId { get; private set; }

    /// <summary>Whether the target was seen on the last step.</summary>
    internal bool Visible { get; private set; }

    internal Type05Point LastKnown { get; private set; }

    internal double SeenAt { get; private set; }

    /// <summary>When the last trail point was recorded.</summary>
    internal double FreshAt { get; private set; }

    internal int TrailCount { get; private set; }

    internal int Pushes { get; private set; }

    internal int Sounds { get; private set; }

    internal int Tracked { get; private set; }

    /// <summary>How far the target's aim points at the robot, as a dot product.</summary>
    internal float AimDot { get; private set; }

    internal bool AimsAway { get; private set; }

    internal Type05Clip GaitClip { get; private set; }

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

    internal static float ChaseSpeed(float huntSpeed, bool aimsAway, float factor, float burst)
    {
        throw new NotImplementedException();
    }

    internal static bool InReach(bool visible, float distance)
    {
        throw new NotImplementedException();
    }

    /// <summary>Whether a NavMesh point found for a raw point lies near enough to it.</summary>
    internal static bool SnapAccepted(Type05Point raw, Type05Point snapped)
    {
        throw new NotImplementedException();
    }

    internal static bool ChaseStartAllowed(bool targetRead, float distance)
    {
        throw new NotImplementedException();
    }

    internal static bool ChaseStartEnds(float walkPhase, double elapsed, bool targetRead, float distance)
    {
        throw new NotImplementedException();
    }

    internal static bool HoldsAtTolerance(bool visible, float distance, bool held)
    {
        throw new NotImplementedException();
    }

    internal static bool ListenAllowed(bool personality, bool listening)
    {
        throw new NotImplementedException();
    }

    internal void Begin(int slot, ulong clientId, Type05Point feet, double now)
    {
        throw new NotImplementedException();
    }

    internal bool TryTriggerSpotBurst(double now, float seconds, float factor, float cooldown)
    {
        throw new NotImplementedException();
    }

    internal void TriggerCatchBurst(double now, float seconds, float factor)
    {
        throw new NotImplementedException();
    }

    /// <summary>The live burst's speed factor at <paramref name="now"/>.</summary>
    internal float ActiveBurstFactor(double now)
    {
        throw new NotImplementedException();
    }

    internal bool QueueChaseStart(bool variants, float speed, double now, out Type05Clip clip)
    {
        throw new NotImplementedException();
    }

    internal void Sighted(Type05Point feet, double now)
    {
        throw new NotImplementedException();
    }

    internal Type05HuntStep Unseen(double now, float momentum, bool targetable, Type05Point robot)
    {
        throw new NotImplementedException();
    }

    internal void Track(Type05Point point, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Adds a heard trail point; false when it is refused.</summary>
    internal bool Heard(Type05Point point, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Takes the push past the end of the trail; false when the hunt ends instead.</summary>
    internal bool Push(bool found, Type05Point point)
    {
        throw new NotImplementedException();
    }

    /// <summary>The target's flight heading on the ground plane, when one is known.</summary>
    internal bool TryFlight(out float x, out float z)
    {
        throw new NotImplementedException();
    }

    internal void PathBuilt(Type05Point goal, float distance, double now)
    {
        throw new NotImplementedException();
    }

    internal bool RepathDue(Type05Point goal, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>True when the failure is a new one worth logging.</summary>
    internal bool RouteFailed(double now, float momentum)
    {
        throw new NotImplementedException();
    }

    internal void Entitle(float aimX, float aimY, float aimZ, Type05Point feet, Type05Point robot)
    {
        throw new NotImplementedException();
    }

    internal bool RecentHunt(bool engaged, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Lets go of the target; the trail is kept for the search.</summary>
    internal void ClearHandle()
    {
        throw new NotImplementedException();
    }

    internal void DropTrail()
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }

    internal void BeginSearch(Type05Point point, double now, float firstSeconds, float listenSeconds, bool afterHunt, bool tactics)
    {
        throw new NotImplementedException();
    }

    internal bool TryListenDirection(Type05Point from, Type05Point to, float minDistance, out float yaw, out float pitch)
    {
        throw new NotImplementedException();
    }

    internal bool ListenDone(double now)
    {
        throw new NotImplementedException();
    }

    internal void EndListen()
    {
        throw new NotImplementedException();
    }

    internal bool SearchExpired(double now)
    {
        throw new NotImplementedException();
    }

    internal bool Cleared(double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Starts a new search action and returns its generation.</summary>
    internal int NextAction()
    {
        throw new NotImplementedException();
    }

    internal bool Current(int generation)
    {
        throw new NotImplementedException();
    }

    internal bool InspectDone(int generation, double now, double roll)
    {
        throw new NotImplementedException();
    }

    internal void SearchReached(bool arrived)
    {
        throw new NotImplementedException();
    }

    internal void RestartSearch(double now, float seconds)
    {
        throw new NotImplementedException();
    }

    /// <summary>Stores a clue for later without disturbing the running search.</summary>
    internal bool KeepClue(Type05Point clue, double now, float seconds)
    {
        throw new NotImplementedException();
    }

    internal bool TakeKeptClue()
    {
        throw new NotImplementedException();
    }

    internal bool SearchClue(Type05Point clue, double now, float seconds)
    {
        throw new NotImplementedException();
    }

    internal void ResumeSearch()
    {
        throw new NotImplementedException();
    }

    internal void ShortenSearch(double until)
    {
        throw new NotImplementedException();
    }

    internal void ExtendSearch(double seconds)
    {
        throw new NotImplementedException();
    }
}
