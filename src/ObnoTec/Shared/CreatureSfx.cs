using UnityEngine;

namespace ObnoTec.Shared;

/// <summary>Fills an enemy type's and its AI's creature sound slots.</summary>
internal static class CreatureSfx
{
    /// <summary>A null clip leaves that slot without a sound.</summary>
    internal static void Apply(EnemyType type, EnemyAI ai, AudioClip hitSfx, AudioClip deathSfx, AudioClip stunSfx)
    {
        type.hitBodySFX = hitSfx;
        type.stunSFX = stunSfx;
        ai.dieSFX = deathSfx;
    }
}
