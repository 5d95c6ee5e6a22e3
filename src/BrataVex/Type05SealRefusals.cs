using System.Collections.Generic;

namespace BrataVex;

/// <summary>Seals refused for a door from given observation and robot positions.</summary>
internal sealed class Type05SealRefusals
{
    private readonly Dictionary<int, (Type05Point Observation, Type05Point Robot, double At)> _refused = new();

    internal void Refuse(int door, Type05Point observation, Type05Point robot, double now)
    {
        _refused[door] = (observation, robot, now);
    }

    /// <summary>
    /// A refusal stands for the same check while neither position has left its cell, until it is
    /// reset.
    /// </summary>
    internal bool Holds(int door, Type05Point observation, Type05Point robot, double now)
    {
        return _refused.TryGetValue(door, out var refusal)
               && now < refusal.At + Type05DoorTuning.RefusalReset
               && Type05Point.Distance(observation, refusal.Observation) <= Type05DoorTuning.RefusalCell
               && Type05Point.Distance(robot, refusal.Robot) <= Type05DoorTuning.RefusalCell;
    }

    internal void Clear()
    {
        _refused.Clear();
    }
}
