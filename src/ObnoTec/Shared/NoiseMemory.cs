/*
 * Remembers one heard noise (where, how loud, when) that a caller can check by age and then
 * consume. Record filters each noise by occlusion, loudness and range, and shields a recent louder
 * noise from quieter ones.
 */
using UnityEngine;

namespace ObnoTec.Shared
{
    internal sealed class NoiseMemory
    {
        private const int RoomMask = 1 << 8;
        private const float LouderNoiseHoldSeconds = 1.5f;

        private Vector3 _position;
        private float _loudness;
        private float _heardAt;
        private bool _hasNoise;

        internal Vector3 Position => _position;
        internal float Loudness => _loudness;

        internal bool Record(
            Vector3 position, float loudness, float minLoudness, Vector3 listener, float maxRange)
        {
            float heard = loudness;
            // A hit on the mask between listener and source halves the loudness, so 0.8 becomes
            // 0.4 before the checks.
            if (Physics.Linecast(listener, position, RoomMask,
                QueryTriggerInteraction.Ignore))
            {
                heard *= 0.5f;
            }

            if (heard < minLoudness)
            {
                return false;
            }

            // Range scales with heard loudness: maxRange 20 at 0.5 gives 10 units, compared
            // squared.
            float range = maxRange * heard;
            Vector3 rough = position - listener;
            if (rough.sqrMagnitude > range * range)
            {
                return false;
            }

            float now = Time.time;
            // A quieter noise cannot replace one heard under 1.5 s ago; equal or louder always
            // replaces.
            if (_hasNoise && heard < _loudness && now - _heardAt < LouderNoiseHoldSeconds)
            {
                return false;
            }

            _position = position;
            _loudness = heard;
            _heardAt = now;
            _hasNoise = true;
            return true;
        }

        internal bool HasRecent(float maxAge)
        {
            return _hasNoise && Time.time - _heardAt <= maxAge;
        }

        internal bool TryTake(float maxAge, out Vector3 position)
        {
            bool recent = HasRecent(maxAge);
            position = recent ? _position : Vector3.zero;
            // Clears even a stale noise, so each noise is taken at most once.
            Clear();
            return recent;
        }

        internal void Clear()
        {
            _hasNoise = false;
            _loudness = 0f;
        }
    }
}
