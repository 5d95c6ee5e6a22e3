using System;

namespace BrataVex;

/// <summary>
/// Deliver, then one refusal per check of the voice report, in the order Decide takes them.
/// </summary>
internal enum Type05VoiceVerdict
{
	Deliver,
	NoAuthority,
	NoPlayer,
	BadSlot,
	NotControlled,
	Dead,
	NotOwner,
	TooSoon
}

internal sealed class Type05VoiceGate
{
	public Type05VoiceGate(int slots)
	{
		throw new NotImplementedException();
	}

	public Type05VoiceVerdict Decide(bool authority, bool senderIsPlayer, int slot, bool controlled, bool dead, bool ownsSlot, ulong sender, double now)
	{
		throw new NotImplementedException();
	}

	public void Forget(int slot)
	{
		throw new NotImplementedException();
	}

	public void Clear()
	{
		throw new NotImplementedException();
	}
}
