using System.Collections.Generic;

namespace BrataVex;

/// <summary>The press times <see cref="Type05DoorRules.PressRefusal"/> throttles weld presses by.</summary>
internal sealed class Type05PressClock
{
    private readonly Dictionary<int, double> _pressedAt = new();

    /// <summary>True while the slot's last accepted press is within the press cooldown.</summary>
    internal bool Cooling(int slot, double now) =>
        _pressedAt.TryGetValue(slot, out var at) && now < at + Type05DoorTuning.PressCooldown;

    internal void Press(int slot, double now) => _pressedAt[slot] = now;
}
