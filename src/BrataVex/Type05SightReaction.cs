/*
 * The verdict on a player whose gauge reached SightThreshold; each value maps to a cue.
 */
namespace BrataVex;

internal enum Type05SightReaction
{
	Verify,
	Hunt,
	Search
}
