/*
 * A value key naming one run of a clip: the clip, the phase showing it and its start time, taken
 * from a Type05State by Of. Two keys match only when all three match, so the same clip started
 * again at a new time gives a new key.
 */
using System;

namespace BrataVex
{
    /// <summary>Identifies one clip run by clip, phase and start time.</summary>
    internal readonly struct Type05ClipKey : IEquatable<Type05ClipKey>
    {
        public readonly Type05Clip Clip;
        public readonly Type05Phase Phase;
        public readonly double Start;

        public Type05ClipKey(Type05Clip clip, Type05Phase phase, double start)
        {
            Clip = clip;
            Phase = phase;
            Start = start;
        }

        public static Type05ClipKey Of(in Type05State state)
        {
            return new Type05ClipKey((Type05Clip)state.Clip, state.Phase, state.ClipStartTime);
        }

        public bool Equals(Type05ClipKey other)
        {
            // Start.Equals, unlike ==, counts two NaN starts as equal, which keeps equality in
            // step with the hash.
            return Clip == other.Clip && Phase == other.Phase && Start.Equals(other.Start);
        }

        public override bool Equals(object obj)
        {
            return obj is Type05ClipKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (((int)Clip * 397) ^ (int)Phase) * 397 ^ Start.GetHashCode();
        }

        public static bool operator ==(Type05ClipKey left, Type05ClipKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Type05ClipKey left, Type05ClipKey right)
        {
            return !left.Equals(right);
        }
    }
}
