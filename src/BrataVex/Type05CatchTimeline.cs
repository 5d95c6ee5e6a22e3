using System;

namespace BrataVex
{
    /// <summary>When each effect of one catch action happens, in seconds from the catch clip's start.</summary>
    internal sealed class Type05CatchTimeline
    {
        // Per action (Type05CatchAction order), in time order: each effect and the fraction of
        // the action's clip it falls at. A throw's damage lands with the victim, so no throw
        // has a Damage; a kill that is refused leaves the victim to the Release.
        private static readonly (Type05CatchEffect Effect, float At)[][] Marks =
        {
            Array.Empty<(Type05CatchEffect, float)>(),
            new[] { (Type05CatchEffect.Pickup, 0.25f), (Type05CatchEffect.Launch, 0.6f) },
            new[] { (Type05CatchEffect.Pickup, 0.3f), (Type05CatchEffect.Launch, 0.65f) },
            new[] { (Type05CatchEffect.Damage, 0.4f) },
            new[] { (Type05CatchEffect.Damage, 0.4f) },
            new[] { (Type05CatchEffect.Pickup, 0.2f), (Type05CatchEffect.Kill, 0.7f), (Type05CatchEffect.Release, 0.85f) },
        };

        private readonly float[] _times = new float[(int)Type05CatchEffect.Kill + 1];

        /// <summary>The action's effects in the order they fall due.</summary>
        internal Type05CatchEffect[] Order { get; }

        private Type05CatchTimeline(float length, (Type05CatchEffect Effect, float At)[] marks)
        {
            Array.Fill(_times, float.NaN);
            Order = new Type05CatchEffect[marks.Length];
            for (int i = 0; i < marks.Length; i++)
            {
                _times[(int)marks[i].Effect] = marks[i].At * length;
                Order[i] = marks[i].Effect;
            }
        }

        /// <summary>One timeline per catch action, indexed by the action, from the clip lengths.</summary>
        internal static Type05CatchTimeline[] Build(float[] clipLengths)
        {
            var timelines = new Type05CatchTimeline[Marks.Length];
            for (int i = 0; i < Marks.Length; i++)
            {
                timelines[i] = new Type05CatchTimeline(clipLengths[(int)Type05CatchRules.Clip((Type05CatchAction)i)], Marks[i]);
            }
            return timelines;
        }

        /// <summary>NaN for an effect the action does not have.</summary>
        public float TimeOf(Type05CatchEffect effect)
        {
            return _times[(int)effect];
        }
    }
}
