using System;

namespace BrataVex;

/// <summary>
/// Sight per player slot, the glimpse and noise investigation, and the verify scan. A tick runs
/// from BeginTick to EndTick.
/// </summary>
/// <remarks>
/// Each read slot with a clear line inside SightRange fills its gauge, faster when near, lit,
/// central, moving or standing tall; any other slot's gauge drains. From the glimpse level a
/// slot is glimpsed, at SightThreshold it gets a verdict (Type05Verify.Decide). One cue a tick:
/// a verdict before a glimpse, the nearest slot (distance times its DistanceFactor) first.
/// </remarks>
internal sealed class Type05SenseMind
{
	private const float FallPerSecond = 0.35f;

	/// <summary>Glimpses start at this share of SightThreshold.</summary>
	private const float GlimpseShare = 0.35f;

	private const float CentralAngle = 30f;

	private const double GlimpsePauseSeconds = 1.5;

	/// <summary>After an outcome from sight, the slot gives no verdict for this long.</summary>
	private const double GuardSeconds = 2.0;

	/// <summary>A late tick adds at most this much to a gauge.</summary>
	private const double MaxTickSeconds = 0.5;

	private struct Slot
	{
		public bool Present;
		public ulong ClientId;
		public bool HasLast;
		public Type05Point LastFeet;
		public double LastAt;
		public bool Read;
		public Type05SightSample Sample;
		public Type05Point Feet;
		public float FeetDistance;
		public float Gauge;
		public bool Rated;
		public float Rate;
		public bool Identified;
		public double GuardUntil;
	}

	private readonly Slot[] _slots;

	private Type05InvestigateState _investigate;

	private double _tickAt = double.NegativeInfinity;

	private double _tickSeconds;

	private double _nextTick = double.NegativeInfinity;

	private double _glimpseAt = double.NegativeInfinity;

	public Type05SenseMind(int slots)
	{
		_slots = new Slot[slots];
		Clear();
	}

	public int Slots => _slots.Length;

	public Type05SensesSettings Settings { get; set; }

	/// <summary>One factor per slot. The caller's array is kept, not copied.</summary>
	public float[] DistanceFactors { get; set; }

	public float CadenceSeconds { get; set; } = Type05Personality.CadenceSeconds(0f);

	public float SightThreshold { get; set; } = 1f;

	public bool RecentHunt { get; set; }

	public int ChasedSlot { get; set; }

	public bool Searching { get; set; }

	/// <summary>False while a player is chased; a glimpse is then refused.</summary>
	public bool RobotMayGlimpse { get; private set; }

	public bool Investigating => _investigate.Active;

	public Type05Point Clue => _investigate.Clue;

	public int ClueSlot { get; private set; }

	public Type05Point TurnTarget => _investigate.TurnTarget;

	public double StopUntil => _investigate.StopUntil;

	public bool Verifying { get; private set; }

	public int VerifySlot { get; private set; }

	public ulong VerifyClientId { get; private set; }

	public double VerifyStartTime { get; private set; }

	public Type05Point VerifyFeet { get; private set; }

	/// <summary>Dropped when the verified slot changes hands.</summary>
	public bool HoldsVerifyTarget { get; private set; }

	/// <summary>True once CadenceSeconds have passed since the last tick; the slots' reads restart.</summary>
	public bool BeginTick(double now)
	{
		if (now < _nextTick)
		{
			return false;
		}
		_nextTick = now + CadenceSeconds;
		_tickSeconds = double.IsNegativeInfinity(_tickAt) ? 0.0 : Math.Clamp(now - _tickAt, 0.0, MaxTickSeconds);
		_tickAt = now;
		for (int i = 0; i < _slots.Length; i++)
		{
			_slots[i].Read = false;
		}
		return true;
	}

