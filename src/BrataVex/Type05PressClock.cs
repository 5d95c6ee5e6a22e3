namespace BrataVex;

/// <summary>The press times <see cref="Type05DoorRules.PressRefusal"/> throttles weld presses by.</summary>
internal sealed class Type05PressClock
{
}
