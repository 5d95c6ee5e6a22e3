using System;

namespace BrataVex;

/// <summary>
/// The host's director: one pressure record per player slot, the cold trails, relief and
/// withdrawal, and when the next hint is due.
/// </summary>
/// <remarks>
/// A record cycles Build (the player is left alone and may get hints), Pressure (the robot is on
/// the player), Release (enough pressure: the robot backs off) and Rest (no hints until RestUntil).
/// </remarks>
internal sealed class Type05DirectorMind
{
	/// <summary>A robot this close presses a player even unseen.</summary>
	private const float NearMetres = 12.7f;
	/// <summary>Pressure per second at full intensity, and its fall per second without.</summary>
	private const float PressureGain = 10f;
	private const float PressureFall = 2f;
	private const double HeatSeconds = 30;
	private const double AnchorSeconds = 20;
	private const double QuietSeconds = 5;
	private const double FirstHintSeconds = 20;
	private const double NoPlayerRetry = 2;
	/// <summary>Pursuit pressure that makes relief due once the pursuit ends.</summary>
	private const double ReliefThreshold = 10;
	private const double EscapeMemory = 300;
	private const int TrailCapacity = 8;
	private const double TrailLifetime = 300;
	private const double TrailDelayMin = 45;
	private const double TrailDelaySpan = 45;
	private const double TrailRetry = 30;
	private const float TrailSpacing = 3.048f;
	private const float TrailFloor = 1.016f;

	private struct Record
	{
		public bool Live;
		public ulong Client;
		public Type05DirectorPhase Phase;
		public Type05DirectorPhase Before;
		public bool Released;
		public double PhaseSince;
		public double RestUntil;
		public double LastEncounter;
		public float Pressure;
		public float Intensity;
		public float Heat;
		public bool HasAnchor;
		public Type05Point Anchor;
		public double AnchorAt;
		public int ZoneFailures;
		public double ZoneFailureUntil;
	}

	private struct Trail
	{
		public Type05Point Point;
		public ulong Owner;
		public double Stored;
		public double Due;
	}

	private readonly Record[] _records;
	private readonly Trail[] _trails = new Trail[TrailCapacity];
	private double _tickAt;
	private double _pursueAt;
	private double _busyAt = double.NegativeInfinity;
	private double _escapeAt;
	private bool _reliefPending;

	public Type05DirectorMind(int slots)
	{
		Slots = slots;
		_records = new Record[slots];
	}

	public int Slots { get; private set; }

	/// <summary>The time of the next hint attempt.</summary>
	public double NextHint { get; private set; }

	public void Start(double now)
	{
		_tickAt = now;
		_pursueAt = now;
		NextHint = now + FirstHintSeconds;
	}

	/// <summary>Forgets records, trails, relief and withdrawal.</summary>
	public void Clear()
	{
		Array.Clear(_records, 0, _records.Length);
		TrailCount = 0;
		OrphanedTrails = 0;
		Escapes = 0;
		FailedAttempts = 0;
		_reliefPending = false;
		PendingRelief = 0;
		PendingReliefBegun = false;
		ReliefBegun = false;
		ReliefUntil = 0;
		WithdrawalUntil = 0;
		_busyAt = double.NegativeInfinity;
	}

	// Records.

	public Type05DirectorTrack Track(int slot, bool present, ulong clientId, double now)
	{
		ref Record r = ref _records[slot];
		OrphanedTrails = 0;
		if (r.Live && (!present || r.Client != clientId))
		{
			OrphanedTrails = Orphan(r.Client);
			r = default;
			if (!present)
			{
				return Type05DirectorTrack.Removed;
			}
			Create(ref r, clientId, now);
			return Type05DirectorTrack.Replaced;
		}
		if (!present || r.Live)
		{
			return Type05DirectorTrack.None;
		}
		Create(ref r, clientId, now);
		return Type05DirectorTrack.Created;
	}

	private static void Create(ref Record r, ulong clientId, double now)
	{
		r.Live = true;
		r.Client = clientId;
		r.PhaseSince = now;
		r.LastEncounter = now;
	}

	public bool Has(int slot) => (uint)slot < (uint)_records.Length && _records[slot].Live;

	/// <summary>The client of the slot's record, or ulong.MaxValue without one.</summary>
	public ulong Client(int slot) => Has(slot) ? _records[slot].Client : ulong.MaxValue;

