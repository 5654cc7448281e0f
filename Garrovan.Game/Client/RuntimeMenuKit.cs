/*
 * Builds uGUI and TextMeshPro controls as plain GameObjects, so screens can be assembled from
 * code. Every creator parents its object with SetParent(parent, false) and returns the component
 * the caller needs to wire, with colours from GarrovanUiTheme. Layout comes from layout groups
 * plus LayoutElement sizes set through Layout, so the order in which callers create children is
 * the order in which they appear. Text goes through SetText, which binds catalogue keys so they
 * follow language changes and leaves any other string as it is.
 */
using Garrovan.Game.Localization;
using Garrovan.Game.UI;
using Garrovan.Game.UI.Components;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrovan.Game.Client
{
    /// <summary>
    /// Builds the menu screens' TextMeshPro and uGUI controls in code, with the colours of
    /// GarrovanUiTheme. Texts and labels take a localization key or literal text: a known key is
    /// translated and follows the language, anything else is shown as given.
    /// </summary>
    public static class RuntimeMenuKit
    {
        /// <summary>
        /// Theme colours exposed for callers that tint controls after creation, such as labels and
        /// placeholders set to MutedText.
        /// </summary>
        public static readonly Color MutedText = GarrovanUiTheme.MutedText;
        public static readonly Color ErrorText = GarrovanUiTheme.Error;
        public static readonly Color Button = GarrovanUiTheme.SurfaceRaised;
        public static readonly Color ButtonSelected = GarrovanUiTheme.Primary;

        /// <summary>
        /// Makes host an overlay canvas with a scaler and a raycaster, and ensures an EventSystem.
        /// </summary>
        public static Canvas CreateCanvas(GameObject host, int sortingOrder)
        {
            // Existing Canvas, CanvasScaler and GraphicRaycaster components are reused, so calling
            // this twice on one host only updates its settings.
            Canvas canvas = host.GetComponent<Canvas>();
            if (canvas == null) canvas = host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = host.GetComponent<CanvasScaler>();
            if (scaler == null) scaler = host.AddComponent<CanvasScaler>();
            // The scaler's reference values are left to UiPlatformProfile.
            UiPlatformProfile.Configure(scaler);
            if (host.GetComponent<GraphicRaycaster>() == null)
            {
                host.AddComponent<GraphicRaycaster>();
            }

            // Only one EventSystem is created per scene, using the Input System's UI module;
            // without one, no control receives clicks.
            if (Object.FindAnyObjectByType<EventSystem>() == null)
            {
                var eventSystem = new GameObject("EventSystem", typeof(EventSystem));
                eventSystem.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            }

            return canvas;
        }

        /// <summary>A dim backdrop over the whole parent and, above it, a centred panel named name.</summary>
        public static RectTransform CreateModalRoot(Transform parent, string name, Vector2 size)
        {
            // The backdrop is created first, so as the earlier sibling it draws beneath the panel
            // while covering the rest of the parent.
            Image backdrop = CreateImage(name + "Backdrop", parent, GarrovanUiTheme.Overlay);
            Stretch(backdrop.rectTransform, 0f, 0f, 0f, 0f);

            Image panel = CreateImage(name, parent, GarrovanUiTheme.Panel);
            RectTransform rect = panel.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
            // The responsive panel gets the requested size, a minimum of at most 640 by 480 (a 620
            // by 860 request gives 620 by 480), and the platform's modal margin.
            panel.gameObject.AddComponent<RuntimeResponsivePanel>().Configure(
                size,
                Vector2.Min(size, new Vector2(640f, 480f)),
                UiPlatformProfile.ModalMargin);
            return rect;
        }

        public static RectTransform CreateContainer(string name, Transform parent)
        {
            // An empty RectTransform for grouping or layout; it has no graphic, so it catches no
            // raycasts.
            var container = new GameObject(name, typeof(RectTransform));
            container.transform.SetParent(parent, false);
            return (RectTransform)container.transform;
        }

        public static Image CreateImage(string name, Transform parent, Color color)
        {
            // The Image needs a CanvasRenderer on the same object to draw.
            var imageObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            imageObject.transform.SetParent(parent, false);
            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            return image;
        }

        public static TMP_Text CreateText(
            string name,
            Transform parent,
            string keyOrText,
            float fontSize,
            FontStyles style,
            TextAlignmentOptions alignment)
        {
            var textObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);
            TMP_Text text = textObject.GetComponent<TMP_Text>();
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = alignment;
            text.color = GarrovanUiTheme.Text;
            // Text never catches raycasts, so a label over a button leaves the click to the
            // button.
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            // Styling is set first, then the text, which may bind the object to a localization
            // key.
            SetText(text, keyOrText);
            return text;
        }

        public static UnityEngine.UI.Button CreateButton(
            string name,
            Transform parent,
            string labelKey,
            UnityAction onClick,
            float height)
        {
            Image image = CreateImage(name, parent, Button);
            UnityEngine.UI.Button button = image.gameObject.AddComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            // A null callback leaves the button without listeners, for the caller to add later.
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }

            // Flexible width 1 lets buttons in a horizontal row share its width, and the fixed
            // height becomes both preferred and minimum.
            Layout(image.gameObject, height, flexibleWidth: 1f);
            TMP_Text label = CreateText(
                "Label",
                image.transform,
                labelKey,
                20f,
                FontStyles.Bold,
                TextAlignmentOptions.Center);
            // The label fills the button, inset 12 at the sides and 4 at top and bottom.
            Stretch(label.rectTransform, 12f, 4f, 12f, 4f);
            return button;
        }

        /// <summary>A single-line TMP input field; the placeholder is shown as given.</summary>
        public static TMP_InputField CreateInput(string name, Transform parent, string placeholder, float height)
        {
            Image background = CreateImage(name, parent, GarrovanUiTheme.Surface);
            TMP_InputField input = background.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = background;
            Layout(background.gameObject, height);

            RectTransform viewport = CreateContainer("Text Area", background.transform);
            // The mask clips text that scrolls past the field's inner edges.
            viewport.gameObject.AddComponent<RectMask2D>();
            Stretch(viewport, 16f, 6f, 16f, 6f);

            TMP_Text hint = CreateText(
                "Placeholder",
                viewport,
                string.Empty,
                20f,
                FontStyles.Italic,
                TextAlignmentOptions.Left);
            // The placeholder is written directly after creation, so it is never bound to a key
            // and keeps exactly the text passed in.
            hint.text = placeholder ?? string.Empty;
            hint.color = MutedText;
            hint.textWrappingMode = TextWrappingModes.NoWrap;
            Stretch(hint.rectTransform, 0f, 0f, 0f, 0f);

            TMP_Text text = CreateText(
                "Text",
                viewport,
                string.Empty,
                20f,
                FontStyles.Normal,
                TextAlignmentOptions.Left);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            Stretch(text.rectTransform, 0f, 0f, 0f, 0f);

            // The field is given its text and placeholder graphics only after both exist; typed
            // text goes to text, and hint shows while the field is empty.
            input.textComponent = text;
            input.placeholder = hint;
            return input;
        }

        /// <summary>Stretches rect over its parent, inset by the given edges.</summary>
        public static void Stretch(RectTransform rect, float left, float top, float right, float bottom)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // offsetMin is the lower-left corner and offsetMax the upper-right, so right and top
            // are negated: on a 200 by 54 parent, insets 12, 4, 12, 4 leave 176 by 46.
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>Children fill the width; heights come from their LayoutElements.</summary>
        public static VerticalLayoutGroup AddVerticalLayout(
            GameObject target,
            float spacing,
            RectOffset padding = null)
        {
            VerticalLayoutGroup layout = target.GetComponent<VerticalLayoutGroup>();
            if (layout == null) layout = target.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            // A missing padding becomes zero on every side.
            layout.padding = padding ?? new RectOffset();
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            // Controlling height without forcing expansion gives each child its LayoutElement's
            // preferred height, stacked from the top.
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return layout;
        }

        /// <summary>Children share the width and fill the height.</summary>
        public static HorizontalLayoutGroup AddHorizontalLayout(
            GameObject target,
            float spacing,
            RectOffset padding = null)
        {
            HorizontalLayoutGroup layout = target.GetComponent<HorizontalLayoutGroup>();
            if (layout == null) layout = target.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = padding ?? new RectOffset();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            // Both axes are forced to expand, so row children stretch to the row's height and
            // divide its spare width.
            layout.childForceExpandHeight = true;
            return layout;
        }

        /// <summary>Sets the given layout sizes; -1 leaves a size as it is.</summary>
        public static LayoutElement Layout(
            GameObject target,
            float preferredHeight = -1f,
            float preferredWidth = -1f,
            float flexibleWidth = -1f,
            float flexibleHeight = -1f)
        {
            LayoutElement element = target.GetComponent<LayoutElement>();
            if (element == null) element = target.AddComponent<LayoutElement>();
            if (preferredHeight >= 0f)
            {
                element.preferredHeight = preferredHeight;
                // The minimum equals the preferred size, so a crowded layout group cannot squeeze
                // the element below the requested size.
                element.minHeight = preferredHeight;
            }

            if (preferredWidth >= 0f)
            {
                element.preferredWidth = preferredWidth;
                element.minWidth = preferredWidth;
            }

            // Zero is a valid flexible value, so only negatives mean unchanged.
            if (flexibleWidth >= 0f)
            {
                element.flexibleWidth = flexibleWidth;
            }

            if (flexibleHeight >= 0f)
            {
                element.flexibleHeight = flexibleHeight;
            }

            return element;
        }

        private static void SetText(TMP_Text text, string keyOrText)
        {
            // Get's result decides the case: when it differs from the input, the input was a known
            // key.
            string shown = GameLocalization.Get(keyOrText);
            // The text is set at once in either case, so it shows before any language change.
            text.text = shown;
            // Only a catalogue key is bound; literal text (names, status lines set later) must not
            // be rewritten when the object is enabled again.
            if (!string.Equals(shown, keyOrText ?? string.Empty, System.StringComparison.Ordinal))
            {
                GameLocalizationUi.Bind(text, keyOrText);
            }
        }
    }
}
