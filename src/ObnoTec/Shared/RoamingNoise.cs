using UnityEngine;

namespace ObnoTec.Shared;

// Turns "a noise happened" into "search this spot". NoiseMemory keeps the loudest fresh
// noise within hearing range; a reseed cooldown stops a lingering noise from dragging the
// creature back to the same spot every few seconds.
internal sealed class RoamingNoise
{
    private const float MinLoudness = 0.5f;

    private const float HearingRange = 20f;

    private const float MemorySeconds = 3f;

    private const float ReseedCooldownSeconds = 4f;

    private const int MaxRepeatsInOneSpot = 10;

    private readonly NoiseMemory _memory = new();

    private float _nextReseedTime;

    internal void Hear(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot,
        Vector3 listener)
    {
        // A noise repeated more than ten times in one spot is ignored, so a looping source cannot
        // keep drawing the creature.
        if (timesPlayedInOneSpot > MaxRepeatsInOneSpot)
        {
            return;
        }

        _memory.Record(noisePosition, noiseLoudness, MinLoudness, listener, HearingRange);
    }

    // True (and the spot) once the cooling-off is over and something was heard recently.
    // Starting to investigate starts the cooldown; a lingering noise cannot restart it.
    internal bool TryTakeReseed(out Vector3 noisePosition)
    {
        noisePosition = Vector3.zero;
        // Returns before touching the memory while cooling off.
        if (Time.time < _nextReseedTime)
        {
            return false;
        }

        if (!_memory.TryTake(MemorySeconds, out noisePosition))
        {
            return false;
        }

        _nextReseedTime = Time.time + ReseedCooldownSeconds;
        return true;
    }

    /// <summary>
    /// Only the memory is cleared; a running reseed cooldown still applies.
    /// </summary>
    internal void Clear() => _memory.Clear();
}
