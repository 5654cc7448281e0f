/*
 * Builds the whole login screen at construction and hands its controls out through get-only
 * properties for another class to wire. The constructor makes an overlay canvas at sorting order
 * 100, a 620 by 860 modal panel and a padded vertical column. It then adds the title, the login
 * field, the password row, the remember toggle, the buttons and two status texts, in display
 * order. The static helpers AddLabel, AddRow and AddSideButton are shared with the registration
 * window, so both screens use the same label, row and side-button sizes. Destroy removes
 * everything built here in one call.
 */
using Garrovan.Game.Localization;
using Garrovan.Game.UI.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.Client.UI
{
    /// <summary>
    /// The login screen's controls, built in code on their own overlay canvas under the given
    /// parent. The controller wires them; this class only lays them out.
    /// </summary>
    public sealed class LoginScreenView
    {
        public LoginScreenView(Transform parent)
        {
            Root = new GameObject("LoginCanvas", typeof(RectTransform));
            Root.transform.SetParent(parent, false);
            // Sorting order 100 places this canvas above overlay canvases with a lower order.
            RuntimeMenuKit.CreateCanvas(Root, 100);
            RectTransform panel = RuntimeMenuKit.CreateModalRoot(
                Root.transform,
                "LoginPanel",
                new Vector2(620f, 860f));

            RectTransform column = RuntimeMenuKit.CreateContainer("LoginColumn", panel);
            // The column fills the panel; its padding, 40 at the sides and 30 at top and bottom,
            // provides the margins instead of insets.
            RuntimeMenuKit.Stretch(column, 0f, 0f, 0f, 0f);
            RuntimeMenuKit.AddVerticalLayout(column.gameObject, 10f, new RectOffset(40, 40, 30, 30));

            // The title goes through the same key-or-text rule as every other text.
            TMP_Text title = RuntimeMenuKit.CreateText(
                "Title",
                column,
                "GARROVAN",
                40f,
                FontStyles.Bold,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(title.gameObject, 56f);
            AddLabel(column, "auth.login");
            // The placeholder is translated once here, because CreateInput shows its placeholder
            // exactly as given.
            LoginInput = RuntimeMenuKit.CreateInput("LoginInput", column, GameLocalization.Get("auth.login"), 54f);
            AddLabel(column, "auth.password");
            RectTransform passwordRow = AddRow(column, "PasswordRow", 54f);
            PasswordInput = RuntimeMenuKit.CreateInput(
                "PasswordInput",
                passwordRow,
                GameLocalization.Get("auth.password"),
                54f);
            // Password content masks what is typed; the visibility button beside it is left for
            // the controller to act on.
            PasswordInput.contentType = TMP_InputField.ContentType.Password;
            PasswordVisibilityButton = AddSideButton(
                "PasswordVisibilityButton",
                passwordRow,
                "auth.password.show");

            // The toggle comes from the settings UI factory and is renamed so it can be found by
            // name.
            RememberLoginToggle = SettingsUiFactory.AddToggle(column, "auth.remember");
            RememberLoginToggle.gameObject.name = "RememberLoginToggle";

            // Buttons are created without callbacks; the controller adds the click listeners.
            LoginButton = RuntimeMenuKit.CreateButton("LoginButton", column, "auth.sign_in", null, 58f);
            RegisterButton = RuntimeMenuKit.CreateButton("RegisterButton", column, "auth.register", null, 50f);
            // Placed in one row, the two tool buttons split its width.
            RectTransform toolsRow = AddRow(column, "ToolsRow", 46f);
            SettingsButton = RuntimeMenuKit.CreateButton("SettingsButton", toolsRow, "settings.title", null, 46f);
            ConsoleButton = RuntimeMenuKit.CreateButton("ConsoleButton", toolsRow, "console.title", null, 46f);

            // The status and debug texts start empty and are filled later by the screen's owner;
            // their fixed heights keep the layout from shifting when text appears.
            StatusText = RuntimeMenuKit.CreateText(
                "StatusText",
                column,
                string.Empty,
                18f,
                FontStyles.Normal,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(StatusText.gameObject, 52f);
            ServerDebugText = RuntimeMenuKit.CreateText(
                "ServerDebugText",
                column,
                string.Empty,
                14f,
                FontStyles.Normal,
                TextAlignmentOptions.Left);
            RuntimeMenuKit.Layout(ServerDebugText.gameObject, 66f);
        }

        public GameObject Root { get; }
        public TMP_InputField LoginInput { get; }
        public TMP_InputField PasswordInput { get; }
        public Button LoginButton { get; }
        public Button RegisterButton { get; }
        public Button SettingsButton { get; }
        public Button ConsoleButton { get; }
        public Button PasswordVisibilityButton { get; }
        public Toggle RememberLoginToggle { get; }
        public TMP_Text StatusText { get; }
        public TMP_Text ServerDebugText { get; }

        public void Destroy()
        {
            // The root is destroyed at the end of the frame, taking every control with it; the
            // properties still hold references to the destroyed objects.
            if (Root != null) Object.Destroy(Root);
        }

        internal static void AddLabel(Transform parent, string key)
        {
            // The object is named after the key with a .label suffix, such as auth.login.label,
            // and its text follows the key.
            TMP_Text label = RuntimeMenuKit.CreateText(
                key + ".label",
                parent,
                key,
                18f,
                FontStyles.Normal,
                TextAlignmentOptions.Left);
            label.color = RuntimeMenuKit.MutedText;
            RuntimeMenuKit.Layout(label.gameObject, 26f);
        }

        internal static RectTransform AddRow(Transform parent, string name, float height)
        {
            RectTransform row = RuntimeMenuKit.CreateContainer(name, parent);
            RuntimeMenuKit.AddHorizontalLayout(row.gameObject, 10f);
            // The LayoutElement gives the row a fixed height inside the column, while its own
            // horizontal layout spreads its children.
            RuntimeMenuKit.Layout(row.gameObject, height);
            return row;
        }

        /// <summary>A fixed-width button beside a field; its label is a TMP child.</summary>
        internal static Button AddSideButton(string name, Transform row, string labelKey)
        {
            Button button = RuntimeMenuKit.CreateButton(name, row, labelKey, null, 54f);
            // A preferred and minimum width of 140 keeps the button from shrinking below 140, and
            // zero flexible width asks for no share of the spare width.
            RuntimeMenuKit.Layout(button.gameObject, preferredWidth: 140f, flexibleWidth: 0f);
            return button;
        }
    }
}
