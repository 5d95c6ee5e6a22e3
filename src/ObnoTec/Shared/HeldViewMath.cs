using System;

namespace ObnoTec.Shared
{
    /// <summary>
    /// The plain math behind <see cref="PlayerLook"/>'s handling of a held player's view.
    /// </summary>
    internal static class HeldViewMath
    {
        /// <summary>
        /// Whether the camera's local offset from its sampled position shows it was moved by
        /// something other than the holder.
        /// </summary>
        internal static bool CameraMovedByAnotherOwner(float dx, float dy, float dz)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// An oldCameraUp value that differs from the current look, so the game sends the look
        /// again on its next change.
        /// </summary>
        internal static float StaleSentCameraUp(float sentYaw, float cameraUp, float bodyYaw)
        {
            throw new NotImplementedException();
        }
    }
}
