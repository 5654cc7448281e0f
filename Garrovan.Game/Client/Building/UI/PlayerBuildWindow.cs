/*
 * A runtime-built build menu, made once in Configure from the catalog: a title, one button per
 * object definition, an error status line and a close button. The canvas is registered with the UI
 * screen router, which owns visibility. Toggle clears the status and asks the router to flip the
 * layer. Choosing a definition asks the controller to begin placement: on success the window
 * closes, and otherwise the status shows a not-in-world message and the window stays open.
 */
namespace Garrovan.Game.Client.Building.UI
{
    using Garrovan.Game.Client;
    using Garrovan.Game.Localization;
    using Garrovan.Game.UI.Navigation;
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// The player's build menu (B): one button per catalog object; choosing one starts its
    /// placement in front of the player and closes the window.
    /// </summary>
    public sealed class PlayerBuildWindow : MonoBehaviour
    {
        private BuildRuntimeSystem system;
        private GameObject canvasRoot;
        private TMP_Text statusText;
        private UiLayerHandle layer;

        /// <summary>
        /// The catalog is read only while Build runs, so later changes to the catalog add no
        /// buttons.
        /// </summary>
        public void Configure(BuildRuntimeSystem system)
        {
            this.system = system;
            this.Build();
            this.canvasRoot.SetActive(false);
            this.layer = UiScreenRouter.Register(
                "build.player",
                UiLayerOptions.Window,
                this.canvasRoot.SetActive);
        }

        public void Toggle()
        {
            // The status is cleared on both open and close, so an old error never greets the next
            // opening.
            this.statusText.text = string.Empty;
            UiScreenRouter.Toggle(this.layer.Id);
        }

        private void OnDestroy()
        {
            // The layer is null when Configure never ran.
            this.layer?.Dispose();
        }

        private void Build()
        {
            this.canvasRoot = new GameObject("PlayerBuildCanvas", typeof(RectTransform));
            this.canvasRoot.transform.SetParent(this.transform, false);
            RuntimeMenuKit.CreateCanvas(this.canvasRoot, 20000);
            var panel = RuntimeMenuKit.CreateModalRoot(
                this.canvasRoot.transform,
                "PlayerBuildPanel",
                new Vector2(520f, 560f));
            var column = RuntimeMenuKit.CreateContainer("PlayerBuildColumn", panel);
            RuntimeMenuKit.Stretch(column, 0f, 0f, 0f, 0f);
            RuntimeMenuKit.AddVerticalLayout(column.gameObject, 10f, new RectOffset(28, 28, 24, 24));

            var title = RuntimeMenuKit.CreateText(
                "Title",
                column,
                "build.title",
                30f,
                FontStyles.Bold,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(title.gameObject, 46f);
            foreach (var definition in this.system.Catalog.Objects)
            {
                // Each button's closure captures its own definition.
                var chosen = definition;
                RuntimeMenuKit.CreateButton(
                    "Build_" + definition.id,
                    column,
                    definition.displayName,
                    () => this.Choose(chosen),
                    50f);
            }

            this.statusText = RuntimeMenuKit.CreateText(
                "Status",
                column,
                string.Empty,
                18f,
                FontStyles.Normal,
                TextAlignmentOptions.Center);
            // The status line carries only the failure message, hence the error colour.
            this.statusText.color = RuntimeMenuKit.ErrorText;
            RuntimeMenuKit.Layout(this.statusText.gameObject, 30f);
            RuntimeMenuKit.CreateButton("ClosePlayerBuild", column, "common.close", this.Toggle, 50f);
        }

        private void Choose(BuildObjectDefinition definition)
        {
            // A false return leaves the window open with the explanation.
            if (this.system.Controller.BeginPlacement(definition))
            {
                UiScreenRouter.Close(this.layer.Id);
                return;
            }

            this.statusText.text = GameLocalization.Get("build.not_in_world");
        }
    }
}
