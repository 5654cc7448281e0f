/*
 * Wraps a TMP_InputField as a search box with a placeholder and a clear button, and passes user
 * edits on through Changed. EnsureBuilt runs from Awake, Configure, Focus and the Text setter. It
 * creates any missing text, placeholder and clear-button children and keeps a single OnChanged
 * listener on the field. Each value change updates the clear button, which shows only while the
 * field holds text.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components
{
    [RequireComponent(typeof(RectTransform), typeof(Image), typeof(TMP_InputField))]
    public sealed class GarrovanSearchField : MonoBehaviour
    {
        [SerializeField] private TMP_InputField input;
        [SerializeField] private GarrovanIconButton clearButton;
        public event Action<string> Changed;

        public string Text
        {
            // Reads without building anything, and returns an empty string until the input is
            // found.
            get => input != null ? input.text : string.Empty;
            set
            {
                EnsureBuilt();
                // SetTextWithoutNotify skips onValueChanged, so setting Text in code does not
                // raise Changed. RefreshClear is therefore called by hand.
                input.SetTextWithoutNotify(value ?? string.Empty);
                RefreshClear();
            }
        }

        private void Awake()
        {
            EnsureBuilt();
        }

        public void Configure(string placeholder = "Поиск")
        {
            EnsureBuilt();
            // Only a TMP_Text placeholder gets the new text; a placeholder of another Graphic type
            // is left as it is.
            if (input.placeholder is TMP_Text placeholderText)
            {
                placeholderText.text = placeholder ?? string.Empty;
            }
        }

        public void Focus()
        {
            EnsureBuilt();
            // Select makes the field the selected object, and ActivateInputField starts editing,
            // so typing goes into the field at once.
            input.Select();
            input.ActivateInputField();
        }

        private void EnsureBuilt()
        {
            input = input != null ? input : GetComponent<TMP_InputField>();
            GetComponent<Image>().color = GarrovanUiTheme.Surface;
            if (input.textComponent == null)
            {
                var text = CreateText("Text", TextAlignmentOptions.Left, GarrovanUiTheme.Text);
                var rect = text.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(14, 6);
                // The right offset of 46 keeps the text clear of the 36-wide clear button placed 5
                // units from the right edge (5 + 36 = 41).
                rect.offsetMax = new Vector2(-46, -6);
                input.textComponent = text;
            }
            if (input.placeholder == null)
            {
                var placeholder = CreateText("Placeholder", TextAlignmentOptions.Left, GarrovanUiTheme.MutedText);
                placeholder.fontStyle = FontStyles.Italic;
                placeholder.text = "Поиск";
                var rect = placeholder.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(14, 6);
                rect.offsetMax = new Vector2(-46, -6);
                input.placeholder = placeholder;
            }
            if (clearButton == null)
            {
                var clear = new GameObject("Clear", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(GarrovanIconButton));
                clear.transform.SetParent(transform, false);
                clearButton = clear.GetComponent<GarrovanIconButton>();
                // This sets the field's own text, so pressing clear empties the field and raises
                // Changed with the empty query.
                clearButton.Configure("×", () => input.text = string.Empty);
                var r = (RectTransform)clear.transform;
                r.anchorMin = r.anchorMax = new Vector2(1, .5f);
                r.pivot = new Vector2(1, .5f);
                r.anchoredPosition = new Vector2(-5, 0);
                r.sizeDelta = new Vector2(36, 34);
            }
            // Removing before adding leaves one OnChanged listener however many times EnsureBuilt
            // runs.
            input.onValueChanged.RemoveListener(OnChanged);
            input.onValueChanged.AddListener(OnChanged);
            RefreshClear();
        }

        private TMP_Text CreateText(string name, TextAlignmentOptions alignment, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            obj.transform.SetParent(transform, false);
            var text = obj.GetComponent<TMP_Text>();
            text.fontSize = 16;
            text.alignment = alignment;
            text.color = color;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // Text stays on one line and is cut with an ellipsis instead of wrapping.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            return text;
        }

        private void OnChanged(string value)
        {
            RefreshClear();
            // A null value is passed on as an empty string, so subscribers never receive null.
            Changed?.Invoke(value ?? string.Empty);
        }

        private void RefreshClear()
        {
            if (clearButton != null)
            {
                // For example, typing "a" shows the clear button, and deleting it hides the button
                // again.
                clearButton.gameObject.SetActive(input != null && !string.IsNullOrEmpty(input.text));
            }
        }
    }
}