	/// <summary>Moves every gauge and picks this tick's cue; slot is -1 with no cue.</summary>
	public Type05SenseCue EndTick(out int slot, out bool identify)
	{
		RobotMayGlimpse = ChasedSlot < 0;
		int verdict = -1, glimpse = -1;
		float glimpseLevel = GlimpseShare * SightThreshold;
		for (int i = 0; i < _slots.Length; i++)
		{
			ref Slot s = ref _slots[i];
			// Outside the eye's view only the chased player, whom the robot follows all around, is rated.
			s.Rated = s.Read && (s.Sample.EyeLineClear || s.Sample.CentreLineClear) && s.Sample.Distance <= Settings.SightRange
				&& (i == ChasedSlot || s.Sample.GazeAngle <= Type05SightObservation.ViewHalfAngle);
			s.Rate = s.Rated ? RiseRate(in s.Sample) : -FallPerSecond;
			s.Gauge = Math.Clamp(s.Gauge + s.Rate * (float)_tickSeconds, 0f, 1f);
			// Only a slot read this tick has fresh feet to act on; the chased one is the hunt's.
			if (!s.Rated || i == ChasedSlot || Verifying)
			{
				continue;
			}
			if (s.Gauge >= SightThreshold && _tickAt >= s.GuardUntil)
			{
				verdict = Nearer(verdict, i);
			}
			else if (s.Gauge >= glimpseLevel)
			{
				glimpse = Nearer(glimpse, i);
			}
		}
		identify = false;
		slot = verdict >= 0 ? verdict : glimpse;
		if (verdict >= 0)
		{
			return Type05Verify.Decide(_slots[verdict].FeetDistance, _slots[verdict].Identified, RecentHunt, Type05Sight.Visible(in _slots[verdict].Sample, Settings), out identify) switch
			{
				Type05SightReaction.Verify => Type05SenseCue.Scan,
				Type05SightReaction.Hunt => Type05SenseCue.Hunt,
				_ => Type05SenseCue.Search,
			};
		}
		if (glimpse < 0)
		{
			return Type05SenseCue.None;
		}
		if (!RobotMayGlimpse || _tickAt < _glimpseAt + GlimpsePauseSeconds)
		{
			return Type05SenseCue.GlimpseRefused;
		}
		_glimpseAt = _tickAt;
		return Type05SenseCue.Glimpse;
	}

	/// <summary>Arrived, Left or Replaced restart the slot's sight and identity.</summary>
	public Type05SlotChange TrackPlayer(int slot, bool controlled, bool dead, ulong clientId)
	{
		ref Slot s = ref _slots[slot];
		bool present = controlled && !dead;
		Type05SlotChange change = present == s.Present
			? (present && clientId != s.ClientId ? Type05SlotChange.Replaced : Type05SlotChange.None)
			: (present ? Type05SlotChange.Arrived : Type05SlotChange.Left);
		if (change == Type05SlotChange.None)
		{
			return change;
		}
		s = new Slot { Present = present, ClientId = clientId, GuardUntil = double.NegativeInfinity };
		if (Verifying && slot == VerifySlot)
		{
			HoldsVerifyTarget = false;
		}
		return change;
	}

	/// <summary>Planar speed since the slot's position a tick ago; the position is kept for the next.</summary>
	public bool TrySpeed(int slot, Type05Point feet, out float speed)
	{
		ref Slot s = ref _slots[slot];
		bool known = s.HasLast;
		speed = 0f;
		bool measured = known && Type05SightObservation.TryPlanarSpeed(s.LastFeet, s.LastAt, feet, _tickAt, out speed);
		s.HasLast = true;
		s.LastFeet = feet;
		s.LastAt = _tickAt;
		return measured;
	}

	/// <summary><paramref name="distance"/> is feet to feet.</summary>
	public bool Observe(int slot, in Type05SightSample sample, Type05Point feet, float distance)
	{
		if (!Type05SightObservation.Finite(feet) || !float.IsFinite(distance) || !float.IsFinite(sample.Distance))
		{
			return false;
		}
		ref Slot s = ref _slots[slot];
		s.Read = true;
		s.Sample = sample;
		s.Feet = feet;
		s.FeetDistance = distance;
		return true;
	}

	public bool Read(int slot) => _slots[slot].Read;

	public Type05SightSample Sample(int slot) => _slots[slot].Sample;

	public Type05Point Feet(int slot) => _slots[slot].Feet;

	public float FeetDistance(int slot) => _slots[slot].FeetDistance;

	/// <summary>ulong.MaxValue, the code's "no client", for a slot out of range.</summary>
	public ulong ClientId(int slot) => (uint)slot < (uint)_slots.Length ? _slots[slot].ClientId : ulong.MaxValue;

	public (float Value, bool Rated) Gauge(int slot) => (_slots[slot].Gauge, _slots[slot].Rated);

	public float Rate(int slot) => _slots[slot].Rate;

	public bool Central(int slot) => IsCentral(in _slots[slot].Sample);

	public bool Guarded(int slot) => (uint)slot < (uint)_slots.Length && _tickAt < _slots[slot].GuardUntil;

	public bool IsIdentified(int slot) => _slots[slot].Identified;

	public Type05ClueOffer OfferGlimpse(int slot, Type05Point clue, double now)
	{
		ClueSlot = slot;
		return Type05Investigate.OfferGlimpse(ref _investigate, clue, now);
	}

