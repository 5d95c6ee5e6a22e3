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
	/// <summary>A speaker is heard at most once a second; reports come twice a second.</summary>
	public const double GapSeconds = 1.0;

	private readonly double[] _heardAt;

	private readonly ulong[] _sender;

	public Type05VoiceGate(int slots)
	{
		_heardAt = new double[slots];
		_sender = new ulong[slots];
		Clear();
	}

	/// <summary>The gap holds per slot and sender, so a new sender in the slot is heard at once.</summary>
	public Type05VoiceVerdict Decide(bool authority, bool senderIsPlayer, int slot, bool controlled, bool dead, bool ownsSlot, ulong sender, double now)
	{
		if (!authority)
		{
			return Type05VoiceVerdict.NoAuthority;
		}
		if (!senderIsPlayer)
		{
			return Type05VoiceVerdict.NoPlayer;
		}
		if ((uint)slot >= (uint)_heardAt.Length)
		{
			return Type05VoiceVerdict.BadSlot;
		}
		if (!controlled)
		{
			return Type05VoiceVerdict.NotControlled;
		}
		if (dead)
		{
			return Type05VoiceVerdict.Dead;
		}
		if (!ownsSlot)
		{
			return Type05VoiceVerdict.NotOwner;
		}
		if (_sender[slot] == sender && now < _heardAt[slot] + GapSeconds)
		{
			return Type05VoiceVerdict.TooSoon;
		}
		_sender[slot] = sender;
		_heardAt[slot] = now;
		return Type05VoiceVerdict.Deliver;
	}

	public void Forget(int slot)
	{
		if ((uint)slot < (uint)_heardAt.Length)
		{
			_heardAt[slot] = double.NegativeInfinity;
		}
	}

	public void Clear()
	{
		Array.Fill(_heardAt, double.NegativeInfinity);
	}
}
