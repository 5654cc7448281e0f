/*
 * Turns a UI Image into a drop zone for GarrovanItemSlot drags. While GarrovanItemSlot.ActiveDrag
 * holds a slot, hovering tints the background with the valid or invalid color according to the
 * accepts predicate. A drop that passes the predicate is handed to the dropped callback, and the
 * resting color returns on exit, drop and disable.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components;

/// <summary>
/// Generic Unity drop target for inventory, shop, and repair scenes.
/// </summary>
[RequireComponent(typeof(RectTransform), typeof(Image))]
public sealed class GarrovanDropTarget : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler
{
    Image? background;
    Func<GarrovanItemSlot, bool>? accepts;
    Action<GarrovanItemSlot>? dropped;
    Color normalColor;
    Color validColor = new(0.16f, 0.38f, 0.24f, 1f);
    Color invalidColor = new(0.42f, 0.16f, 0.16f, 1f);

    public string TargetId { get; private set; } = string.Empty;

    void Awake()
    {
        background = GetComponent<Image>();
        normalColor = background.color;
    }

    public void Configure(string targetId, Func<GarrovanItemSlot, bool>? canAccept, Action<GarrovanItemSlot>? onDrop)
    {
        background = background != null ? background : GetComponent<Image>();
        // Re-reads the resting color, so a tint applied between Awake and Configure becomes the
        // one restored later.
        normalColor = background.color;
        TargetId = targetId ?? string.Empty;
        accepts = canAccept;
        dropped = onDrop;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        var slot = GarrovanItemSlot.ActiveDrag;
        if (slot == null)
        {
            return;
        }

        // A null predicate accepts every slot.
        background!.color = accepts == null || accepts(slot) ? validColor : invalidColor;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        background!.color = normalColor;
    }

    public void OnDrop(PointerEventData eventData)
    {
        background!.color = normalColor;
        var slot = GarrovanItemSlot.ActiveDrag;
        if (slot == null)
        {
            return;
        }

        // Checked again at drop time, so a rejected slot never reaches the callback, even without
        // a hover first.
        if (accepts != null && !accepts(slot))
        {
            return;
        }

        dropped?.Invoke(slot);
    }

    void OnDisable()
    {
        if (background != null)
        {
            // Clears a highlight left behind if the pointer-exit event doesn't arrive while the
            // target is disabled.
            background.color = normalColor;
        }
    }
}
