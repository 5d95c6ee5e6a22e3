using System;
using Dawn;

namespace BrataVex
{
    /// <summary>
    /// The enemy's spawn weight for Dawn: the per-moon and per-interior table scaled by the config
    /// multiplier, with the config's moon overrides. The callbacks are read on every ask.
    /// </summary>
    internal sealed class Type05SpawnWeights : IWeighted
    {
        private readonly Func<float> _multiplier;
        private readonly Func<string> _moonOverrides;
        private readonly Action<string> _warn;

        public Type05SpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> warn)
        {
            _multiplier = multiplier;
            _moonOverrides = moonOverrides;
            _warn = warn;
        }

        public int GetWeight(SpawnWeightContext context)
        {
            throw new NotImplementedException();
        }
    }
}
