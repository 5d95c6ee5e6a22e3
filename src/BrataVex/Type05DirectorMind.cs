using System;

namespace BrataVex;

/// <summary>
/// The host's director: one pressure record per player slot, the cold trails, relief and
/// withdrawal, and when the next hint is due.
/// </summary>
internal sealed class Type05DirectorMind
{
	public Type05DirectorMind(int slots)
	{
		throw new NotImplementedException();
	}

	public int Slots { get; private set; }

	/// <summary>The time of the next hint attempt.</summary>
	public double NextHint { get; private set; }

	public void Start(double now)
	{
		throw new NotImplementedException();
	}

	/// <summary>Forgets records, trails, relief and withdrawal.</summary>
	public void Clear()
	{
		throw new NotImplementedException();
	}

	// Records.

	public Type05DirectorTrack Track(int slot, bool present, ulong clientId, double now)
	{
		throw new NotImplementedException();
	}

	public bool Has(int slot)
	{
		throw new NotImplementedException();
	}

	public ulong Client(int slot)
	{
		throw new NotImplementedException();
	}

	/// <summary>The slot whose record holds the client, or -1.</summary>
	public int SlotOf(ulong clientId)
	{
		throw new NotImplementedException();
	}

	public void Tick(double now, int strength, Type05DirectorInput[] inputs, Random random)
	{
		throw new NotImplementedException();
	}

	public Type05DirectorPhase Phase(int slot)
	{
		throw new NotImplementedException();
	}

	/// <summary>The slot's phase before the last Tick.</summary>
	public Type05DirectorPhase PhaseBefore(int slot)
	{
		throw new NotImplementedException();
	}

	/// <summary>True when the last Tick moved the slot into Release.</summary>
	public bool EnteredRelease(int slot)
	{
		throw new NotImplementedException();
	}

	public float Pressure(int slot)
	{
		throw new NotImplementedException();
	}

	public float Intensity(int slot)
	{
		throw new NotImplementedException();
	}

	public float Heat(int slot)
	{
		throw new NotImplementedException();
	}

	public double RestUntil(int slot)
	{
		throw new NotImplementedException();
	}

	public double LastEncounter(int slot)
	{
		throw new NotImplementedException();
	}

	public bool TryGetAnchor(int slot, out Type05Point anchor)
	{
		throw new NotImplementedException();
	}

	public void Stimulus(double now)
	{
		throw new NotImplementedException();
	}

	public void Noise(int slot, ulong clientId, Type05RangeKind kind, float range, Type05Point position, double now)
	{
		throw new NotImplementedException();
	}

	public void Escaped(double now, bool counted)
	{
		throw new NotImplementedException();
	}

	public int Escapes { get; private set; }

	// Relief.

	public void Pursue(double now, bool adaptive, in Type05DirectorPursuit pursuit, float reliefSeconds)
	{
		throw new NotImplementedException();
	}

	/// <summary>True when the last Pursue started pending relief.</summary>
	public bool PendingReliefBegun { get; private set; }

	public double PendingRelief { get; private set; }

	/// <summary>True when the last Pursue started relief.</summary>
	public bool ReliefBegun { get; private set; }

	public double ReliefUntil { get; private set; }

	public bool Relieved(double now)
	{
		throw new NotImplementedException();
	}

	public bool Quiet(double now)
	{
		throw new NotImplementedException();
	}

	// Hints.

	/// <summary>The slot to hint at, or -1; tried slots are skipped.</summary>
	public int Select(double now, bool adaptive, bool[] selectable, bool[] tried)
	{
		throw new NotImplementedException();
	}

	public void NoPlayer(double now)
	{
		throw new NotImplementedException();
	}

	public void Zone(int slot, Type05Point feet, double now, float radius, int strength, bool adaptive, out Type05DirectorZone zone)
	{
		throw new NotImplementedException();
	}

	public void ZoneFailed(int slot, double now)
	{
		throw new NotImplementedException();
	}

	public int ZoneFailures(int slot)
	{
		throw new NotImplementedException();
	}

	public double ZoneFailureUntil(int slot)
	{
		throw new NotImplementedException();
	}

	public void Assigned(int slot, double now, float interval, int strength)
	{
		throw new NotImplementedException();
	}

	public void HintBegun(int slot, double now)
	{
		throw new NotImplementedException();
	}

	public void AttemptsFailed(double now)
	{
		throw new NotImplementedException();
	}

	public int FailedAttempts { get; private set; }

	// Withdrawal.

	public void BeginWithdrawal(Type05Point from, double until)
	{
		throw new NotImplementedException();
	}

	public bool WithdrawalActive(double now)
	{
		throw new NotImplementedException();
	}

	public Type05Point WithdrawalFrom { get; private set; }

	public double WithdrawalUntil { get; private set; }

	// Cold trails.

	public int TrailCount { get; private set; }

	/// <summary>Trails whose owner's record went in the last Track.</summary>
	public int OrphanedTrails { get; private set; }

	/// <summary>False when a duplicate is refused; evicted is true when the oldest trail made room.</summary>
	public bool RecordTrail(Type05Point point, ulong owner, double now, double random, out bool evicted)
	{
		throw new NotImplementedException();
	}

	/// <summary>Drops expired trails and returns how many.</summary>
	public int ExpireTrails(double now)
	{
		throw new NotImplementedException();
	}

	/// <summary>The trail to revisit, or -1; deferred counts due trails held back for their owner.</summary>
	public int DueTrail(double now, out int deferred)
	{
		throw new NotImplementedException();
	}

	public Type05Point TrailPoint(int trail)
	{
		throw new NotImplementedException();
	}

	public ulong TrailOwner(int trail)
	{
		throw new NotImplementedException();
	}

	public double TrailDue(int trail)
	{
		throw new NotImplementedException();
	}

	public void TrailAccepted(int trail)
	{
		throw new NotImplementedException();
	}

	public void TrailFailed(int trail, double now)
	{
		throw new NotImplementedException();
	}

	public void RevisitBegun(double now, float interval)
	{
		throw new NotImplementedException();
	}
}