	/// <summary>The slot whose record holds the client, or -1.</summary>
	public int SlotOf(ulong clientId)
	{
		for (int i = 0; i < _records.Length; i++)
		{
			if (_records[i].Live && _records[i].Client == clientId)
			{
				return i;
			}
		}
		return -1;
	}

	public void Tick(double now, int strength, Type05DirectorInput[] inputs, Random random)
	{
		Type05DirectorProfile profile = Type05DirectorTuning.Profile(strength);
		double dt = Math.Clamp(now - _tickAt, 0, 5);
		_tickAt = now;
		for (int i = 0; i < _records.Length; i++)
		{
			ref Record r = ref _records[i];
			r.Before = r.Phase;
			r.Released = false;
			if (!r.Live)
			{
				continue;
			}
			Type05DirectorInput input = inputs[i];
			// Engagement presses hardest, then sight, then a robot merely close by.
			float intensity = !input.Valid ? 0f : input.Engaged ? 1f : input.Visible ? 0.6f
				: Math.Max(0f, 0.4f * (1f - input.RobotDistance / NearMetres));
			r.Intensity = intensity;
			r.Heat += (intensity - r.Heat) * (float)Math.Min(1, dt / HeatSeconds);
			r.HasAnchor &= now - r.AnchorAt <= AnchorSeconds;
			if (intensity > 0f)
			{
				r.LastEncounter = now;
				r.Pressure += intensity * PressureGain * (float)dt;
			}
			else
			{
				r.Pressure = Math.Max(0f, r.Pressure - PressureFall * (float)dt);
			}
			switch (r.Phase)
			{
				case Type05DirectorPhase.Build when intensity > 0f:
					Enter(ref r, Type05DirectorPhase.Pressure, now);
					break;
				case Type05DirectorPhase.Pressure when r.Pressure >= profile.Release || now - r.PhaseSince >= profile.PressureSeconds:
					Enter(ref r, Type05DirectorPhase.Release, now);
					r.Released = true;
					break;
				case Type05DirectorPhase.Pressure when r.Pressure <= 0f:
					Enter(ref r, Type05DirectorPhase.Build, now);
					break;
				case Type05DirectorPhase.Release when intensity <= 0f:
					Enter(ref r, Type05DirectorPhase.Rest, now);
					r.RestUntil = now + profile.RestMin + random.NextDouble() * (profile.RestMax - profile.RestMin);
					break;
				case Type05DirectorPhase.Rest when now >= r.RestUntil:
					Enter(ref r, Type05DirectorPhase.Build, now);
					r.Pressure = 0f;
					break;
			}
		}
	}

	private static void Enter(ref Record r, Type05DirectorPhase phase, double now)
	{
		r.Phase = phase;
		r.PhaseSince = now;
	}

	public Type05DirectorPhase Phase(int slot) => _records[slot].Phase;

	/// <summary>The slot's phase before the last Tick.</summary>
	public Type05DirectorPhase PhaseBefore(int slot) => _records[slot].Before;

	/// <summary>True when the last Tick moved the slot into Release.</summary>
	public bool EnteredRelease(int slot) => _records[slot].Released;

	public float Pressure(int slot) => _records[slot].Pressure;

	public float Intensity(int slot) => _records[slot].Intensity;

	public float Heat(int slot) => _records[slot].Heat;

	public double RestUntil(int slot) => _records[slot].RestUntil;

	public double LastEncounter(int slot) => _records[slot].LastEncounter;

	/// <summary>Where the player was last heard, while that is fresh.</summary>
	public bool TryGetAnchor(int slot, out Type05Point anchor)
	{
		anchor = _records[slot].Anchor;
		return Has(slot) && _records[slot].HasAnchor;
	}

	public void Stimulus(double now)
	{
		_busyAt = now;
	}

	public void Noise(int slot, ulong clientId, Type05RangeKind kind, float range, Type05Point position, double now)
	{
		if (!Has(slot) || _records[slot].Client != clientId)
		{
			return;
		}
		ref Record r = ref _records[slot];
		r.HasAnchor = true;
		r.Anchor = position;
		r.AnchorAt = now;
		// Louder noises, heard farther, heat the player more.
		r.Heat = Math.Min(1f, r.Heat + range / 200f);
	}

