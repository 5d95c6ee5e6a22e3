using System;

namespace BrataVex;

/// <summary>
/// The robot's temper from its reactor damage, and what it keeps about players: encounters and
/// attacks per slot, the recognition of a player met before, and where a chased player was last seen.
/// </summary>
internal sealed class Type05Personality
{
	private const float CalmCadence = 0.2f;

	private const float AngryCadence = 0.1f;

	/// <summary>A full temper needs 40% less sight to react.</summary>
	private const float AngryThresholdShare = 0.6f;

	private const float TemperChase = 0.2f;

	private const float AngryListenShare = 0.5f;

	/// <summary>Sightings closer together than this are one encounter.</summary>
	private const double EncounterGapSeconds = 20.0;

	private const double RecognitionSeconds = 8.0;

	private const double CueCooldownSeconds = 20.0;

	private const double ImpactMemorySeconds = 60.0;

	private const float RecognizedSelection = 0.8f;

	private const float AttackerSelection = 0.7f;

	private static readonly float EscapeAreaRadius = Type05BodyTuning.Metres(200f);

	private static readonly float EscapeAreaRise = Type05BodyTuning.Metres(48f);

	private struct Person
	{
		public bool Known;
		public ulong ClientId;
		public int Encounters;
		public double SeenAt;
		public int Attacks;
		public double ImpactAt;
	}

	private Person[] _people = new Person[4];

	private int _recognizedSlot = -1;

	private ulong _recognizedClient;

	private double _cueAt = double.NegativeInfinity;

	private bool _watching;

	private int _watchSlot;

	private Type05Point _watchFeet;

	private double _watchAt;


	public double RecognizedUntil { get; private set; }

	/// <summary>0 undamaged to 1 with the reactor spent.</summary>
	public static float Temper(float reactorHealth, float reactorMax)
	{
		if (!(reactorMax > 0f))
		{
			return 0f;
		}
		return Math.Clamp(1f - reactorHealth / reactorMax, 0f, 1f);
	}

	public static float CadenceSeconds(float temper)
	{
		return Type05Sight.Lerp(CalmCadence, AngryCadence, temper);
	}

	public static float SightThreshold(float threshold, float temper)
	{
		return threshold * Type05Sight.Lerp(1f, AngryThresholdShare, temper);
	}

	public static float ChaseFactor(float temper, bool recognized)
	{
		return (recognized ? Type05HuntTuning.ChaseFactor : 1f) * (1f + TemperChase * Math.Clamp(temper, 0f, 1f));
	}

	/// <summary>The setting, kept in its range, and cut by up to half as the temper rises.</summary>
	public static float ListenSeconds(float seconds, float temper)
	{
		float clamped = Math.Clamp(seconds, Type05HuntTuning.MinPersonalityListenSeconds, Type05HuntTuning.MaxPersonalityListenSeconds);
		return clamped * Type05Sight.Lerp(1f, AngryListenShare, temper);
	}

	/// <summary>Keeps the last place a chased player was seen, for LearnEscape.</summary>
	public void Watch(int slot, ulong clientId, Type05Point feet, double now)
	{
		_watching = true;
		_watchSlot = slot;
		_watchFeet = feet;
		_watchAt = now;
	}

	public bool Recognized(int slot, ulong clientId, double now)
	{
		return slot == _recognizedSlot && clientId == _recognizedClient && now < RecognizedUntil;
	}

	/// <summary>
	/// Counts the sighting. A player met in an earlier encounter, or one who hit the robot lately, is
	/// recognized for a while. Fresh: the recognition starts now and its cue is due.
	/// </summary>
	public bool Sighted(int slot, ulong clientId, double now, out bool fresh)
	{
		fresh = false;
		ref Person person = ref PersonAt(slot, clientId);
		if (!(now - person.SeenAt <= EncounterGapSeconds))
		{
			person.Encounters++;
		}
		person.SeenAt = now;
		if (person.Encounters < 2 && !Attacked(in person, now))
		{
			return false;
		}
		fresh = !Recognized(slot, clientId, now) && now >= _cueAt;
		if (fresh)
		{
			_cueAt = now + CueCooldownSeconds;
		}
		_recognizedSlot = slot;
		_recognizedClient = clientId;
		RecognizedUntil = now + RecognitionSeconds;
		return true;
	}

	/// <summary>Counts an attack by the player; attacks older than a minute are forgotten.</summary>
	public int Impact(int slot, ulong clientId, double now)
	{
		ref Person person = ref PersonAt(slot, clientId);
		if (!Attacked(in person, now))
		{
			person.Attacks = 0;
		}
		person.Attacks++;
		person.ImpactAt = now;
		return person.Attacks;
	}

	/// <summary>Below 1 for a player the robot prefers: a recent attacker, a recognized player.</summary>
	public float SelectionFactor(int slot, ulong clientId, double now)
	{
		if (slot >= _people.Length || !_people[slot].Known || _people[slot].ClientId != clientId)
		{
			return 1f;
		}
		return (Attacked(in _people[slot], now) ? AttackerSelection : 1f) * (Recognized(slot, clientId, now) ? RecognizedSelection : 1f);
	}

	/// <summary>
	/// After a chase, true when the player was watched within the fresh time and a search area lies
	/// near where they were last seen.
	/// </summary>
	public bool LearnEscape(IType05SearchWorld world, double now)
	{
		if (!_watching || now - _watchAt > Type05HuntTuning.FreshSeconds)
		{
			return false;
		}
		_watching = false;
		return world.NearestArea(_watchFeet, EscapeAreaRadius, EscapeAreaRise) >= 0;
	}

	public void EndRecognition()
	{
		_recognizedSlot = -1;
		RecognizedUntil = 0.0;
	}

	public void Forget(int slot)
	{
		if (slot < _people.Length)
		{
			_people[slot] = default(Person);
		}
		if (slot == _recognizedSlot)
		{
			EndRecognition();
		}
		_watching &= slot != _watchSlot;
	}

	/// <summary>Ends what the robot is doing now; encounters, attacks and escapes are kept.</summary>
	public void ClearAction()
	{
		EndRecognition();
		_watching = false;
	}

	public void Clear()
	{
		ClearAction();
		Array.Clear(_people, 0, _people.Length);
		_cueAt = double.NegativeInfinity;
	}

	private static bool Attacked(in Person person, double now)
	{
		return person.Attacks > 0 && now - person.ImpactAt <= ImpactMemorySeconds;
	}

	private ref Person PersonAt(int slot, ulong clientId)
	{
		if (slot >= _people.Length)
		{
			Array.Resize(ref _people, Math.Max(slot + 1, _people.Length * 2));
		}
		ref Person person = ref _people[slot];
		if (!person.Known || person.ClientId != clientId)
		{
			person = new Person { Known = true, ClientId = clientId, SeenAt = double.NegativeInfinity, ImpactAt = double.NegativeInfinity };
		}
		return ref person;
	}
}
