/*
 * A runtime-built admin window that lists the objects the placement gateway reports and names the
 * current selection. Its buttons shift the selection one unit along world X or Z, turn it 90
 * degrees, remove it, or close the window. Configure must run first: it builds the canvas, hides
 * it, and registers it with the UI screen router, which from then on shows and hides it through
 * canvasRoot.SetActive. Every action ends in Refresh, which rebuilds the rows from the gateway and
 * repairs the selection, so after any change the window shows what the gateway holds.
 */
namespace Garrovan.Game.Client.Building.UI
{
    using Garrovan.Game.Client;
    using Garrovan.Game.Localization;
    using Garrovan.Game.UI.Navigation;
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// The admin object editor (F8): lists the placed objects, and moves, turns or removes the
    /// selected one through the placement gateway.
    /// </summary>
    public sealed class AdminObjectEditorWindow : MonoBehaviour
    {
        /// <summary>
        /// Presses move by MoveStep world units or turn by TurnStep degrees about the vertical
        /// axis.
        /// </summary>
        private const float MoveStep = 1f;
        private const float TurnStep = 90f;

        private BuildRuntimeSystem system;
        private GameObject canvasRoot;
        private RectTransform list;
        private TMP_Text selectedText;
        private Transform selected;
        private UiLayerHandle layer;

        /// <summary>
        /// False until Configure has created the canvas.
        /// </summary>
        public bool IsOpen => this.canvasRoot != null && this.canvasRoot.activeSelf;

        /// <summary>
        /// The canvas is hidden before registration, so the layer starts closed and the router
        /// alone switches it through SetActive.
        /// </summary>
        public void Configure(BuildRuntimeSystem system)
        {
            this.system = system;
            this.Build();
            this.canvasRoot.SetActive(false);
            this.layer = UiScreenRouter.Register(
                "build.admin",
                UiLayerOptions.Window,
                this.canvasRoot.SetActive);
        }

        /// <summary>
        /// Opening lists the placed objects again and selects the newest when nothing placed is
        /// selected.
        /// </summary>
        public void Toggle()
        {
            // Closing also goes through the router, so the router's record of open layers stays in
            // step with the canvas.
            if (this.IsOpen)
            {
                UiScreenRouter.Close(this.layer.Id);
                return;
            }

            // Refresh runs on every open, so rows reflect objects placed or removed while the
            // window was closed.
            UiScreenRouter.Open(this.layer.Id);
            this.Refresh();
        }

        private void OnDestroy()
        {
            // The layer is null when Configure never ran.
            this.layer?.Dispose();
        }

        /// <summary>
        /// Resolved from system on every use, so any action before Configure has no gateway to
        /// reach.
        /// </summary>
        private LocalBuildPlacementGateway Gateway => this.system.Controller.Gateway;

