/*
 * Extends GarrovanButton with a 24-unit icon Image pinned to the left edge and an optional hidden
 * label. EnsureIcon resolves the icon from the serialized field, then from a direct child named
 * Icon, and creates one only when both fail. Awake runs it after the base class has resolved the
 * label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components;

/// <summary>
/// Square Unity UI action button with an optional sprite icon.
/// Uses the same interaction as <see cref="GarrovanButton"/> and adds no input handling.
/// </summary>
public sealed class GarrovanIconButton : GarrovanButton
{
    [SerializeField] Image? icon;
    [SerializeField] bool hideLabel;

    public Image? Icon => icon;

    protected override void Awake()
    {
        // Runs the base first so Label is resolved before EnsureIcon applies hideLabel.
        base.Awake();
        EnsureIcon();
    }

    public void SetIcon(Sprite? sprite, bool preserveAspect = true)
    {
        EnsureIcon();
        icon!.sprite = sprite;
        icon.preserveAspect = preserveAspect;
        // An Image with no sprite draws a plain rectangle, so a null sprite disables the Image
        // instead.
        icon.enabled = sprite != null;
    }

    public void SetLabelVisible(bool visible)
    {
        // The stored flag is read only by EnsureIcon, and only on a call that still has to resolve
        // the icon.
        hideLabel = !visible;
        if (Label != null)
        {
            Label.gameObject.SetActive(visible);
        }
    }

    void EnsureIcon()
    {
        if (icon != null)
        {
            return;
        }

        var existingIcon = transform.Find("Icon");
        if (existingIcon != null)
        {
            icon = existingIcon.GetComponent<Image>();
        }

        if (icon == null)
        {
            var go = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(transform, false);
            icon = go.GetComponent<Image>();
            var rect = icon.rectTransform;
            rect.anchorMin = new Vector2(0.0f, 0.5f);
            rect.anchorMax = new Vector2(0.0f, 0.5f);
            rect.pivot = new Vector2(0.0f, 0.5f);
            rect.anchoredPosition = new Vector2(10f, 0f);
            rect.sizeDelta = new Vector2(24f, 24f);
            // Keeps the icon from catching clicks meant for the button.
            icon.raycastTarget = false;
        }

        if (hideLabel && Label != null)
        {
            Label.gameObject.SetActive(false);
        }
    }
}
