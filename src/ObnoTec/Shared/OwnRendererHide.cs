using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Applies <see cref="RendererHide"/> to one player's two mesh renderers: the arms model
    /// (<c>thisPlayerModelArms</c>) is disabled, and the body model (<c>thisPlayerModel</c>) is
    /// switched to shadows only. <see cref="Restore"/> hands each back.
    /// </summary>
    internal struct OwnRendererHide
    {
        /// <summary>
        /// Each field records the renderer's prior state as an int: 1 or 0 for whether the arms
        /// were enabled, and the ShadowCastingMode value for the body.
        /// </summary>
        private RendererHide _arms;
        private RendererHide _body;

        internal void HideArms(PlayerControllerB player)
        {
            SkinnedMeshRenderer arms = player.thisPlayerModelArms;
            // The arms are written only when _arms.Hide returns true.
            if (arms != null && _arms.Hide(arms.enabled ? 1 : 0, 0))
            {
                arms.enabled = false;
            }
        }

        internal void HideBody(PlayerControllerB player)
        {
            SkinnedMeshRenderer body = player.thisPlayerModel;
            if (body != null &&
                _body.Hide((int)body.shadowCastingMode, (int)ShadowCastingMode.ShadowsOnly))
            {
                body.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        /// <summary>
        /// Releases both renderers; each is written back only when its <see cref="RendererHide"/>
        /// reports that it should be, which depends on <paramref name="othersOwnState"/>.
        /// </summary>
        internal void Restore(PlayerControllerB player, bool othersOwnState)
        {
            SkinnedMeshRenderer arms = player != null ? player.thisPlayerModelArms : null;
            // The RendererHide is released even when the player or renderer is gone, so its state
            // does not linger. Only the write is skipped in that case.
            if (_arms.Restore(othersOwnState, out int armsState) && arms != null)
            {
                arms.enabled = armsState != 0;
            }

            SkinnedMeshRenderer body = player != null ? player.thisPlayerModel : null;
            if (_body.Restore(othersOwnState, out int bodyState) && body != null)
            {
                body.shadowCastingMode = (ShadowCastingMode)bodyState;
            }
        }
    }
}
