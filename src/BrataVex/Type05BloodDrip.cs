using System;
using UnityEngine;

namespace BrataVex;

/// <summary>Blood dripping from the hand after a kill.</summary>
internal sealed class Type05BloodDrip
{
	public Type05BloodDrip(ulong robotId)
	{
		throw new NotImplementedException();
	}

	public int ActiveDrops { get; private set; }

	/// <summary>Spawns and moves drops; hand and ring may be null.</summary>
	public void Tick(double now, double killAt, bool awake, Vector3 velocity, Transform hand, Transform ring)
	{
		throw new NotImplementedException();
	}

	public void Release()
	{
		throw new NotImplementedException();
	}
}
