/*
 * Drops repeated noises before they are processed; sources not listed in Admit always pass.
 * Shotguns are limited per slot to one every 0.12 seconds. Dropped items are limited per key to
 * one every 0.5 seconds, using a 16-entry table. An explosion is refused when it comes within 0.5
 * seconds and Metres(128) of the last one admitted.
 */
using System;

namespace BrataVex;

internal sealed class Type05NoiseThrottle
{
	private const int ItemEntries = 16;

	private readonly double[] _shotAt;

	private double _explosionAt;

	private Type05Point _explosionPosition;

	private readonly ulong[] _itemKeys = new ulong[16];

	private readonly double[] _itemAt = new double[16];

	public Type05NoiseThrottle(int slots)
	{
		_shotAt = new double[slots];
		Clear();
	}

	public bool Admit(in Type05Noise noise, ulong key, double now)
	{
		return noise.Source switch
		{
			Type05NoiseSource.Shotgun => AdmitShot(noise.Slot, now), 
			Type05NoiseSource.DroppedItem => AdmitItem(key, now), 
			Type05NoiseSource.Explosion => AdmitExplosion(noise.Position, now), 
			_ => true, 
		};
	}

	public void Forget(int slot)
	{
		if ((uint)slot < (uint)_shotAt.Length)
		{
			_shotAt[slot] = double.NegativeInfinity;
		}
	}

	public void Clear()
	{
		Array.Fill(_shotAt, double.NegativeInfinity);
		Array.Clear(_itemKeys, 0, 16);
		Array.Fill(_itemAt, double.NegativeInfinity);
		_explosionAt = double.NegativeInfinity;
		_explosionPosition = default(Type05Point);
	}

	private bool AdmitShot(int slot, double now)
	{
		if ((uint)slot >= (uint)_shotAt.Length)
		{
			// Shots from slots outside the table are always admitted.
			return true;
		}
		if (now < _shotAt[slot] + 0.12)
		{
			return false;
		}
		_shotAt[slot] = now;
		return true;
	}

	private bool AdmitItem(ulong key, double now)
	{
		int num = 0;
		for (int i = 0; i < 16; i++)
		{
			if (_itemKeys[i] == key)
			{
				if (now < _itemAt[i] + 0.5)
				{
					return false;
				}
				num = i;
				break;
			}
			// While no match is found, this tracks the entry with the oldest time so it can be
			// evicted; cleared entries at NegativeInfinity are chosen first.
			if (_itemAt[i] < _itemAt[num])
			{
				num = i;
			}
		}
		_itemKeys[num] = key;
		_itemAt[num] = now;
		return true;
	}

	private bool AdmitExplosion(Type05Point position, double now)
	{
		float num = position.X - _explosionPosition.X;
		float num2 = position.Y - _explosionPosition.Y;
		float num3 = position.Z - _explosionPosition.Z;
		float num4 = Type05BodyTuning.Metres(128f);
		// Both conditions must hold, so a distant explosion within 0.5 seconds is admitted and
		// becomes the new reference point.
		if (now - _explosionAt < 0.5 && num * num + num2 * num2 + num3 * num3 < num4 * num4)
		{
			return false;
		}
		_explosionAt = now;
		_explosionPosition = position;
		return true;
	}
}
