// Part of the engine stand-in: TextMeshPro text and input fields. The input field holds its text
// and raises onValueChanged on a change; while it has the keyboard, Enter ends the edit (onSubmit).
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513, Center = 514,
        BottomLeft = 1025, BottomRight = 1028,
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Ellipsis = 1 }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string value = string.Empty;

        public virtual string text { get => value; set => this.value = value ?? string.Empty; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, IDeselectHandler
    {
        public enum ContentType { Standard, Password = 7 }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private static TMP_InputField focused;
        private string value = string.Empty;
        private ContentType content;

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public bool isFocused { get; private set; }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; } = new SubmitEvent();

        public ContentType contentType
        {
            get => content;
            set { content = value; ForceLabelUpdate(); }
        }

        public string text
        {
            get => value;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string input, bool sendCallback)
        {
            input ??= string.Empty;
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (value == input) return;
            value = input;
            caretPosition = selectionAnchorPosition = selectionFocusPosition = value.Length;
            ForceLabelUpdate();
            if (sendCallback) onValueChanged.Invoke(value);
        }

        // The label shows the text (masked for passwords); the placeholder shows while it is empty.
        public void ForceLabelUpdate()
        {
            if (textComponent != null) textComponent.text = content == ContentType.Password ? new string('*', value.Length) : value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        // One field has the keyboard at a time; focusing another ends the edit of the first.
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (focused != null && focused != this) focused.DeactivateInputField();
            focused = this;
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            if (focused == this) focused = null;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Select();
            ActivateInputField();
        }

        public virtual void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        /// <summary>
        /// Only Enter and NumpadEnter are read here; unlike TextMeshPro, typed characters are never
        /// inserted while the field is focused, so text changes only through the setters.
        /// </summary>
        private void Update()
        {
            var keyboard = Keyboard.current;
            if (!isFocused || keyboard == null) return;
            if (keyboard[Key.Enter].wasPressedThisFrame || keyboard[Key.NumpadEnter].wasPressedThisFrame)
            {
                // Unlike TextMeshPro, ending the edit here raises onSubmit only, because this stub
                // has no end-edit event.
                onSubmit.Invoke(value);
                DeactivateInputField();
            }
        }

        protected override void OnDisable() => DeactivateInputField();
    }
}
