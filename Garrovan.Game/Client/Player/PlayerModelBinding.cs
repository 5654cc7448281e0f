/*
 * In Awake, records the renderers, LOD groups and first animator under the model root, including
 * inactive ones. ApplyRendererPolicy then pushes shadow, motion vector and offscreen skinning
 * settings onto the recorded renderers.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// The player's visible model: the renderers, LOD groups and animator under the presentation
    /// rig's model anchor (or under this object without a rig).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerModelBinding : MonoBehaviour
    {
        /// <summary>
        /// The arrays start empty, so reads before Awake return an empty array rather than null.
        /// </summary>
        private Renderer[] renderers = Array.Empty<Renderer>();
        private LODGroup[] lodGroups = Array.Empty<LODGroup>();
        private Animator animator;

        public event Action BindingChanged;

        public Animator Animator => animator;
        public LODGroup[] LodGroups => lodGroups;
        public Renderer[] Renderers => renderers;

        private void Awake()
        {
            Capture();
        }

        public void ApplyRendererPolicy(
            ShadowCastingMode shadowCastingMode,
            bool receiveShadows,
            MotionVectorGenerationMode motionVectors,
            bool updateSkinnedWhenOffscreen)
        {
            foreach (var renderer in renderers)
            {
                // Renderers destroyed since the capture are skipped.
                if (renderer == null) continue;
                renderer.shadowCastingMode = shadowCastingMode;
                renderer.receiveShadows = receiveShadows;
                renderer.motionVectorGenerationMode = motionVectors;
                // updateWhenOffscreen exists only on skinned renderers, so other renderers get
                // just the shared settings.
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    skinned.updateWhenOffscreen = updateSkinnedWhenOffscreen;
                }
            }
        }

        private void Capture()
        {
            var rig = GetComponent<PlayerPresentationRig>();
            // The root is chosen once, in Awake: a rig or model anchor added later is not picked
            // up, and the true argument includes inactive children.
            var root = rig != null && rig.ModelAnchor != null ? rig.ModelAnchor : transform;
            renderers = root.GetComponentsInChildren<Renderer>(true);
            lodGroups = root.GetComponentsInChildren<LODGroup>(true);
            animator = root.GetComponentInChildren<Animator>(true);
        }
    }
}
