/*
 * Switches the local player's view between first and third person by moving a camera target,
 * passing the mode to the follow camera's runtime settings and changing how the body renderers
 * draw. Awake and Configure find the camera target and record its third-person local position.
 * Configure must run before mode changes take effect, because SetMode ignores unforced calls until
 * then. Renderer enabled and shadow states are snapshotted at the first Configure and again
 * whenever the model binding reports a new model. Every presentation pass restores from that
 * snapshot rather than from the renderers' current values.
 */
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Player;
using Garrovan.Game.Client.Player.Presentation;
using UnityEngine;

namespace Garrovan.Game.Client.Player.Camera
{
    /// <summary>
    /// Keeps first/third-person presentation mutually exclusive from one owner.
    /// It never writes simulation, prediction, transport, or replication state.
    /// </summary>
    [DefaultExecutionOrder(-170)]
    [DisallowMultipleComponent]
    public sealed class PlayerCameraViewController : MonoBehaviour, ILocalPlayerOwnedBehaviour
    {
        [SerializeField, Min(0.5f)] private float firstPersonEyeHeight = 1.65f;

        private ThirdPersonCameraController orientation;
        private PlayerModelBinding modelBinding;
        private GameObject followCameraRoot;
        private Transform cameraTarget;
        /// <summary>
        /// Third-person local position of the camera target. Every mode change starts from it, so
        /// repeated toggles never drift.
        /// </summary>
        private Vector3 thirdPersonTargetLocalPosition;
        /// <summary>
        /// Starts empty, so a presentation pass before any capture changes no renderer.
        /// </summary>
        private RendererState[] rendererStates = System.Array.Empty<RendererState>();
        private bool configured;
        private PlayerCameraViewMode mode;
        public PlayerCameraViewMode Mode => mode;
        public bool IsFirstPerson => mode == PlayerCameraViewMode.FirstPerson;

        private void Awake()
        {
            orientation = GetComponent<ThirdPersonCameraController>();
            modelBinding = GetComponent<PlayerModelBinding>();
            // Without the orientation component the target falls back to a child named
            // PlayerCameraRoot. Either lookup may leave it null, and then the camera target is
            // simply never moved.
            cameraTarget = orientation != null ? orientation.CameraTarget : transform.Find("PlayerCameraRoot");
            if (cameraTarget != null)
            {
                thirdPersonTargetLocalPosition = cameraTarget.localPosition;
            }
            BindModelObserver();
        }

        private void OnDestroy()
        {
            if (modelBinding != null)
                modelBinding.BindingChanged -= OnModelBindingChanged;
        }

        public void Configure(GameObject followCamera, bool firstPersonByDefault)
        {
            followCameraRoot = followCamera;
            if (orientation is null) orientation = GetComponent<ThirdPersonCameraController>();
            if (modelBinding is null) modelBinding = GetComponent<PlayerModelBinding>();
            cameraTarget = orientation != null ? orientation.CameraTarget : cameraTarget;
            // The baseline is read only before the first Configure. On a later call the target may
            // already sit at first-person eye height, and recording that would make third person
            // use the eye height too.
            if (cameraTarget != null && !configured)
                thirdPersonTargetLocalPosition = cameraTarget.localPosition;
            BindModelObserver();
            // Likewise the renderer snapshot: taken in first person it would hold the hidden body.
            if (!configured) CaptureRendererState();
            configured = true;
            // Forcing applies the presentation even when the requested mode equals the current
            // field value, so the first Configure always positions the target and renderers.
            SetMode(firstPersonByDefault ? PlayerCameraViewMode.FirstPerson : PlayerCameraViewMode.ThirdPerson, force: true);
        }

        private void Update()
        {
            // The toggle-view key switches the view while gameplay has the input.
            if (GameKeyBindings.WasPressedThisFrame(GameBindingAction.ToggleView)) Toggle();
        }

        public void Toggle()
        {
            SetMode(IsFirstPerson ? PlayerCameraViewMode.ThirdPerson : PlayerCameraViewMode.FirstPerson);
        }

        public void SetMode(PlayerCameraViewMode value, bool force = false)
        {
            if (!configured && !force) return;
            // A repeated request for the current mode does nothing unless forced.
            if (!force && mode == value) return;
            mode = value;
            ApplyModePresentation();
        }

        /// <summary>
        /// Reapplies visual-only view settings after an external startup or scene wiring action changed them.
        /// </summary>
        public void ReapplyModePresentation()
        {
            if (configured) ApplyModePresentation();
        }

        private void ApplyModePresentation()
        {
            if (cameraTarget != null)
            {
                // Only Y is replaced, for example a baseline of (0, 1.4, -0.2) becomes (0, 1.65,
                // -0.2) in first person and returns to (0, 1.4, -0.2) in third person.
                var localPosition = thirdPersonTargetLocalPosition;
                if (IsFirstPerson)
                    localPosition.y = firstPersonEyeHeight;
                cameraTarget.localPosition = localPosition;
            }
            ThirdPersonCameraRuntimeSettings.ApplyViewMode(followCameraRoot, mode);
            ApplyLocalBodyPresentation();
        }

        private void BindModelObserver()
        {
            if (modelBinding == null) return;
            // Removing before adding keeps exactly one subscription, since both Awake and
            // Configure call this.
            modelBinding.BindingChanged -= OnModelBindingChanged;
            modelBinding.BindingChanged += OnModelBindingChanged;
        }

        private void OnModelBindingChanged()
        {
            // A new model brings a new renderer list, so the snapshot is retaken. Before Configure
            // only the snapshot is taken and nothing is applied.
            CaptureRendererState();
            if (configured) ApplyLocalBodyPresentation();
        }

        private void CaptureRendererState()
        {
            var renderers = modelBinding != null ? modelBinding.Renderers : System.Array.Empty<Renderer>();
            rendererStates = new RendererState[renderers.Length];
            for (var i = 0; i < renderers.Length; i += 1)
            {
                var renderer = renderers[i];
                rendererStates[i] = new RendererState
                {
                    Renderer = renderer,
                    Enabled = renderer != null && renderer.enabled,
                    ShadowMode = renderer != null
                        ? renderer.shadowCastingMode
                        : UnityEngine.Rendering.ShadowCastingMode.Off
                };
            }
        }

        private void ApplyLocalBodyPresentation()
        {
            for (var i = 0; i < rendererStates.Length; i += 1)
            {
                var state = rendererStates[i];
                var renderer = state.Renderer;
                if (renderer == null) continue;
                renderer.enabled = state.Enabled;
                // In first person an enabled body stays enabled but draws only its shadow, so the
                // camera does not see it while its shadow stays on the ground. Third person, or a
                // renderer captured as disabled, gets its captured shadow mode back.
                renderer.shadowCastingMode = IsFirstPerson && state.Enabled
                    ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                    : state.ShadowMode;
            }
        }

        private struct RendererState
        {
            public Renderer Renderer;
            public bool Enabled;
            public UnityEngine.Rendering.ShadowCastingMode ShadowMode;
        }
    }
}
