/*
 * The one cue a sense tick yields; None when nothing qualifies, GlimpseRefused when a chase or
 * pause blocks a glimpse.
 */
namespace BrataVex;

internal enum Type05SenseCue
{
	None,
	Glimpse,
	GlimpseRefused,
	Scan,
	Hunt,
	Search
}
