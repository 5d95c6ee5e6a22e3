using System;

namespace BrataVex;

/// <summary>
/// Sight per player slot, the glimpse and noise investigation, and the verify scan. A tick runs
/// from BeginTick to EndTick.
/// </summary>
internal sealed class Type05SenseMind
{
	public Type05SenseMind(int slots)
	{
		throw new NotImplementedException();
	}

	public int Slots { get; }

	public Type05SensesSettings Settings { get; set; }

	/// <summary>One factor per slot. The caller's array is kept, not copied.</summary>
	public float[] DistanceFactors { get; set; }

	public float CadenceSeconds { get; set; }

	public float SightThreshold { get; set; }

	public bool RecentHunt { get; set; }

	public int ChasedSlot { get; set; }

	public bool Searching { get; set; }

	public bool RobotMayGlimpse { get; private set; }

	public bool Investigating { get; private set; }

	public Type05Point Clue { get; private set; }

	public int ClueSlot { get; private set; }

	public Type05Point TurnTarget { get; private set; }

	public double StopUntil { get; private set; }

	public bool Verifying { get; private set; }

	public int VerifySlot { get; private set; }

	public ulong VerifyClientId { get; private set; }

	public double VerifyStartTime { get; private set; }

	public Type05Point VerifyFeet { get; private set; }

	public bool HoldsVerifyTarget { get; private set; }

	public bool BeginTick(double now)
	{
		throw new NotImplementedException();
	}

	public Type05SenseCue EndTick(out int slot, out bool identify)
	{
		throw new NotImplementedException();
	}

	public Type05SlotChange TrackPlayer(int slot, bool controlled, bool dead, ulong clientId)
	{
		throw new NotImplementedException();
	}

	public bool TrySpeed(int slot, Type05Point feet, out float speed)
	{
		throw new NotImplementedException();
	}

	/// <summary><paramref name="distance"/> is feet to feet.</summary>
	public bool Observe(int slot, in Type05SightSample sample, Type05Point feet, float distance)
	{
		throw new NotImplementedException();
	}

	public bool Read(int slot)
	{
		throw new NotImplementedException();
	}

	public Type05SightSample Sample(int slot)
	{
		throw new NotImplementedException();
	}

	public Type05Point Feet(int slot)
	{
		throw new NotImplementedException();
	}

	public float FeetDistance(int slot)
	{
		throw new NotImplementedException();
	}

	public ulong ClientId(int slot)
	{
		throw new NotImplementedException();
	}

	public (float Value, bool Rated) Gauge(int slot)
	{
		throw new NotImplementedException();
	}

	public float Rate(int slot)
	{
		throw new NotImplementedException();
	}

	public bool Central(int slot)
	{
		throw new NotImplementedException();
	}

	public bool Guarded(int slot)
	{
		throw new NotImplementedException();
	}

	public bool IsIdentified(int slot)
	{
		throw new NotImplementedException();
	}

	public Type05ClueOffer OfferGlimpse(int slot, Type05Point clue, double now)
	{
		throw new NotImplementedException();
	}

	public Type05ClueOffer OfferNoise(int slot, Type05Point clue, float loudness, double now)
	{
		throw new NotImplementedException();
	}

	public bool NoiseOutranked(float loudness)
	{
		throw new NotImplementedException();
	}

	public Type05InvestigateAction InvestigateStep(Type05Point robotFeet, float forwardX, float forwardZ, double now, bool routeEnded, out bool turnBody)
	{
		throw new NotImplementedException();
	}

	public void BeginVerify(int slot, double now)
	{
		throw new NotImplementedException();
	}

	public Type05VerifyPhase VerifyPhase(double now, bool visible, bool held, out bool identify)
	{
		throw new NotImplementedException();
	}

	/// <summary>A slot of -1 ends the running sense work with no player.</summary>
	public void Outcome(int slot, bool sightResult, bool identify)
	{
		throw new NotImplementedException();
	}

	public void EndChase()
	{
		throw new NotImplementedException();
	}

	public void ResetSight()
	{
		throw new NotImplementedException();
	}

	public void Clear()
	{
		throw new NotImplementedException();
	}
}
