using System;
using UnityEngine;

namespace BrataVex;

/// <summary>The bloody footprints, a fixed pool that ages on local time.</summary>
internal sealed class Type05FootprintPool
{
	public int Active { get; private set; }

	/// <summary>Lays a print; budget is the prints left, this one included.</summary>
	public void Place(Vector3 point, Vector3 normal, Vector3 forward, int frame, int budget, float dimmer, float now)
	{
		throw new NotImplementedException();
	}

	public void Tick(float now)
	{
		throw new NotImplementedException();
	}

	public void Release()
	{
		throw new NotImplementedException();
	}
}