	public Type05ClueOffer OfferNoise(int slot, Type05Point clue, float loudness, double now)
	{
		var offer = Type05Investigate.OfferNoise(ref _investigate, clue, loudness, now);
		if (offer != Type05ClueOffer.Ignored)
		{
			ClueSlot = slot;
		}
		return offer;
	}

	/// <summary>A verify hears nothing; an investigation only as loud a noise as its own.</summary>
	public bool NoiseOutranked(float loudness)
	{
		return Verifying || (_investigate.Active && loudness < _investigate.Loudness);
	}

	public Type05InvestigateAction InvestigateStep(Type05Point robotFeet, float forwardX, float forwardZ, double now, bool routeEnded, out bool turnBody)
	{
		return Type05Investigate.Step(ref _investigate, robotFeet, forwardX, forwardZ, now, routeEnded, out turnBody);
	}

	/// <summary>Ends any investigation; the slot's client and feet are kept for the verdict.</summary>
	public void BeginVerify(int slot, double now)
	{
		_investigate = default(Type05InvestigateState);
		Verifying = true;
		HoldsVerifyTarget = true;
		VerifySlot = slot;
		VerifyClientId = _slots[slot].ClientId;
		VerifyFeet = _slots[slot].Feet;
		VerifyStartTime = now;
	}

	public Type05VerifyPhase VerifyPhase(double now, bool visible, bool held, out bool identify)
	{
		return Type05Verify.Phase(now - VerifyStartTime, visible, held, out identify);
	}

	/// <summary>A slot of -1 ends the running sense work with no player.</summary>
	public void Outcome(int slot, bool sightResult, bool identify)
	{
		_investigate = default(Type05InvestigateState);
		Verifying = false;
		HoldsVerifyTarget = false;
		Searching = false;
		if (slot < 0)
		{
			EndChase();
			return;
		}
		_slots[slot].Identified |= identify;
		if (sightResult)
		{
			_slots[slot].GuardUntil = _tickAt + GuardSeconds;
		}
	}

	public void EndChase()
	{
		ChasedSlot = -1;
	}

	/// <summary>Sight starts over; who holds each slot, and who is identified, is kept.</summary>
	public void ResetSight()
	{
		for (int i = 0; i < _slots.Length; i++)
		{
			ref Slot s = ref _slots[i];
			s = new Slot { Present = s.Present, ClientId = s.ClientId, Identified = s.Identified, GuardUntil = double.NegativeInfinity };
		}
		_tickAt = double.NegativeInfinity;
		_nextTick = double.NegativeInfinity;
		_glimpseAt = double.NegativeInfinity;
	}

	public void Clear()
	{
		Array.Clear(_slots, 0, _slots.Length);
		ResetSight();
		_investigate = default(Type05InvestigateState);
		Verifying = false;
		HoldsVerifyTarget = false;
		VerifySlot = -1;
		ClueSlot = -1;
		Searching = false;
		RecentHunt = false;
		EndChase();
	}

	/// <summary>
	/// Per second: 1.5 at the eye down to 0.25 at SightRange, times 0.3 in the dark up to 1 lit,
	/// 0.6 crouched, up to 1.5 for a player moving 5 m/s or more, 1.5 central, 2 when alert.
	/// </summary>
	private float RiseRate(in Type05SightSample sample)
	{
		float reach = Settings.SightRange > 0f ? sample.Distance / Settings.SightRange : 1f;
		float rate = Type05Sight.Lerp(1.5f, 0.25f, reach) * Type05Sight.Lerp(0.3f, 1f, sample.Lit)
			* (sample.Crouching ? 0.6f : 1f) * Type05Sight.Lerp(1f, 1.5f, sample.HorizontalSpeed / 5f)
			* (IsCentral(in sample) ? 1.5f : 1f);
		// Alert after a hunt or during a search.
		return RecentHunt || Searching ? rate * 2f : rate;
	}

	/// <summary>In front of both the head and the body.</summary>
	private static bool IsCentral(in Type05SightSample sample) => Math.Max(sample.GazeAngle, sample.BodyAngle) <= CentralAngle;

	private int Nearer(int best, int slot)
	{
		if (best < 0)
		{
			return slot;
		}
		return Weighted(slot) < Weighted(best) ? slot : best;
	}

	private float Weighted(int slot)
	{
		float[] factors = DistanceFactors;
		return _slots[slot].FeetDistance * (factors != null && slot < factors.Length ? factors[slot] : 1f);
	}
}
