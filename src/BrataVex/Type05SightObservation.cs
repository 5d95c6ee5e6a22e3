using System;

namespace BrataVex;

internal static class Type05SightObservation
{
	public static bool TryView(Type05Point eye, float eyeForwardX, float eyeForwardY, float eyeForwardZ, float bodyForwardX, float bodyForwardY, float bodyForwardZ, Type05Point centre, bool chased, out Type05SightSample sample)
	{
		throw new NotImplementedException();
	}

	public static void SetLines(ref Type05SightSample sample, bool hidden, bool eyeLineClear, bool centreLineClear)
	{
		throw new NotImplementedException();
	}

	public static bool TryFinish(ref Type05SightSample sample, float lit, bool crouching, float horizontalSpeed)
	{
		throw new NotImplementedException();
	}

	public static bool TryPlanarSpeed(Type05Point from, double fromTime, Type05Point to, double now, out float speed)
	{
		throw new NotImplementedException();
	}

	public static bool Finite(Type05Point point)
	{
		throw new NotImplementedException();
	}
}
