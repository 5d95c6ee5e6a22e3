/*
 * Keeps the loudest noise offered so far, with its range, distance and wall flag; while active, an
 * equal or louder noise replaces it and a quieter one is refused.
 */
namespace BrataVex;

internal struct Type05PendingNoise
{
	public bool Active;

	public Type05Noise Noise;

	public float Range;

	public float Distance;

	public bool Wall;

	public static bool Offer(ref Type05PendingNoise pending, in Type05Noise noise, float range, float distance, bool wall)
	{
		if (pending.Active && noise.Loudness < pending.Noise.Loudness)
		{
			return false;
		}
		pending.Active = true;
		pending.Noise = noise;
		pending.Range = range;
		pending.Distance = distance;
		pending.Wall = wall;
		return true;
	}
}
