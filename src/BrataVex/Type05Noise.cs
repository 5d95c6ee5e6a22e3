/*
 * Type05Noise is an immutable record of one noise event. The public constructor always leaves the
 * client unset, and FromClient returns a copy that carries a client id. Type05NoiseTable turns a
 * source and the player's stance into loudness, range kind and the extra flag. CanHear uses that
 * flag to discard extra noises when ExtraNoises is off, and loudness decides which noise wins in
 * the pending and investigation slots.
 */
namespace BrataVex;

internal readonly struct Type05Noise
{
	public readonly Type05NoiseSource Source;

	public readonly int Slot;

	public readonly Type05Point Position;

	public readonly float Loudness;

	public readonly Type05RangeKind Kind;

	public readonly bool Extra;

	public readonly bool HasClient;

	public readonly ulong ClientId;

	public Type05Noise(Type05NoiseSource source, int slot, Type05Point position, float loudness, Type05RangeKind kind, bool extra)
		: this(source, slot, position, loudness, kind, extra, hasClient: false, 0uL)
	{
	}

	private Type05Noise(Type05NoiseSource source, int slot, Type05Point position, float loudness, Type05RangeKind kind, bool extra, bool hasClient, ulong clientId)
	{
		Source = source;
		Slot = slot;
		Position = position;
		Loudness = loudness;
		Kind = kind;
		Extra = extra;
		HasClient = hasClient;
		ClientId = clientId;
	}

	/// <summary>
	/// Builds a new value and leaves this one unchanged.
	/// </summary>
	public Type05Noise FromClient(ulong clientId)
	{
		return new Type05Noise(Source, Slot, Position, Loudness, Kind, Extra, hasClient: true, clientId);
	}
}
internal static class Type05NoiseTable
{
	public static Type05Noise Describe(Type05NoiseSource source, int slot, Type05Point position, bool crouched, bool sprinting)
	{
		switch (source)
		{
		case Type05NoiseSource.Footstep:
		{
			// Crouching takes precedence over sprinting: 0.15 crouched, 1.2 sprinting, otherwise
			// 0.55.
			float loudness3 = (crouched ? 0.15f : (sprinting ? 1.2f : 0.55f));
			return new Type05Noise(source, slot, position, loudness3, Type05RangeKind.Sound, extra: false);
		}
		case Type05NoiseSource.HardLanding:
		{
			float loudness2 = (crouched ? 0.6f : 1f);
			return new Type05Noise(source, slot, position, loudness2, Type05RangeKind.Sound, extra: true);
		}
		case Type05NoiseSource.DroppedItem:
			return new Type05Noise(source, slot, position, 0.5f, Type05RangeKind.Sound, extra: true);
		case Type05NoiseSource.ShovelHit:
			return new Type05Noise(source, slot, position, 0.8f, Type05RangeKind.Sound, extra: false);
		case Type05NoiseSource.Shotgun:
			// Gunfire range is fixed by the settings, so a loudness of 2 matters only for priority
			// against other noises.
			return new Type05Noise(source, slot, position, 2f, Type05RangeKind.Gunfire, extra: false);
		case Type05NoiseSource.Explosion:
			return new Type05Noise(source, slot, position, 2f, Type05RangeKind.Gunfire, extra: false);
		case Type05NoiseSource.Flashlight:
			return new Type05Noise(source, slot, position, 0.4f, Type05RangeKind.Sound, extra: true);
		case Type05NoiseSource.Hit:
		case Type05NoiseSource.BodyImpact:
			return new Type05Noise(source, slot, position, 1.1f, Type05RangeKind.Sound, extra: false);
		default:
			// Any source not listed is treated as a voice at loudness 0.5.
			return new Type05Noise(source, slot, position, 0.5f, Type05RangeKind.Voice, extra: false);
		}
	}
}
