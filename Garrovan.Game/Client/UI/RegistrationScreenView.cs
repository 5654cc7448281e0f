/*
 * Builds the registration modal under an existing parent, hidden until Show is called, and exposes
 * its inputs and buttons for a controller to wire. It reuses RuntimeMenuKit and the login view's
 * label, row and side-button helpers, so the two screens line up. SetCredentials prefills the
 * fields, SetStatus sets the message line, and SetInteractable locks or unlocks the whole form.
 * Show, Hide and Destroy manage its lifetime. It makes no canvas of its own, so it draws on
 * whichever canvas contains the parent.
 */
using Garrovan.Game.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.Client.UI
{
    /// <summary>
    /// The account registration window, a modal over the login screen. It starts hidden.
    /// </summary>
    public sealed class RegistrationScreenView
    {
        /// <summary>
        /// root owns every object built here; statusText stays private, so the message changes only
        /// through SetStatus.
        /// </summary>
        private readonly GameObject root;
        private readonly TMP_Text statusText;

        public RegistrationScreenView(Transform parent)
        {
            root = new GameObject("RegistrationWindow", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            // Stretching the root over the parent lets the modal's backdrop cover the whole parent
            // area.
            RuntimeMenuKit.Stretch((RectTransform)root.transform, 0f, 0f, 0f, 0f);
            RectTransform panel = RuntimeMenuKit.CreateModalRoot(
                root.transform,
                "RegistrationPanel",
                new Vector2(620f, 760f));

            RectTransform column = RuntimeMenuKit.CreateContainer("RegistrationColumn", panel);
            RuntimeMenuKit.Stretch(column, 0f, 0f, 0f, 0f);
            RuntimeMenuKit.AddVerticalLayout(column.gameObject, 10f, new RectOffset(40, 40, 30, 30));

            TMP_Text title = RuntimeMenuKit.CreateText(
                "RegistrationTitle",
                column,
                "auth.registration.title",
                32f,
                FontStyles.Bold,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(title.gameObject, 50f);
            LoginScreenView.AddLabel(column, "auth.login");
            // Placeholders are translated once at construction and are not updated afterwards.
            LoginInput = RuntimeMenuKit.CreateInput(
                "RegistrationLoginInput",
                column,
                GameLocalization.Get("auth.login"),
                54f);
            LoginScreenView.AddLabel(column, "auth.password");
            RectTransform passwordRow = LoginScreenView.AddRow(column, "RegistrationPasswordRow", 54f);
            PasswordInput = RuntimeMenuKit.CreateInput(
                "RegistrationPasswordInput",
                passwordRow,
                GameLocalization.Get("auth.password"),
                54f);
            PasswordVisibilityButton = LoginScreenView.AddSideButton(
                "RegistrationPasswordVisibilityButton",
                passwordRow,
                "auth.password.show");
            LoginScreenView.AddLabel(column, "auth.password_confirm");
            RectTransform confirmRow = LoginScreenView.AddRow(column, "PasswordConfirmRow", 54f);
            PasswordConfirmInput = RuntimeMenuKit.CreateInput(
                "PasswordConfirmInput",
                confirmRow,
                GameLocalization.Get("auth.password_confirm"),
                54f);
            ConfirmVisibilityButton = LoginScreenView.AddSideButton(
                "ConfirmVisibilityButton",
                confirmRow,
                "auth.password.show");

            // The status line starts empty, and its fixed height of 66 keeps the buttons below it
            // from moving when a message appears.
            statusText = RuntimeMenuKit.CreateText(
                "RegistrationStatusText",
                column,
                string.Empty,
                17f,
                FontStyles.Normal,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(statusText.gameObject, 66f);
            // Submit and Back share one row and split its width.
            RectTransform actions = LoginScreenView.AddRow(column, "RegistrationActions", 56f);
            SubmitButton = RuntimeMenuKit.CreateButton(
                "SubmitButton",
                actions,
                "auth.registration.submit",
                null,
                56f);
            CancelButton = RuntimeMenuKit.CreateButton(
                "RegistrationCancelButton",
                actions,
                "common.back",
                null,
                56f);
            // The window is hidden only after everything is built, so it starts closed.
            root.SetActive(false);
        }

        public TMP_InputField LoginInput { get; }
        public TMP_InputField PasswordInput { get; }
        public TMP_InputField PasswordConfirmInput { get; }
        public Button SubmitButton { get; }
        public Button CancelButton { get; }
        public Button PasswordVisibilityButton { get; }
        public Button ConfirmVisibilityButton { get; }
        /// <summary>
        /// activeSelf reports the window's own flag, even while a parent is inactive.
        /// </summary>
        public bool IsVisible => root != null && root.activeSelf;

        public void SetCredentials(string login, string password)
        {
            // SetTextWithoutNotify fills the fields without raising their change events; null
            // becomes empty.
            LoginInput.SetTextWithoutNotify(login ?? string.Empty);
            PasswordInput.SetTextWithoutNotify(password ?? string.Empty);
            // The confirmation gets the same password, so a prefilled pair already matches.
            PasswordConfirmInput.SetTextWithoutNotify(password ?? string.Empty);
        }

        public void SetStatus(string text)
        {
            // The text is shown exactly as given and is never looked up as a key.
            statusText.text = text ?? string.Empty;
        }

        public void SetInteractable(bool value)
        {
            // Every input and button is switched together, so the form can be locked and unlocked
            // in one call.
            LoginInput.interactable = value;
            PasswordInput.interactable = value;
            PasswordConfirmInput.interactable = value;
            SubmitButton.interactable = value;
            CancelButton.interactable = value;
            PasswordVisibilityButton.interactable = value;
            ConfirmVisibilityButton.interactable = value;
        }

        public void Show()
        {
            root.SetActive(true);
            // Moving the window to the last sibling draws it above its siblings and lets it take
            // clicks first.
            root.transform.SetAsLastSibling();
        }

        public void Hide()
        {
            // The null check lets Hide run after the root has been destroyed.
            if (root != null) root.SetActive(false);
        }

        public void Destroy()
        {
            // Destruction takes effect at the end of the frame; the property references are left
            // as they are.
            if (root != null) Object.Destroy(root);
        }
    }
}
