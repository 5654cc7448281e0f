/*
 * Three self-building UI components: an abstract state panel that shows a title, a message and an
 * optional action button; a tab strip that makes one button per label and shows the page at the
 * same index; and a single tooltip that follows the mouse and stays inside its canvas. Each builds
 * any missing child objects in code, so the serialized references may be left empty in the scene.
 * They all build on GarrovanButton and take their colors and sizes from GarrovanUiTheme. The
 * tooltip is reached through static methods that share one live instance, creating it on the first
 * Show.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components
{
    /// <summary>
    /// Subclasses supply only the accent color, which is used for the title text. Show re-runs the
    /// build step, so a view may be shown before its own Awake has run. With the button visible the
    /// stacked preferred height is 20+34+8+64+8+42+20 = 196. When it is hidden, layout groups skip
    /// inactive children, so the height drops to 146.
    /// </summary>
    public abstract class GarrovanStateView : MonoBehaviour
    {
        [SerializeField] protected TMP_Text titleText = null!;
        [SerializeField] protected TMP_Text messageText = null!;
        [SerializeField] protected GarrovanButton actionButton = null!;

        /// <summary>
        /// Read while the title is being created, so an override must be usable from Awake onward.
        /// </summary>
        protected abstract Color Accent { get; }

        protected virtual void Awake()
        {
            BuildIfNeeded();
        }

        public void Show(string title, string message, string actionLabel = null, System.Action action = null)
        {
            // The build step reuses the layout, background, texts and button it finds, so calling
            // it again does not add duplicates.
            BuildIfNeeded();
            gameObject.SetActive(true);
            titleText.text = title ?? string.Empty;
            messageText.text = message ?? string.Empty;
            // The button is shown only when there is both a callback and a label that is not
            // blank. A callback without a label leaves it hidden.
            bool hasAction = action != null && !string.IsNullOrWhiteSpace(actionLabel);
            actionButton.gameObject.SetActive(hasAction);
            if (hasAction)
            {
                // The callback is wrapped in a new lambda each time, so each Show replaces what
                // the button does with the latest action.
                actionButton.Configure(actionLabel, () => action());
            }
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void BuildIfNeeded()
        {
            VerticalLayoutGroup layout = GetComponent<VerticalLayoutGroup>();
            if (layout == null) layout = gameObject.AddComponent<VerticalLayoutGroup>();
            // These settings are written on every call, so values set in the editor on this layout
            // are overwritten.
            layout.padding = new RectOffset(20, 20, 20, 20);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            Image background = GetComponent<Image>();
            if (background == null) background = gameObject.AddComponent<Image>();
            background.color = GarrovanUiTheme.Surface;
            // A text is created only if the serialized field is empty. The Unity null check also
            // treats a destroyed text as empty and builds a new one.
            titleText = titleText != null ? titleText : CreateText("Title", 22f, FontStyles.Bold, Accent);
            messageText = messageText != null ? messageText : CreateText("Message", 16f, FontStyles.Normal, GarrovanUiTheme.MutedText);
            if (actionButton == null)
            {
                GameObject button = new GameObject("Action", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                    typeof(Button), typeof(GarrovanButton), typeof(LayoutElement));
                button.transform.SetParent(transform, false);
                actionButton = button.GetComponent<GarrovanButton>();
                LayoutElement element = button.GetComponent<LayoutElement>();
                element.preferredWidth = 180f;
                element.preferredHeight = 42f;
            }
        }

        private TMP_Text CreateText(string name, float size, FontStyles style, Color color)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI),
                typeof(LayoutElement));
            textObject.transform.SetParent(transform, false);
            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            text.raycastTarget = false;
            // The name picks the height: "Title" gets 34 and any other name gets 64.
            textObject.GetComponent<LayoutElement>().preferredHeight = name == "Title" ? 34f : 64f;
            return text;
        }
    }

    /// <summary>
    /// RequireComponent makes sure the HorizontalLayoutGroup that Awake reads is always present.
    /// </summary>
    [RequireComponent(typeof(RectTransform), typeof(HorizontalLayoutGroup))]
    public sealed class GarrovanTabs : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<GarrovanButton> buttons =
            new System.Collections.Generic.List<GarrovanButton>();
        private readonly System.Collections.Generic.List<GameObject> pages =
            new System.Collections.Generic.List<GameObject>();

        /// <summary>
        /// Stays at -1 until the first Select that succeeds.
        /// </summary>
        public int SelectedIndex { get; private set; } = -1;
        public event System.Action<int> Changed;

        private void Awake()
        {
            HorizontalLayoutGroup group = GetComponent<HorizontalLayoutGroup>();
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = true;
        }

        /// <summary>
        /// Every child of this object is destroyed before the new tabs are built. Pages are matched
        /// to buttons by index, and the starting tab is chosen without raising Changed. With three
        /// labels and a selectedIndex of 5, the clamp gives 2.
        /// </summary>
        public void SetTabs(System.Collections.Generic.IReadOnlyList<string> labels,
            System.Collections.Generic.IReadOnlyList<GameObject> tabPages = null, int selectedIndex = 0)
        {
            ClearButtons();
            for (int index = 0; index < (labels?.Count ?? 0); index++)
            {
                // The loop variable is copied so that each button's callback selects its own
                // index.
                int captured = index;
                GameObject tab = new GameObject("Tab_" + index, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                    typeof(Button), typeof(GarrovanButton), typeof(LayoutElement));
                tab.transform.SetParent(transform, false);
                GarrovanButton button = tab.GetComponent<GarrovanButton>();
                button.Configure(labels[index], () => Select(captured));
                tab.GetComponent<LayoutElement>().preferredHeight = GarrovanUiTheme.CompactHeight;
                buttons.Add(button);
            }
            pages.Clear();
            if (tabPages != null)
            {
                for (int index = 0; index < tabPages.Count; index++)
                {
                    pages.Add(tabPages[index]);
                }
            }
            // With no labels the clamp gives 0, so Select returns early and the tab state is left
            // as it was.
            Select(Mathf.Clamp(selectedIndex, 0, Mathf.Max(0, buttons.Count - 1)), false);
        }

        public void Select(int index, bool notify = true)
        {
            // Indexes outside the button range are ignored, so Changed is never raised for them.
            if (index < 0 || index >= buttons.Count)
            {
                return;
            }
            SelectedIndex = index;
            for (int cursor = 0; cursor < buttons.Count; cursor++)
            {
                buttons[cursor].Selected = cursor == index;
            }
            // Pages with no matching button are always deactivated, and null entries are skipped.
            for (int cursor = 0; cursor < pages.Count; cursor++)
            {
                if (pages[cursor] != null)
                {
                    pages[cursor].SetActive(cursor == index);
                }
            }
            if (notify)
            {
                Changed?.Invoke(index);
            }
        }

        private void ClearButtons()
        {
            for (int index = transform.childCount - 1; index >= 0; index--)
            {
                // Destroy is deferred until the end of the frame, which is why the loop runs from
                // the last child down. The old children are still present while the new tabs are
                // being added.
                Destroy(transform.GetChild(index).gameObject);
            }
            buttons.Clear();
        }
    }

    public sealed class GarrovanTooltip : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, so the most recently woken tooltip replaces any earlier one. OnDestroy
        /// clears it only if it still points to itself.
        /// </summary>
        private static GarrovanTooltip instance;

        [SerializeField] private RectTransform panel;
        [SerializeField] private TMP_Text text;
        private object owner;

        private void Awake()
        {
            instance = this;
            BuildIfNeeded();
            panel.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Runs only while the panel is visible. It places the panel's top-left pivot 18 units
        /// right of and 18 below the mouse, then pulls it back inside the canvas.
        /// </summary>
        private void LateUpdate()
        {
            if (panel == null || !panel.gameObject.activeSelf)
            {
                return;
            }
            Vector2 mouse = MousePosition();
            panel.position = mouse + new Vector2(18f, -18f);
            ClampToCanvas();
        }

        public static void Show(string value, RectTransform anchor = null, object requestedOwner = null)
        {
            // The anchor's canvas is used only when no instance exists yet. Once one exists, it
            // stays on the canvas it was first placed under.
            GarrovanTooltip tooltip = EnsureInstance(anchor != null ? anchor.GetComponentInParent<Canvas>() : null);
            // Hide can be limited to a caller. With no requestedOwner, the anchor becomes the
            // owner.
            tooltip.owner = requestedOwner ?? anchor;
            tooltip.text.text = value ?? string.Empty;
            tooltip.panel.gameObject.SetActive(true);
            // The layout is rebuilt immediately so the size fitter gives the panel its new size
            // before the clamp runs in LateUpdate.
            LayoutRebuilder.ForceRebuildLayoutImmediate(tooltip.panel);
        }

        public static void Hide(object requestedOwner = null)
        {
            if (instance == null)
            {
                return;
            }
            // A Hide from a different owner is ignored. A null requestedOwner, or a tooltip that
            // has no owner, always hides it. The comparison is by reference.
            if (requestedOwner != null && instance.owner != null && requestedOwner != instance.owner)
            {
                return;
            }
            instance.owner = null;
            instance.panel.gameObject.SetActive(false);
        }

        private static GarrovanTooltip EnsureInstance(Canvas preferredCanvas)
        {
            if (instance != null)
            {
                return instance;
            }
            Canvas canvas = preferredCanvas != null ? preferredCanvas : FindAnyObjectByType<Canvas>();
            // Adding the component as the object is created runs its Awake at once, which sets the
            // instance and builds the panel before this method returns.
            GameObject container = new GameObject("GarrovanTooltip", typeof(RectTransform), typeof(GarrovanTooltip));
            if (canvas != null)
            {
                container.transform.SetParent(canvas.transform, false);
            }
            else
            {
                // When no canvas exists, the tooltip gets its own overlay canvas. Its high sorting
                // order draws it above canvases with a lower order.
                Canvas rootCanvas = container.AddComponent<Canvas>();
                rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                rootCanvas.sortingOrder = 32760;
                container.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            }
            return container.GetComponent<GarrovanTooltip>();
        }

        private void BuildIfNeeded()
        {
            // If both references were assigned in the scene, nothing is built.
            if (panel != null && text != null)
            {
                return;
            }
            GameObject panelObject = new GameObject("Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(ContentSizeFitter), typeof(VerticalLayoutGroup));
            panelObject.transform.SetParent(transform, false);
            panel = panelObject.GetComponent<RectTransform>();
            // The top-left pivot makes the position set in LateUpdate the panel's top-left corner.
            panel.pivot = new Vector2(0f, 1f);
            panelObject.GetComponent<Image>().color = GarrovanUiTheme.Panel;
            VerticalLayoutGroup layout = panelObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 8, 8);
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = panelObject.GetComponent<ContentSizeFitter>();
            // The fitter sizes the panel to its layout's preferred size, so the panel grows with
            // the text and its 12/8 padding.
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(panel, false);
            text = textObject.GetComponent<TextMeshProUGUI>();
            text.fontSize = 15f;
            text.color = GarrovanUiTheme.Text;
            text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            text.raycastTarget = false;
            LayoutElement element = textObject.AddComponent<LayoutElement>();
            element.preferredWidth = 300f;
            element.minWidth = 120f;
            // This moves the panel to the end of its sibling list, so it draws after the tooltip's
            // other children.
            panel.SetAsLastSibling();
        }

        private static Vector2 MousePosition()
        {
            // The mouse from the Input System package is used only when an EventSystem with an
            // input module is active and a mouse device exists. Otherwise the legacy Input
            // position is used.
            if (UnityEngine.EventSystems.EventSystem.current != null &&
                UnityEngine.EventSystems.EventSystem.current.currentInputModule != null)
            {
                return UnityEngine.InputSystem.Mouse.current == null
                    ? (Vector2)Input.mousePosition
                    : UnityEngine.InputSystem.Mouse.current.position.ReadValue();
            }
            return Input.mousePosition;
        }

        private void ClampToCanvas()
        {
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            RectTransform canvasRect = canvas.transform as RectTransform;
            Vector3[] corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            // The canvas edges are taken in the same world space as the panel's corners.
            Vector3[] canvasCorners = new Vector3[4];
            canvasRect.GetWorldCorners(canvasCorners);
            Vector3 adjustment = Vector3.zero;
            // Corner 2 is top-right and corner 0 is bottom-left. If the right edge is at 1950 and
            // the canvas's right edge at 1920, adjustment.x is -30.
            if (corners[2].x > canvasCorners[2].x)
            {
                adjustment.x -= corners[2].x - canvasCorners[2].x;
            }
            if (corners[0].x < canvasCorners[0].x)
            {
                adjustment.x += canvasCorners[0].x - corners[0].x;
            }
            // The bottom-edge check raises the panel. If the bottom is at -40 and the canvas
            // bottom is at 0, adjustment.y becomes +40.
            if (corners[0].y < canvasCorners[0].y)
            {
                adjustment.y += canvasCorners[0].y - corners[0].y;
            }
            if (corners[2].y > canvasCorners[2].y)
            {
                adjustment.y -= corners[2].y - canvasCorners[2].y;
            }
            // When the panel is wider than the canvas, both horizontal checks apply. With the
            // panel from -10 to 1950 on a canvas from 0 to 1920, the shift is -30 + 10 = -20.
            panel.position += adjustment;
        }
    }
}
