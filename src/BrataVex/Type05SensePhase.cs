namespace BrataVex;

/// <summary>
/// Byte-backed, so a Type05Phase value can be cast into it to fit one byte. The resting phase
/// goes by four names that share one value.
/// </summary>
internal enum Type05SensePhase : byte
{
	None = 0,
	Calm = None,
	Quiet = None,
	Idle = None,
	Investigating,
	Verifying,
	Hunting,
	Searching,
	FreshStop
}
