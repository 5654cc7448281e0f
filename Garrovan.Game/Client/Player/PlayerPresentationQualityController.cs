/*
 * Picks the mobile or desktop profile from Application.isMobilePlatform and applies it to the
 * current player model. Renderer shadow, motion-vector and offscreen-skinning policy go through
 * the model binding, the culling mode goes onto its animator, and a multiplier goes onto the
 * transition heights of its first LOD group. The multiplier is applied to captured unscaled
 * heights rather than the current ones, so reapplying the profile does not compound. When the
 * binding reports a new model, the baseline is recaptured and the whole profile is applied again.
 */
using System;
using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Applies view-distance based optimization without touching deterministic simulation.
    /// These settings lower render throughput and CPU animation work only.
    /// </summary>
    [DefaultExecutionOrder(-150)]
    [DisallowMultipleComponent]
    public sealed class PlayerPresentationQualityController : MonoBehaviour
    {
        [Serializable]
        private struct Profile
        {
            public UnityEngine.Rendering.ShadowCastingMode ShadowCastingMode;
            public bool ReceiveShadows;
            public MotionVectorGenerationMode MotionVectors;
            public AnimatorCullingMode AnimatorCullingMode;
            public bool UpdateSkinnedWhenOffscreen;
            [Min(0.1f)]
            public float LodBiasMultiplier;
        }

        [Header("Desktop")]
        [SerializeField]
        private Profile desktop = new Profile
        {
            ShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            ReceiveShadows = true,
            MotionVectors = MotionVectorGenerationMode.Object,
            AnimatorCullingMode = AnimatorCullingMode.CullUpdateTransforms,
            UpdateSkinnedWhenOffscreen = false,
            LodBiasMultiplier = 1f
        };

        [Header("Mobile")]
        [SerializeField]
        private Profile mobile = new Profile
        {
            ShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            ReceiveShadows = true,
            MotionVectors = MotionVectorGenerationMode.ForceNoMotion,
            AnimatorCullingMode = AnimatorCullingMode.CullCompletely,
            UpdateSkinnedWhenOffscreen = false,
            LodBiasMultiplier = 0.8f
        };

        [SerializeField]
        private PlayerModelBinding modelBinding;

        private LODGroup cachedLodGroup;
        private float[] baseLodSizes = Array.Empty<float>();

        private void Awake()
        {
            ResolveDependencies();
            if (modelBinding != null)
            {
                modelBinding.BindingChanged += OnBindingChanged;
            }
            CaptureLodBaseline();
            ApplyCurrentPlatformProfile();
        }

        private void OnDestroy()
        {
            if (modelBinding != null)
            {
                modelBinding.BindingChanged -= OnBindingChanged;
            }
        }

        public void ApplyCurrentPlatformProfile()
        {
            ResolveDependencies();
            // Without a model binding nothing is applied, the LOD change included.
            if (modelBinding == null) return;

            var profile = UnityEngine.Application.isMobilePlatform ? mobile : desktop;
            modelBinding.ApplyRendererPolicy(
                profile.ShadowCastingMode,
                profile.ReceiveShadows,
                profile.MotionVectors,
                profile.UpdateSkinnedWhenOffscreen);

            var animator = modelBinding.Animator;
            if (animator != null)
            {
                animator.cullingMode = profile.AnimatorCullingMode;
            }

            ApplyLodMultiplier(profile.LodBiasMultiplier);
        }

        private void OnBindingChanged()
        {
            CaptureLodBaseline();
            ApplyCurrentPlatformProfile();
        }

        private void ResolveDependencies()
        {
            if (modelBinding is null)
                modelBinding = GetComponent<PlayerModelBinding>();
        }

        private void CaptureLodBaseline()
        {
            cachedLodGroup = null;
            baseLodSizes = Array.Empty<float>();
            // Only the first LOD group of the model is scaled, and any others keep their authored
            // heights.
            if (modelBinding == null || modelBinding.LodGroups.Length == 0) return;

            cachedLodGroup = modelBinding.LodGroups[0];
            var lods = cachedLodGroup.GetLODs();
            baseLodSizes = new float[lods.Length];
            for (var i = 0; i < lods.Length; i++)
            {
                baseLodSizes[i] = lods[i].screenRelativeTransitionHeight;
            }
        }

        private void ApplyLodMultiplier(float multiplier)
        {
            if (cachedLodGroup == null || baseLodSizes.Length == 0) return;

            // The 0.1 floor matches the inspector minimum and keeps the heights from collapsing to
            // zero.
            multiplier = Mathf.Max(0.1f, multiplier);
            var lods = cachedLodGroup.GetLODs();
            // A changed LOD count means the group differs from the capture, so its current heights
            // become the new baseline before scaling.
            if (lods.Length != baseLodSizes.Length)
            {
                CaptureLodBaseline();
                lods = cachedLodGroup != null ? cachedLodGroup.GetLODs() : Array.Empty<LOD>();
            }

            for (var i = 0; i < lods.Length && i < baseLodSizes.Length; i++)
            {
                // Example: a baseline of 0.6 with the mobile multiplier 0.8 gives 0.48, and any
                // product above 1 is clamped to 1.
                lods[i].screenRelativeTransitionHeight = Mathf.Clamp01(baseLodSizes[i] * multiplier);
            }
            cachedLodGroup.SetLODs(lods);
            cachedLodGroup.RecalculateBounds();
        }
    }
}
