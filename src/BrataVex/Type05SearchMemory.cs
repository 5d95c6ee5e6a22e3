using System;

namespace BrataVex;

/// <summary>
/// What the robot remembers between searches: the last observation of a player, and the
/// evidence and failed points that weigh the search leads.
/// </summary>
internal sealed class Type05SearchMemory
{
    internal bool HasObservation { get; private set; }

    internal Type05Point ObservationPoint { get; private set; }

    internal double ObservationTime { get; private set; }

    internal int ObservedSlot { get; private set; }

    internal ulong ObservedClient { get; private set; }

    internal void Observe(IType05SearchWorld world, Type05Point point, Type05Certainty certainty, float loudness, bool extraNoises, double now)
    {
        throw new NotImplementedException();
    }

    internal void Sighted(IType05SearchWorld world, int slot, ulong clientId, Type05Point feet, bool crouching, bool hidingMemory, double now)
    {
        throw new NotImplementedException();
    }

    internal void Failed(IType05SearchWorld world, Type05Point point, double now)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