	public void Escaped(double now, bool counted)
	{
		if (counted)
		{
			Escapes++;
			_escapeAt = now;
		}
	}

	public int Escapes { get; private set; }

	// Relief.

	public void Pursue(double now, bool adaptive, in Type05DirectorPursuit pursuit, float reliefSeconds)
	{
		// The pressure stays readable for the relief log until the next call.
		if (ReliefBegun)
		{
			PendingRelief = 0;
		}
		PendingReliefBegun = false;
		ReliefBegun = false;
		double dt = Math.Clamp(now - _pursueAt, 0, 5);
		_pursueAt = now;
		if (!pursuit.Available)
		{
			_busyAt = now;
		}
		if (pursuit.Pursuing)
		{
			PendingRelief += pursuit.Rate * dt;
			if (!_reliefPending && PendingRelief >= ReliefThreshold)
			{
				_reliefPending = PendingReliefBegun = true;
			}
		}
		else if (_reliefPending)
		{
			// A real investigation still follows the player, so relief waits for it.
			if (!pursuit.InvestigatingReal)
			{
				_reliefPending = false;
				ReliefBegun = true;
				// Adaptive relief lasts longer after a harder pursuit, up to twice the setting.
				ReliefUntil = now + reliefSeconds * (adaptive ? Math.Min(2.0, PendingRelief / ReliefThreshold) : 1.0);
			}
		}
		else
		{
			PendingRelief = Math.Max(0, PendingRelief - dt);
		}
	}

	/// <summary>True when the last Pursue started pending relief.</summary>
	public bool PendingReliefBegun { get; private set; }

	public double PendingRelief { get; private set; }

	/// <summary>True when the last Pursue started relief.</summary>
	public bool ReliefBegun { get; private set; }

	public double ReliefUntil { get; private set; }

	public bool Relieved(double now) => now < ReliefUntil;

	/// <summary>True once the robot has gone a while with no stimulus and nothing in hand.</summary>
	public bool Quiet(double now) => now - _busyAt >= QuietSeconds;

	// Hints.

	/// <summary>The slot to hint at, or -1; tried slots are skipped.</summary>
	public int Select(double now, bool adaptive, bool[] selectable, bool[] tried)
	{
		// Only players left alone (Build) are hinted at; the one quiet longest goes first, and
		// adaptively a heated player counts as quiet for longer.
		int best = -1;
		double bestScore = double.NegativeInfinity;
		for (int i = 0; i < _records.Length; i++)
		{
			ref Record r = ref _records[i];
			if (!r.Live || !selectable[i] || tried[i] || r.Phase != Type05DirectorPhase.Build || now < r.ZoneFailureUntil)
			{
				continue;
			}
			double score = (now - r.LastEncounter) * (adaptive ? 1 + r.Heat : 1);
			if (score > bestScore)
			{
				best = i;
				bestScore = score;
			}
		}
		return best;
	}

	public void NoPlayer(double now)
	{
		NextHint = now + NoPlayerRetry;
	}

	/// <summary>
	/// Centres the zone on the player's fresh noise when it is near them, otherwise on the grid
	/// cell the player stands in, so a hint gives away the area and never the spot.
	/// </summary>
	public void Zone(int slot, Type05Point feet, double now, float radius, int strength, bool adaptive, out Type05DirectorZone zone)
	{
		ref Record r = ref _records[slot];
		float size = radius * Type05DirectorTuning.Profile(strength).Reach * (1f + 0.25f * r.ZoneFailures);
		if (adaptive && Escapes > 0 && now - _escapeAt < EscapeMemory)
		{
			size /= 1f + 0.15f * Escapes;
		}
		zone.Radius = size;
		zone.FromNoise = r.HasAnchor && Type05Point.PlanarDistance(r.Anchor, feet) <= size;
		zone.Anchor = zone.FromNoise ? r.Anchor : new Type05Point(
			(float)Math.Round(feet.X / size) * size, feet.Y, (float)Math.Round(feet.Z / size) * size);
	}

	public void ZoneFailed(int slot, double now)
	{
		ref Record r = ref _records[slot];
		r.ZoneFailures++;
		r.ZoneFailureUntil = now + Math.Min(60.0, 15.0 * r.ZoneFailures);
	}