        private void Build()
        {
            this.canvasRoot = new GameObject("AdminObjectEditorCanvas", typeof(RectTransform));
            this.canvasRoot.transform.SetParent(this.transform, false);
            RuntimeMenuKit.CreateCanvas(this.canvasRoot, 20010);
            var panel = RuntimeMenuKit.CreateModalRoot(
                this.canvasRoot.transform,
                "AdminObjectEditorPanel",
                new Vector2(640f, 620f));
            var column = RuntimeMenuKit.CreateContainer("AdminObjectEditorColumn", panel);
            RuntimeMenuKit.Stretch(column, 0f, 0f, 0f, 0f);
            RuntimeMenuKit.AddVerticalLayout(column.gameObject, 10f, new RectOffset(28, 28, 24, 24));

            var title = RuntimeMenuKit.CreateText(
                "Title",
                column,
                "build.admin.title",
                30f,
                FontStyles.Bold,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(title.gameObject, 46f);
            this.list = RuntimeMenuKit.CreateContainer("PlacedObjectList", column);
            RuntimeMenuKit.AddVerticalLayout(this.list.gameObject, 6f);
            RuntimeMenuKit.Layout(this.list.gameObject, flexibleHeight: 1f);
            this.selectedText = RuntimeMenuKit.CreateText(
                "SelectedObject",
                column,
                string.Empty,
                20f,
                FontStyles.Normal,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(this.selectedText.gameObject, 34f);

            var moves = RuntimeMenuKit.CreateContainer("MoveButtons", column);
            RuntimeMenuKit.AddHorizontalLayout(moves.gameObject, 8f);
            RuntimeMenuKit.Layout(moves.gameObject, 46f);
            // These buttons change only X or Z; height is never shifted from this window.
            RuntimeMenuKit.CreateButton("MoveXMinus", moves, "X −1",
                () => this.Shift(new Vector3(-MoveStep, 0f, 0f), 0f), 46f);
            RuntimeMenuKit.CreateButton("MoveXPlus", moves, "X +1",
                () => this.Shift(new Vector3(MoveStep, 0f, 0f), 0f), 46f);
            RuntimeMenuKit.CreateButton("MoveZMinus", moves, "Z −1",
                () => this.Shift(new Vector3(0f, 0f, -MoveStep), 0f), 46f);
            RuntimeMenuKit.CreateButton("MoveZPlus", moves, "Z +1",
                () => this.Shift(new Vector3(0f, 0f, MoveStep), 0f), 46f);

            var actions = RuntimeMenuKit.CreateContainer("ObjectButtons", column);
            RuntimeMenuKit.AddHorizontalLayout(actions.gameObject, 8f);
            RuntimeMenuKit.Layout(actions.gameObject, 46f);
            // The turn passes a zero offset, so only the rotation changes.
            RuntimeMenuKit.CreateButton("TurnObject", actions, "build.admin.turn",
                () => this.Shift(Vector3.zero, TurnStep), 46f);
            RuntimeMenuKit.CreateButton("RemoveObject", actions, "build.admin.remove",
                this.RemoveSelected, 46f);
            RuntimeMenuKit.CreateButton("CloseAdminEditor", actions, "common.close", this.Toggle, 46f);
        }

        private void Refresh()
        {
            // Children are walked from the end and deactivated before Destroy, because Unity
            // destroys them only at frame end and a hidden row leaves the layout at once.
            for (var i = this.list.childCount - 1; i >= 0; i--)
            {
                var row = this.list.GetChild(i).gameObject;
                row.SetActive(false);
                Destroy(row);
            }

            var placed = this.Gateway.PlacedObjects;
            // The gateway detaches what it removes, so a selection without a parent is gone.
            if (this.selected == null || this.selected.parent == null)
            {
                // The newest object is the last entry: with three placed and the selection
                // removed, placed[2] becomes selected; with none, the selection is null.
                this.selected = placed.Count > 0 ? placed[placed.Count - 1] : null;
            }

            for (var i = 0; i < placed.Count; i++)
            {
                // A fresh local per iteration gives each row's closure its own target.
                var target = placed[i];
                RuntimeMenuKit.CreateButton(
                    "Placed_" + i,
                    this.list,
                    Describe(target),
                    () => this.Select(target),
                    40f);
            }

            this.selectedText.text = this.selected == null
                ? GameLocalization.Get("build.admin.none")
                : GameLocalization.Format("build.admin.selected", Describe(this.selected));
        }

        private void Select(Transform target)
        {
            this.selected = target;
            this.Refresh();
        }

        /// <summary>
        /// The new position is the current position plus the offset. The turn is multiplied on the
        /// left, so it rotates about world Y: a yaw of 45 plus TurnStep asks the gateway for 135.
        /// </summary>
        private void Shift(Vector3 offset, float turnDegrees)
        {
            if (this.selected == null)
            {
                return;
            }

            this.Gateway.Move(
                this.selected,
                this.selected.position + offset,
                Quaternion.Euler(0f, turnDegrees, 0f) * this.selected.rotation);
            this.Refresh();
        }

        private void RemoveSelected()
        {
            if (this.selected == null)
            {
                return;
            }

            this.Gateway.Remove(this.selected);
            // Clearing the selection lets Refresh pick the newest remaining object.
            this.selected = null;
            this.Refresh();
        }

        /// <summary>
        /// Produces text such as "Crate (1.0; 0.0; -2.5), 90°", with coordinates to one decimal and
        /// the Y angle whole.
        /// </summary>
        private static string Describe(Transform placed)
        {
            var p = placed.position;
            return string.Format(
                "{0} ({1:0.0}; {2:0.0}; {3:0.0}), {4:0}°",
                placed.name,
                p.x,
                p.y,
                p.z,
                placed.eulerAngles.y);
        }
    }
}
