/*
 * Draws one inventory-style slot and turns pointer input into caller callbacks and a drag ghost.
 * Bind stores the item id, slot id, callbacks and tooltip and repaints the icon, label, count and
 * background, and Clear goes back through Bind with an empty item. Setup first runs EnsureVisuals,
 * which finds or builds the child graphics by name, so the slot works with or without prefab
 * children. A drag creates a ghost image on the nearest parent Canvas, moves it with the pointer
 * and destroys it in OnEndDrag, while the static ActiveDrag names the source slot for the whole
 * drag.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components
{
    /// <summary>
    /// Игровой слот предмета: показывает иконку, количество и поддерживает перетаскивание.
    /// Логика сервера и владения предметами не дублируется: UI вызывает внешние команды.
    /// </summary>
    [RequireComponent(typeof(RectTransform), typeof(Image), typeof(Button))]
    public sealed class GarrovanItemSlot : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Serialized values may be left empty: EnsureVisuals replaces icon, labelText,
        /// quantityText and selectionBorder with the children named Icon, Label, Quantity and
        /// Selection, and uses this object's Image when background is unset.
        /// </summary>
        [SerializeField] private Image background;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text quantityText;
        [SerializeField] private TMP_Text labelText;
        [SerializeField] private Image selectionBorder;

        /// <summary>
        /// Either callback may be null; that button's clicks are then ignored.
        /// </summary>
        private Action<GarrovanItemSlot> clicked;
        private Action<GarrovanItemSlot> secondaryClicked;
        private string tooltip;
        /// <summary>
        /// Drag state. OnBeginDrag sets all three, and OnEndDrag clears the ghost and its group but
        /// keeps the canvas.
        /// </summary>
        private Canvas dragCanvas;
        private RectTransform dragGhost;
        private CanvasGroup dragCanvasGroup;
        /// <summary>
        /// Static, so there is one drag source at a time for all slots. Only the slot that set it
        /// clears it, in OnEndDrag, which also runs when the slot is disabled (or destroyed).
        /// </summary>
        public static GarrovanItemSlot ActiveDrag { get; private set; }
        public string SlotId { get; private set; } = string.Empty;
        public ulong ItemInstanceId { get; private set; }
        public bool Occupied { get; private set; }

        private void Awake()
        {
            EnsureVisuals();
        }

        /// <summary>
        /// Hide takes this slot as owner, so a tooltip shown by this slot does not outlive it when
        /// the slot is disabled or destroyed; a drag from it ends there too, ghost and all.
        /// </summary>
        private void OnDisable()
        {
            GarrovanTooltip.Hide(this);
            OnEndDrag(null);
        }

        private void OnDestroy()
        {
            GarrovanTooltip.Hide(this);
        }

        public void Bind(ulong itemInstanceId,
            string slotId,
            string label,
            Sprite sprite,
            uint quantity,
            Action<GarrovanItemSlot> onClick = null,
            Action<GarrovanItemSlot> onSecondaryClick = null,
            string tooltipText = null)
        {
            EnsureVisuals();
            ItemInstanceId = itemInstanceId;
            SlotId = slotId ?? string.Empty;
            clicked = onClick;
            secondaryClicked = onSecondaryClick;
            tooltip = tooltipText ?? string.Empty;
            // A slot is occupied if it has any of a nonzero id, a sprite or a non-blank label. For
            // example, id 0 with no sprite and label "  " gives false, and id 0 with a label gives
            // true.
            Occupied = itemInstanceId != 0 || sprite != null || !string.IsNullOrWhiteSpace(label);
            icon.sprite = sprite;
            // With no sprite the Image is turned off, so no plain colored box is drawn in place of
            // the icon.
            icon.enabled = sprite != null;
            labelText.text = label ?? string.Empty;
            // Counts of 0 and 1 show nothing, and 5 shows ×5.
            quantityText.text = quantity > 1 ? $"×{quantity}" : string.Empty;
            background.color = Occupied ? GarrovanUiTheme.SurfaceRaised : GarrovanUiTheme.Surface;
        }

        public void SetSelected(bool selected)
        {
            EnsureVisuals();
            // EnsureVisuals keeps the border's earlier state, and this line then applies the
            // requested one.
            selectionBorder.enabled = selected;
        }

        /// <summary>
        /// Keeps the slot id, callbacks and tooltip, and resets the item id to 0, the icon and the
        /// count. The slot label alone does not make the cleared slot occupied.
        /// </summary>
        public void Clear(string slotLabel = "Пусто")
        {
            Bind(0, SlotId, slotLabel, null, 0, clicked, secondaryClicked, tooltip);
            Occupied = false;
            background.color = GarrovanUiTheme.Surface;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // The right button goes to the secondary callback, and the left and middle buttons
            // both go to the primary one.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                secondaryClicked?.Invoke(this);
                return;
            }
            clicked?.Invoke(this);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A blank tooltip shows nothing, but OnPointerExit still calls Hide for this owner.
            if (!string.IsNullOrWhiteSpace(tooltip))
            {
                GarrovanTooltip.Show(tooltip, transform as RectTransform, this);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            GarrovanTooltip.Hide(this);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Slots with item id 0 never start a drag. For example, a slot bound with id 0 and
            // only a label is occupied but still can't be dragged.
            if (!Occupied || ItemInstanceId == 0)
            {
                return;
            }

            // ActiveDrag is set before the canvas check, so a slot with no parent Canvas still
            // counts as the drag source but shows no ghost.
            ActiveDrag = this;
            GarrovanTooltip.Hide(this);
            dragCanvas = GetComponentInParent<Canvas>();
            if (dragCanvas == null)
            {
                return;
            }

            // The ghost is parented to the canvas, not the slot, so it is not clipped or moved by
            // the slot's own layout.
            var ghostObject = new GameObject("ItemDragGhost", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(CanvasGroup));
            ghostObject.transform.SetParent(dragCanvas.transform, false);
            dragGhost = (RectTransform)ghostObject.transform;
            dragGhost.sizeDelta = new Vector2(72, 72);
            var ghostImage = ghostObject.GetComponent<Image>();
            // Without a sprite the ghost is a plain box in the SurfaceRaised color.
            ghostImage.sprite = icon != null ? icon.sprite : null;
            ghostImage.color = ghostImage.sprite != null ? Color.white : GarrovanUiTheme.SurfaceRaised;
            ghostImage.preserveAspect = true;
            // With raycastTarget and blocksRaycasts both off, the ghost under the pointer catches
            // no raycasts, so the target beneath it still gets pointer and drop events.
            ghostImage.raycastTarget = false;
            dragCanvasGroup = ghostObject.GetComponent<CanvasGroup>();
            dragCanvasGroup.alpha = 0.88f;
            dragCanvasGroup.blocksRaycasts = false;
            // Places the ghost under the pointer at once instead of waiting for the first OnDrag.
            SetGhostPosition(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drags that created no ghost, from an empty slot or with no canvas, have nothing to
            // move.
            if (ActiveDrag != this || dragGhost == null)
            {
                return;
            }
            SetGhostPosition(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // eventData is not read here, which lets OnDisable pass null.
            if (ActiveDrag == this)
            {
                ActiveDrag = null;
            }
            if (dragGhost != null)
            {
                // Destroy takes effect at the end of the frame, so the fields are nulled at once
                // to keep OnDrag from moving the ghost in the meantime.
                Destroy(dragGhost.gameObject);
            }
            dragGhost = null;
            dragCanvasGroup = null;
        }

        private void SetGhostPosition(PointerEventData eventData)
        {
            if (dragGhost == null || dragCanvas == null)
            {
                return;
            }
            var canvasRect = dragCanvas.transform as RectTransform;
            // Screen Space - Overlay canvases convert screen points without a camera, so null is
            // passed, and other modes use the canvas's worldCamera.
            var camera = dragCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : dragCanvas.worldCamera;
            // The result is in the canvas's local space, which suits the ghost because it is a
            // direct child of the canvas. If the conversion fails, the ghost stays where it was.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, eventData.position, camera, out var localPoint))
            {
                dragGhost.localPosition = localPoint;
            }
        }

        /// <summary>
        /// Safe to repeat: children are looked up by name and their layout is reapplied each time,
        /// and a shown selection border stays shown. It runs on Awake, Bind and SetSelected.
        /// </summary>
        private void EnsureVisuals()
        {
            bool selected = selectionBorder != null && selectionBorder.enabled;
            background = background != null ? background : GetComponent<Image>();
            var button = GetComponent<Button>();
            // The Button's color tint targets the background, so hover and press tint the slot
            // itself.
            button.transition = Selectable.Transition.ColorTint;
            button.targetGraphic = background;
            icon = FindOrCreateImage("Icon");
            var iconRect = icon.rectTransform;
            iconRect.anchorMin = new Vector2(.5f, .5f);
            iconRect.anchorMax = new Vector2(.5f, .5f);
            iconRect.pivot = new Vector2(.5f, .5f);
            // The icon is a fixed 52×52 square centered in the slot and does not stretch with it.
            iconRect.sizeDelta = new Vector2(52, 52);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            labelText = FindOrCreateText("Label", TextAlignmentOptions.BottomLeft, 13);
            var labelRect = labelText.rectTransform;
            // The label is a strip along the bottom edge, 20 units tall (offsets 4 to 24) and
            // inset 6 on each side.
            labelRect.anchorMin = new Vector2(0, 0);
            labelRect.anchorMax = new Vector2(1, 0);
            labelRect.offsetMin = new Vector2(6, 4);
            labelRect.offsetMax = new Vector2(-6, 24);
            quantityText = FindOrCreateText("Quantity", TextAlignmentOptions.BottomRight, 14);
            var qtyRect = quantityText.rectTransform;
            // The quantity fills the slot inset by 5 and sits in the bottom-right corner through
            // its alignment, so it shares that corner with the label strip.
            qtyRect.anchorMin = Vector2.zero;
            qtyRect.anchorMax = Vector2.one;
            qtyRect.offsetMin = new Vector2(5, 5);
            qtyRect.offsetMax = new Vector2(-5, -5);
            selectionBorder = FindOrCreateImage("Selection");
            selectionBorder.color = GarrovanUiTheme.Primary;
            selectionBorder.raycastTarget = false;
            var selectionRect = selectionBorder.rectTransform;
            selectionRect.anchorMin = Vector2.zero;
            selectionRect.anchorMax = Vector2.one;
            // The selection rectangle extends 2 units past the slot on every side.
            selectionRect.offsetMin = new Vector2(-2, -2);
            selectionRect.offsetMax = new Vector2(2, 2);
            // As the first sibling it is drawn before the icon and texts, so they stay visible
            // over it.
            selectionBorder.transform.SetAsFirstSibling();
            selectionBorder.enabled = selected;
        }

        private Image FindOrCreateImage(string name)
        {
            // transform.Find matches direct children by name. If a match has no Image, a new child
            // with the same name is created.
            var existing = transform.Find(name);
            if (existing != null && existing.TryGetComponent<Image>(out var existingImage))
            {
                return existingImage;
            }
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            obj.transform.SetParent(transform, false);
            return obj.GetComponent<Image>();
        }

        private TMP_Text FindOrCreateText(string name, TextAlignmentOptions alignment, float size)
        {
            var existing = transform.Find(name);
            if (existing != null && existing.TryGetComponent<TMP_Text>(out var existingText))
            {
                return existingText;
            }
            // Font size, alignment, color and overflow are set only on a newly created text, so
            // existing children keep their own settings.
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            obj.transform.SetParent(transform, false);
            var text = obj.GetComponent<TMP_Text>();
            text.fontSize = size;
            text.alignment = alignment;
            text.color = GarrovanUiTheme.Text;
            text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }
    }
}
