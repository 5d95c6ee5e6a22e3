/*
 * How TrackPlayer found a slot changed; Replaced means still present under another client.
 */
namespace BrataVex;

internal enum Type05SlotChange
{
	None,
	Arrived,
	Left,
	Replaced
}
