/*
 * A bottom-anchored bar, bound to a placement controller, with an info line and confirm and cancel
 * buttons that call the controller. No other code shows or hides the bar: each LateUpdate matches
 * the canvas to whether the controller's mode is Placing. While placing, it rewrites the text from
 * the selected object and the placement position. Configure must run before the first LateUpdate,
 * which reads canvasRoot without checking it.
 */
namespace Garrovan.Game.Client.Building.UI
{
    using Garrovan.Game.Client;
    using Garrovan.Game.Localization;
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// The bar shown while an object is being placed: what is placed and where, with confirm and
    /// cancel buttons.
    /// </summary>
    public sealed class BuildPlacementHud : MonoBehaviour
    {
        private BuildPlacementController controller;
        private GameObject canvasRoot;
        private TMP_Text infoText;

        public void Configure(BuildPlacementController controller)
        {
            this.controller = controller;
            this.canvasRoot = new GameObject("BuildPlacementHudCanvas", typeof(RectTransform));
            this.canvasRoot.transform.SetParent(this.transform, false);
            RuntimeMenuKit.CreateCanvas(this.canvasRoot, 19000);

            var bar = RuntimeMenuKit.CreateImage(
                "BuildPlacementBar",
                this.canvasRoot.transform,
                RuntimeMenuKit.Button);
            var barRect = bar.rectTransform;
            // The anchors and pivot sit at bottom centre, so the 760 by 120 bar rises 40 units
            // above the screen's bottom edge.
            barRect.anchorMin = barRect.anchorMax = barRect.pivot = new Vector2(0.5f, 0f);
            barRect.anchoredPosition = new Vector2(0f, 40f);
            barRect.sizeDelta = new Vector2(760f, 120f);
            RuntimeMenuKit.AddVerticalLayout(bar.gameObject, 8f, new RectOffset(20, 20, 12, 12));
            this.infoText = RuntimeMenuKit.CreateText(
                "PlacementInfo",
                bar.transform,
                string.Empty,
                20f,
                FontStyles.Normal,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(this.infoText.gameObject, 34f);

            var buttons = RuntimeMenuKit.CreateContainer("PlacementButtons", bar.transform);
            RuntimeMenuKit.AddHorizontalLayout(buttons.gameObject, 16f);
            RuntimeMenuKit.Layout(buttons.gameObject, 48f);
            RuntimeMenuKit.CreateButton(
                "ConfirmPlacement",
                buttons,
                "build.place",
                () => this.controller.ConfirmPlacement(),
                48f);
            RuntimeMenuKit.CreateButton(
                "CancelPlacement",
                buttons,
                "build.cancel",
                this.controller.CancelPlacement,
                48f);
            // The bar starts hidden, and LateUpdate shows it once placement begins.
            this.canvasRoot.SetActive(false);
        }

        private void LateUpdate()
        {
            // With no controller bound, placing is false and the bar stays hidden.
            var placing = this.controller != null && this.controller.Mode == BuildMode.Placing;
            // SetActive is called only when the state actually differs.
            if (this.canvasRoot.activeSelf != placing)
            {
                this.canvasRoot.SetActive(placing);
            }

            if (placing)
            {
                var point = this.controller.PlacementPosition;
                // The selected object's displayName goes through GameLocalization.Get, giving text
                // such as "Crate: (1.0; 0.0; -2.5)".
                this.infoText.text = string.Format(
                    "{0}: ({1:0.0}; {2:0.0}; {3:0.0})",
                    GameLocalization.Get(this.controller.Selected.displayName),
                    point.x,
                    point.y,
                    point.z);
            }
        }
    }
}
