/*
 * Holds one robot's hearing bookkeeping: a fixed ring queue of incoming noises, the strongest
 * pending noise, a noise throttle, a voice gate, and two line gates. The line gates rate-limit per
 * key, with noise lines every 1 second and voice lines every 5 seconds. Keys are laid out as one
 * block of Slots+1 entries per source or verdict, and the last entry is shared by any out-of-range
 * slot. Clear resets all of this, while Forget resets only the throttle and voice entries for one
 * slot.
 */
using System;

namespace BrataVex;

/// <summary>
/// Rate limiter that allows a key again only after the configured seconds have passed since its
/// last allowed call.
/// </summary>
internal sealed class Type05LineGate
{
	private readonly double[] _allowedAt;

	private readonly double _seconds;

	public Type05LineGate(int keys, double seconds)
	{
		_allowedAt = new double[keys];
		_seconds = seconds;
		Clear();
	}

	public bool Allow(int key, double now)
	{
		// Refused calls leave the stored time unchanged, so the interval counts from the last
		// allowed call; the NegativeInfinity start lets each key's first call through.
		if (now < _allowedAt[key] + _seconds)
		{
			return false;
		}
		_allowedAt[key] = now;
		return true;
	}

	public void Clear()
	{
		Array.Fill(_allowedAt, double.NegativeInfinity);
	}
}
internal sealed class Type05HearingState
{
	public const int QueueCapacity = 32;

	private const double NoiseLineSeconds = 1.0;

	private const double VoiceLineSeconds = 5.0;

	private static readonly int SourceCount = Enum.GetValues(typeof(Type05NoiseSource)).Length;

	private static readonly int VerdictCount = Enum.GetValues(typeof(Type05VoiceVerdict)).Length;

	public Type05PendingNoise Pending;

	private int _head;

	private int _count;

	private readonly Type05Noise[] _queue = new Type05Noise[QueueCapacity];

	public int Slots { get; }

	public Type05NoiseThrottle Throttle { get; }

	public Type05VoiceGate Voice { get; }

	public Type05LineGate NoiseLines { get; }

	public Type05LineGate VoiceLines { get; }

	public Type05HearingState(int slots)
	{
		Slots = slots;
		Throttle = new Type05NoiseThrottle(slots);
		Voice = new Type05VoiceGate(slots);
		NoiseLines = new Type05LineGate(SourceCount * (slots + 1), 1.0);
		VoiceLines = new Type05LineGate(VerdictCount * (slots + 1), 5.0);
	}

	public int NoiseLineKey(Type05NoiseSource source, int slot)
	{
		// With Slots 4, source 2 and slot 1 the key is 2*5+1=11, and slot -1 maps to 2*5+4=14.
		return (int)source * (Slots + 1) + LineSlot(slot);
	}

	public int VoiceLineKey(Type05VoiceVerdict verdict, int slot)
	{
		return (int)verdict * (Slots + 1) + LineSlot(slot);
	}

	public bool Enqueue(in Type05Noise noise)
	{
		// When the queue is full the new noise is refused; the oldest noise is not overwritten.
		if (_count == QueueCapacity)
		{
			return false;
		}
		// The write index wraps around the array after the oldest entry at _head.
		_queue[(_head + _count) % QueueCapacity] = noise;
		_count++;
		return true;
	}

	public bool TryDequeue(out Type05Noise noise)
	{
		if (_count == 0)
		{
			noise = default(Type05Noise);
			return false;
		}
		noise = _queue[_head];
		_head = (_head + 1) % QueueCapacity;
		_count--;
		return true;
	}

	public void Forget(int slot)
	{
		Throttle.Forget(slot);
		Voice.Forget(slot);
	}

	public void Clear()
	{
		Throttle.Clear();
		Voice.Clear();
		Pending = default(Type05PendingNoise);
		NoiseLines.Clear();
		VoiceLines.Clear();
		_head = 0;
		_count = 0;
	}

	private int LineSlot(int slot)
	{
		// The unsigned comparison also sends negative slots to the shared overflow entry.
		if ((uint)slot >= (uint)Slots)
		{
			return Slots;
		}
		return slot;
	}
}
