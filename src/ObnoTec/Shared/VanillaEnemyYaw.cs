/*
 * By-reference access to EnemyAI's targetYRotation and previousYRotation fields through Harmony
 * field refs, each resolved once when the class initializes.
 */
using HarmonyLib;

namespace ObnoTec.Shared
{
    internal static class VanillaEnemyYaw
    {
        internal static readonly AccessTools.FieldRef<EnemyAI, float> Target =
            AccessTools.FieldRefAccess<EnemyAI, float>("targetYRotation");

        internal static readonly AccessTools.FieldRef<EnemyAI, float> Previous =
            AccessTools.FieldRefAccess<EnemyAI, float>("previousYRotation");
    }
}
