/*
 * Creates each reusable control as a new GameObject with every component it needs, attaches it
 * under the given parent and returns the control's own component. Labelled controls are configured
 * before they are returned. Sizing goes through LayoutElement, using theme heights or a size
 * supplied by the caller. The loading overlay is anchored to fill its parent instead. The empty
 * and error states take a flexible height.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components
{
    /// <summary>Создает базовые переиспользуемые контролы из системного шрифта.</summary>
    public static class GarrovanUiFactory
    {
        /// <summary>
        /// Label and optional click action are set through Configure before return, and the height
        /// is fixed at ControlHeight (48).
        /// </summary>
        public static GarrovanButton Button(Transform parent, string name, string label, UnityAction action = null)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button),
                typeof(GarrovanButton), typeof(LayoutElement));
            // Passing false keeps local coordinates, so the new RectTransform is laid out in the
            // parent's UI space.
            go.transform.SetParent(parent, false);
            var button = go.GetComponent<GarrovanButton>();
            button.Configure(label, action);
            go.GetComponent<LayoutElement>().preferredHeight = GarrovanUiTheme.ControlHeight;
            return button;
        }

        public static GarrovanIconButton IconButton(Transform parent, string name, string label, Sprite icon,
            UnityAction action = null)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button),
                typeof(GarrovanIconButton), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var button = go.GetComponent<GarrovanIconButton>();
            button.Configure(label, action);
            // The icon is applied after Configure has set the label.
            button.SetIcon(icon, true);
            go.GetComponent<LayoutElement>().preferredHeight = GarrovanUiTheme.ControlHeight;
            return button;
        }

        /// <summary>
        /// The size goes straight into the preferred width and height, so Vector2(64, 64) asks for
        /// a 64 by 64 slot. Nothing else is configured, so the caller must fill the slot.
        /// </summary>
        public static GarrovanItemSlot ItemSlot(Transform parent, string name, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button),
                typeof(GarrovanItemSlot), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.preferredWidth = size.x;
            layout.preferredHeight = size.y;
            return go.GetComponent<GarrovanItemSlot>();
        }

        /// <summary>
        /// When no placeholder argument is passed, the default text is used.
        /// </summary>
        public static GarrovanSearchField SearchField(Transform parent, string name, string placeholder = "Поиск")
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(TMP_InputField), typeof(GarrovanSearchField), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var field = go.GetComponent<GarrovanSearchField>();
            // The field is configured after it is parented, and its height is then fixed at
            // ControlHeight.
            field.Configure(placeholder);
            go.GetComponent<LayoutElement>().preferredHeight = GarrovanUiTheme.ControlHeight;
            return field;
        }

        public static GarrovanLoadingOverlay LoadingOverlay(Transform parent, string name = "LoadingOverlay")
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(GarrovanLoadingOverlay));
            go.transform.SetParent(parent, false);
            // Anchors spanning 0 to 1 with zero offsets stretch the overlay over the whole parent
            // rect, whatever the parent's size.
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go.GetComponent<GarrovanLoadingOverlay>();
        }

        public static GarrovanEmptyState EmptyState(Transform parent, string name = "EmptyState")
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(GarrovanEmptyState), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            // A flexible height of 1 lets the empty state take leftover vertical space in a
            // vertical layout.
            go.GetComponent<LayoutElement>().flexibleHeight = 1f;
            return go.GetComponent<GarrovanEmptyState>();
        }

        public static GarrovanErrorState ErrorState(Transform parent, string name = "ErrorState")
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(GarrovanErrorState), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            // Same flexible sizing as the empty state, so either view can fill the same slot.
            go.GetComponent<LayoutElement>().flexibleHeight = 1f;
            return go.GetComponent<GarrovanErrorState>();
        }

        public static GarrovanTabs Tabs(Transform parent, string name = "Tabs")
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup),
                typeof(GarrovanTabs), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            // Tabs use CompactHeight (38), which is shorter than the 48 used by buttons and
            // fields.
            go.GetComponent<LayoutElement>().preferredHeight = GarrovanUiTheme.CompactHeight;
            return go.GetComponent<GarrovanTabs>();
        }

        public static GarrovanTableRow TableRow(Transform parent, string name)
        {
            // The row's Image, layout group and LayoutElement are listed before GarrovanTableRow,
            // so they already exist when its Awake configures them.
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(HorizontalLayoutGroup), typeof(LayoutElement), typeof(GarrovanTableRow));
            go.transform.SetParent(parent, false);
            return go.GetComponent<GarrovanTableRow>();
        }
    }
}
