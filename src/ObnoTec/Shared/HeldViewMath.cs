namespace ObnoTec.Shared
{
    /// <summary>
    /// The plain math behind <see cref="PlayerLook"/>'s handling of a held player's view.
    /// </summary>
    internal static class HeldViewMath
    {
        /// <summary>A camera moved less than this (1 cm) is taken to be where the holder left it.</summary>
        private const float MovedDistance = 0.01f;

        /// <summary>How far the stale value sits from the current look, in degrees.</summary>
        private const float StaleMargin = 10f;

        /// <summary>
        /// Whether the camera's local offset from its sampled position shows it was moved by
        /// something other than the holder.
        /// </summary>
        internal static bool CameraMovedByAnotherOwner(float dx, float dy, float dz)
        {
            return dx * dx + dy * dy + dz * dz > MovedDistance * MovedDistance;
        }

        /// <summary>
        /// An oldCameraUp value that differs from the current look, so the game sends the look
        /// again on its next change.
        /// </summary>
        internal static float StaleSentCameraUp(float sentYaw, float cameraUp, float bodyYaw)
        {
            // The sent look (oldCameraUp with the sent yaw) is set StaleMargin off the current
            // look (cameraUp with the body's yaw), whichever way the two are compared.
            return cameraUp + (bodyYaw - sentYaw) + StaleMargin;
        }
    }
}
