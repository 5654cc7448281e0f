namespace Garrovan.Game.Client.Building
{
    using Garrovan.Game.Client.Application.Composition;
    using Garrovan.Game.UI.Navigation;
    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>
    /// Placement of one chosen object in front of the local player: Hub until an object is chosen,
    /// then Placing until the placement is confirmed (Enter) or cancelled (Esc, the back of its
    /// router layer, open while Placing).
    /// </summary>
    public sealed class BuildPlacementController : MonoBehaviour
    {
        /// <summary>
        /// Metres in front of the local player where the chosen object is placed.
        /// </summary>
        private const float PlacementDistance = 3f;

        private IRuntimeWorldApplicationPort world;
        private UiLayerHandle placingLayer;

        /// <summary>Placing while an object is chosen, Hub otherwise.</summary>
        public BuildMode Mode => this.Selected != null ? BuildMode.Placing : BuildMode.Hub;

        public BuildObjectDefinition Selected { get; private set; }

        public Vector3 PlacementPosition { get; private set; }

        public Quaternion PlacementRotation { get; private set; } = Quaternion.identity;

        public LocalBuildPlacementGateway Gateway { get; private set; }

        public void Configure(LocalBuildPlacementGateway gateway)
        {
            this.Gateway = gateway;
        }

        /// <summary>
        /// The world gives the local player the placement point is measured from; null until the
        /// world is known.
        /// </summary>
        public void Initialize(IRuntimeWorldApplicationPort world)
        {
            this.world = world;
        }

        /// <summary>
        /// Enters Placing with the given object; false, staying in Hub, while there is no local
        /// player to place in front of.
        /// </summary>
        public bool BeginPlacement(BuildObjectDefinition definition)
        {
            if (definition == null || !this.UpdatePlacementPoint())
            {
                return false;
            }

            this.Selected = definition;
            UiScreenRouter.Open(this.placingLayer.Id);
            return true;
        }

        /// <summary>
        /// Places the chosen object through the gateway at the current placement point and returns
        /// to Hub; null when nothing is being placed.
        /// </summary>
        public Transform ConfirmPlacement()
        {
            if (this.Mode != BuildMode.Placing)
            {
                return null;
            }

            this.UpdatePlacementPoint();
            var placed = this.Gateway.Place(this.Selected, this.PlacementPosition, this.PlacementRotation);
            this.CancelPlacement();
            return placed;
        }

        public void CancelPlacement()
        {
            this.Selected = null;
            UiScreenRouter.Close(this.placingLayer.Id);
        }

        private void Awake()
        {
            // Sets no input block and keeps the cursor (an open layer still puts the input context
            // in Menu); back (Esc) cancels the placement instead of opening the pause menu.
            this.placingLayer = UiScreenRouter.Register(
                "build.placing",
                new UiLayerOptions(
                    blockGameplayInput: false,
                    showCursor: false,
                    exclusive: false,
                    closeOnBack: true,
                    pauseGame: false),
                this.SetPlacingVisible,
                this.CancelPlacement);
        }

        private void OnDestroy()
        {
            this.placingLayer?.Dispose();
        }

        /// <summary>
        /// The router hiding the layer (a full-screen menu over it, a scene reset) ends the
        /// placement too.
        /// </summary>
        private void SetPlacingVisible(bool visible)
        {
            if (!visible && this.Mode == BuildMode.Placing)
            {
                this.CancelPlacement();
            }
        }

        private void Update()
        {
            if (this.Mode != BuildMode.Placing)
            {
                return;
            }

            // The point follows the player while the placement waits.
            this.UpdatePlacementPoint();
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            if (keyboard[Key.Enter].wasPressedThisFrame)
            {
                this.ConfirmPlacement();
            }
        }

        /// <summary>
        /// The point lies <see cref="PlacementDistance"/> ahead of the player at the player's
        /// height, the object facing the way the player looks.
        /// </summary>
        private bool UpdatePlacementPoint()
        {
            var player = this.world?.LocalPlayer;
            if (player == null)
            {
                return false;
            }

            var forward = player.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            this.PlacementPosition = player.position + (forward * PlacementDistance);
            this.PlacementRotation = Quaternion.LookRotation(forward);
            return true;
        }
    }
}
