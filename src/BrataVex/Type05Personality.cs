using System;

namespace BrataVex;

internal sealed class Type05Personality
{
	public double RecognizedUntil { get; private set; }

	public static float Temper(float reactorHealth, float reactorMax)
	{
		throw new NotImplementedException();
	}

	public static float CadenceSeconds(float temper)
	{
		throw new NotImplementedException();
	}

	public static float SightThreshold(float threshold, float temper)
	{
		throw new NotImplementedException();
	}

	public static float ChaseFactor(float temper, bool recognized)
	{
		throw new NotImplementedException();
	}

	public static float ListenSeconds(float seconds, float temper)
	{
		throw new NotImplementedException();
	}

	public void Watch(int slot, ulong clientId, Type05Point feet, double now)
	{
		throw new NotImplementedException();
	}

	public bool Recognized(int slot, ulong clientId, double now)
	{
		throw new NotImplementedException();
	}

	public bool Sighted(int slot, ulong clientId, double now, out bool fresh)
	{
		throw new NotImplementedException();
	}

	public int Impact(int slot, ulong clientId, double now)
	{
		throw new NotImplementedException();
	}

	public float SelectionFactor(int slot, ulong clientId, double now)
	{
		throw new NotImplementedException();
	}

	public bool LearnEscape(IType05SearchWorld world, double now)
	{
		throw new NotImplementedException();
	}

	public void EndRecognition()
	{
		throw new NotImplementedException();
	}

	public void Forget(int slot)
	{
		throw new NotImplementedException();
	}

	public void ClearAction()
	{
		throw new NotImplementedException();
	}

	public void Clear()
	{
		throw new NotImplementedException();
	}
}
