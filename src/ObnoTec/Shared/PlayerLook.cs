/*
 * Gets and sets the non-public look fields of PlayerControllerB through cached reflection, and
 * hands a saved look back to the player and its camera. CameraUpField and ResolveSentLookFields
 * each search for their fields on first use, remember the result even when nothing is found, and
 * warn once. Every reader and writer then returns false or does nothing while a field it needs is
 * absent, so a missing field disables only that feature.
 */
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Reads and writes a player's look pitch (<c>cameraUp</c>) and the related sent-look fields
    /// by reflection, resolving each field lazily and only once.
    /// </summary>
    internal static class PlayerLook
    {
        /// <summary>
        /// Covers public and non-public instance fields alike.
        /// </summary>
        private const BindingFlags AnyInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The FieldInfo is cached together with a flag, so a null result is remembered and never
        /// searched for or warned about again.
        /// </summary>
        private static FieldInfo _cameraUp;
        private static bool _cameraUpResolved;

        // Resolved lazily, so a missing field only disables the feature that needs it.
        private static FieldInfo _oldCameraUp;
        private static FieldInfo _previousYRot;
        /// <summary>
        /// Set once both sent-look fields have been searched for; they are always resolved
        /// together.
        /// </summary>
        private static bool _sentLookResolved;

        internal static Transform BodyOf(PlayerControllerB player)
        {
            // Falls back to the player's own transform when no separate body transform is
            // assigned.
            return player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
        }

        internal static bool CameraMovedByAnotherOwner(Transform camera, Vector3 sampleLocalPosition)
        {
            // Measures how far the camera's local position has moved from a sample taken earlier;
            // HeldViewMath decides whether that movement counts.
            Vector3 delta = camera.localPosition - sampleLocalPosition;
            return HeldViewMath.CameraMovedByAnotherOwner(delta.x, delta.y, delta.z);
        }

        internal static bool TryReadCameraUp(
            PlayerControllerB player, ManualLogSource log, out float cameraUp)
        {
            // The out value is 0 when the field is missing, so callers must check the return value
            // before using it.
            cameraUp = 0f;
            FieldInfo field = CameraUpField(log);
            if (field == null)
            {
                return false;
            }

            // This unboxing cast holds because FindFloatField only accepts fields of type float.
            cameraUp = (float)field.GetValue(player);
            return true;
        }

        internal static void WriteCameraUp(
            PlayerControllerB player, ManualLogSource log, float cameraUp)
        {
            FieldInfo field = CameraUpField(log);
            if (field != null)
            {
                field.SetValue(player, cameraUp);
            }
        }

        /// <summary>
        /// Writes the saved look back onto the player's pitch field and gameplay camera, and aligns
        /// an unparented smooth-look compass with the camera's rotation.
        /// </summary>
        internal static void HandBackPitch(
            PlayerControllerB player, ManualLogSource log,
            float cameraUp, float cameraLocalYaw, float cameraLocalRoll)
        {
            WriteCameraUp(player, log, cameraUp);
            if (player.gameplayCamera == null)
            {
                return;
            }

            Transform camera = player.gameplayCamera.transform;
            // The pitch goes on the local x angle, and the saved yaw and roll are kept, so the
            // camera matches the value just written to cameraUp.
            camera.localEulerAngles = new Vector3(cameraUp, cameraLocalYaw, cameraLocalRoll);

            Transform compass = player.smoothLookTurnCompass;
            // Only an unparented compass is realigned here.
            if (compass != null && compass.parent == null)
            {
                compass.rotation = camera.rotation;
            }
        }

        /// <summary>
        /// Rewrites the player's last sent pitch from the current look so that the next look change
        /// is sent. Skipped while the player has no body.
        /// </summary>
        internal static void InvalidateSentLook(PlayerControllerB player, ManualLogSource log)
        {
            // All three guards must pass; if any fails, the sent look is left untouched.
            if (player.thisPlayerBody == null || !ResolveSentLookFields(log)
                || !TryReadCameraUp(player, log, out float cameraUp))
            {
                return;
            }

            // previousYRot, the current pitch and the body's world yaw go to HeldViewMath, whose
            // result replaces oldCameraUp.
            float bodyYaw = (float)_previousYRot.GetValue(player);
            _oldCameraUp.SetValue(player, HeldViewMath.StaleSentCameraUp(
                bodyYaw, cameraUp, player.thisPlayerBody.eulerAngles.y));
        }

        private static FieldInfo CameraUpField(ManualLogSource log)
        {
            if (_cameraUpResolved)
            {
                return _cameraUp;
            }

            // The flag is set before the lookup, so a missing field is searched for and warned
            // about only once.
            _cameraUpResolved = true;
            _cameraUp = FindFloatField("cameraUp");
            if (_cameraUp == null)
            {
                log?.LogWarning("PlayerControllerB.cameraUp not found: a released player's " +
                                "look pitch resumes from vanilla's own value.");
            }

            return _cameraUp;
        }

        private static bool ResolveSentLookFields(ManualLogSource log)
        {
            if (!_sentLookResolved)
            {
                _sentLookResolved = true;
                _oldCameraUp = FindFloatField("oldCameraUp");
                _previousYRot = FindFloatField("previousYRot");
                // One warning covers both fields, since the feature needs both and either one
                // missing disables it.
                if (_oldCameraUp == null || _previousYRot == null)
                {
                    log?.LogWarning("PlayerControllerB.oldCameraUp or previousYRot not found: a " +
                                    "released player's kept view reaches other players on their " +
                                    "next look change.");
                }
            }

            // Success is checked on every call, because the flag only says a search happened, not
            // that it succeeded.
            return _oldCameraUp != null && _previousYRot != null;
        }

        private static FieldInfo FindFloatField(string name)
        {
            FieldInfo field = typeof(PlayerControllerB).GetField(name, AnyInstance);
            // A field with the right name but another type counts as missing, which keeps the
            // float casts in the readers from failing.
            return field != null && field.FieldType == typeof(float) ? field : null;
        }
    }
}