	public int ZoneFailures(int slot) => _records[slot].ZoneFailures;

	public double ZoneFailureUntil(int slot) => _records[slot].ZoneFailureUntil;

	/// <summary>A hint counts as an encounter, so the next pick moves on to another player.</summary>
	public void Assigned(int slot, double now, float interval, int strength)
	{
		_records[slot].LastEncounter = now;
		NextHint = now + interval * Type05DirectorTuning.Profile(strength).Interval;
	}

	public void HintBegun(int slot, double now)
	{
		_records[slot].ZoneFailures = 0;
		FailedAttempts = 0;
	}

	public void AttemptsFailed(double now)
	{
		FailedAttempts++;
		NextHint = now + Math.Min(30.0, 5.0 * FailedAttempts);
	}

	public int FailedAttempts { get; private set; }

	// Withdrawal.

	public void BeginWithdrawal(Type05Point from, double until)
	{
		WithdrawalFrom = from;
		WithdrawalUntil = until;
	}

	public bool WithdrawalActive(double now) => now < WithdrawalUntil;

	public Type05Point WithdrawalFrom { get; private set; }

	public double WithdrawalUntil { get; private set; }

	// Cold trails, kept oldest first.

	public int TrailCount { get; private set; }

	/// <summary>Trails whose owner's record went in the last Track.</summary>
	public int OrphanedTrails { get; private set; }

	private int Orphan(ulong client)
	{
		int count = 0;
		for (int i = 0; i < TrailCount; i++)
		{
			if (_trails[i].Owner == client)
			{
				_trails[i].Owner = ulong.MaxValue;
				count++;
			}
		}
		return count;
	}

	/// <summary>False when a duplicate is refused; evicted is true when the oldest trail made room.</summary>
	public bool RecordTrail(Type05Point point, ulong owner, double now, double random, out bool evicted)
	{
		evicted = false;
		for (int i = 0; i < TrailCount; i++)
		{
			if (Type05Point.PlanarDistance(_trails[i].Point, point) < TrailSpacing
				&& Math.Abs(_trails[i].Point.Y - point.Y) < TrailFloor)
			{
				return false;
			}
		}
		if (TrailCount == TrailCapacity)
		{
			RemoveTrail(0);
			evicted = true;
		}
		_trails[TrailCount++] = new Trail
		{
			Point = point,
			Owner = owner,
			Stored = now,
			Due = now + TrailDelayMin + random * TrailDelaySpan,
		};
		return true;
	}

	private void RemoveTrail(int trail)
	{
		TrailCount--;
		Array.Copy(_trails, trail + 1, _trails, trail, TrailCount - trail);
	}

	/// <summary>Drops expired trails and returns how many.</summary>
	public int ExpireTrails(double now)
	{
		int expired = 0;
		for (int i = TrailCount - 1; i >= 0; i--)
		{
			if (now - _trails[i].Stored >= TrailLifetime)
			{
				RemoveTrail(i);
				expired++;
			}
		}
		return expired;
	}

	/// <summary>The trail to revisit, or -1; deferred counts due trails held back for their owner.</summary>
	public int DueTrail(double now, out int deferred)
	{
		// The earliest due trail goes first. A trail whose owner is still under pressure, in
		// release or at rest waits until that player is left alone again.
		deferred = 0;
		int best = -1;
		for (int i = 0; i < TrailCount; i++)
		{
			if (_trails[i].Due > now)
			{
				continue;
			}
			int slot = SlotOf(_trails[i].Owner);
			if (slot >= 0 && _records[slot].Phase != Type05DirectorPhase.Build)
			{
				deferred++;
			}
			else if (best < 0 || _trails[i].Due < _trails[best].Due)
			{
				best = i;
			}
		}
		return best;
	}

	public Type05Point TrailPoint(int trail) => _trails[trail].Point;

	public ulong TrailOwner(int trail) => _trails[trail].Owner;

	public double TrailDue(int trail) => _trails[trail].Due;

	public void TrailAccepted(int trail)
	{
		RemoveTrail(trail);
	}

	public void TrailFailed(int trail, double now)
	{
		_trails[trail].Due = now + TrailRetry;
	}

	public void RevisitBegun(double now, float interval)
	{
		NextHint = now + interval;
	}
}
