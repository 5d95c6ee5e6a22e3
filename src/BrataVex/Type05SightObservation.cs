using System;

namespace BrataVex;

internal static class Type05SightObservation
{
	/// <summary>Half the eye's field of view, in degrees.</summary>
	public const float ViewHalfAngle = 60f;

	/// <summary>Fills distance and angles. False for a non-finite reading, or a target outside the eye's view that is not the chased one.</summary>
	public static bool TryView(Type05Point eye, float eyeForwardX, float eyeForwardY, float eyeForwardZ, float bodyForwardX, float bodyForwardY, float bodyForwardZ, Type05Point centre, bool chased, out Type05SightSample sample)
	{
		sample = default(Type05SightSample);
		float dx = centre.X - eye.X, dy = centre.Y - eye.Y, dz = centre.Z - eye.Z;
		double lengths = Math.Sqrt((double)(dx * dx + dy * dy + dz * dz) * (eyeForwardX * eyeForwardX + eyeForwardY * eyeForwardY + eyeForwardZ * eyeForwardZ));
		// A zero direction gives NaN here and fails the finite test below.
		double cos = Math.Clamp((dx * eyeForwardX + dy * eyeForwardY + dz * eyeForwardZ) / lengths, -1.0, 1.0);
		sample.Distance = Type05Point.Distance(eye, centre);
		sample.GazeAngle = (float)(Math.Acos(cos) * 180.0 / Math.PI);
		sample.BodyAngle = Type05Point.PlanarAngle(bodyForwardX, bodyForwardZ, dx, dz);
		return float.IsFinite(sample.Distance) && float.IsFinite(sample.GazeAngle) && float.IsFinite(sample.BodyAngle)
			&& (chased || sample.GazeAngle <= ViewHalfAngle);
	}

	/// <summary>A hidden player has neither line clear.</summary>
	public static void SetLines(ref Type05SightSample sample, bool hidden, bool eyeLineClear, bool centreLineClear)
	{
		sample.EyeLineClear = !hidden && eyeLineClear;
		sample.CentreLineClear = !hidden && centreLineClear;
	}

	public static bool TryFinish(ref Type05SightSample sample, float lit, bool crouching, float horizontalSpeed)
	{
		sample.Lit = lit;
		sample.Crouching = crouching;
		sample.HorizontalSpeed = horizontalSpeed;
		return float.IsFinite(lit) && float.IsFinite(horizontalSpeed);
	}

	/// <summary>False, with speed 0, when no time has passed or a value is not finite.</summary>
	public static bool TryPlanarSpeed(Type05Point from, double fromTime, Type05Point to, double now, out float speed)
	{
		double seconds = now - fromTime;
		speed = 0f;
		if (!(seconds > 0.0))
		{
			return false;
		}
		float value = (float)(Type05Point.PlanarDistance(from, to) / seconds);
		if (!float.IsFinite(value))
		{
			return false;
		}
		speed = value;
		return true;
	}

	public static bool Finite(Type05Point point)
	{
		return float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);
	}
}
