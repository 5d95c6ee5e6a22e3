using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// Host side of the cues: draws each cue's random choices and numbers the events sent.
/// </summary>
internal sealed class Type05CueHost
{
	public Type05CueHost(Type05CueCatalogue catalogue, Random random)
	{
		throw new NotImplementedException();
	}

	/// <summary>False when the cue resolves to no leaves at this moment.</summary>
	public bool TryResolve(int cue, double now, List<Type05CueLeafChoice> leaves, out ushort seed)
	{
		throw new NotImplementedException();
	}

	public ulong NextEventId()
	{
		throw new NotImplementedException();
	}

	public void Reset()
	{
		throw new NotImplementedException();
	}
}
