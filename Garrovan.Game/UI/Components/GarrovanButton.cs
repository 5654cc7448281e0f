/*
 * Styles a Unity UI Button with a themed background Image and a centered TextMeshPro label, and
 * sends click and hover sounds to the shared UI audio service. EnsureReferences finds or creates
 * the parts and reapplies the styling each time it runs. Configure, SetText and SetAction call it
 * first, so they work whether or not Awake has run. RefreshVisual then paints the background from
 * the selected flag, and subclasses can extend both Awake and RefreshVisual.
 */
using Garrovan.Game.UI.Feedback;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components;

/// <summary>
/// Reusable Unity UI button with a scene-friendly Inspector skin.
/// </summary>
[RequireComponent(typeof(RectTransform), typeof(Image), typeof(Button))]
public class GarrovanButton : MonoBehaviour, IPointerEnterHandler
{
    [SerializeField] protected Button? button;
    [SerializeField] protected Image? background;
    [SerializeField] protected TMP_Text? label;
    /// <summary>
    /// Picks the background color in RefreshVisual; a value set in the Inspector shows from Awake,
    /// and the Selected property repaints at once.
    /// </summary>
    [SerializeField] bool selected;

    public Button Button => button!;
    public TMP_Text? Label => label;

    public bool Interactable
    {
        // Reads false while no Button is resolved, and the setter does nothing then, because
        // neither looks the Button up itself.
        get => button != null && button.interactable;
        set
        {
            if (button != null)
            {
                button.interactable = value;
            }
        }
    }

    public bool Selected
    {
        get => selected;
        set
        {
            selected = value;
            RefreshVisual();
        }
    }

    protected virtual void Awake()
    {
        EnsureReferences();
        RefreshVisual();
    }

    public virtual void Configure(string text, UnityAction? action = null)
    {
        EnsureReferences();
        SetText(text);
        // Clears earlier runtime listeners so repeated Configure calls don't stack callbacks; the
        // click sound is added after the action, so it plays after it.
        button!.onClick.RemoveAllListeners();
        if (action != null)
        {
            button.onClick.AddListener(action);
        }

        button.onClick.AddListener(() => GarrovanUiAudioService.Shared.Play(GarrovanUiSound.Click));

        RefreshVisual();
    }

    public void SetText(string? text)
    {
        EnsureReferences();
        label!.text = text ?? string.Empty;
    }

    public void SetAction(UnityAction? action)
    {
        EnsureReferences();
        // Unlike Configure, this adds no click-sound listener, and RemoveAllListeners drops the
        // one Configure added.
        button!.onClick.RemoveAllListeners();
        if (action != null)
        {
            button.onClick.AddListener(action);
        }
    }

    public void SetBusy(bool busy, string busyText = "Загрузка...")
    {
        // Clearing busy only re-enables the button and leaves the busy text shown, so callers
        // restore their own label; a blank busyText keeps the current label.
        Interactable = !busy;
        if (busy && !string.IsNullOrWhiteSpace(busyText))
        {
            SetText(busyText);
        }
    }

    protected void EnsureReferences()
    {
        // Serialized references win, and components on this GameObject, which RequireComponent
        // guarantees, fill any gaps.
        background = background != null ? background : GetComponent<Image>();
        button = button != null ? button : GetComponent<Button>();

        if (label == null)
        {
            // Passing true includes inactive children, so a hidden label is reused rather than
            // duplicated.
            label = GetComponentInChildren<TMP_Text>(true);
        }

        if (label == null)
        {
            var labelObject = new GameObject(
                "Label",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(transform, false);
            label = labelObject.GetComponent<TMP_Text>();
            var rect = (RectTransform)labelObject.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(14f, 5f);
            rect.offsetMax = new Vector2(-14f, -5f);
        }

        // Style is reapplied on every run, so font, size or color set elsewhere on the label is
        // overwritten the next time EnsureReferences runs.
        label.alignment = TextAlignmentOptions.Center;
        label.fontStyle = FontStyles.Bold;
        label.fontSize = 18f;
        label.color = GarrovanUiTheme.Text;
        label.raycastTarget = false;
        label.overflowMode = TextOverflowModes.Ellipsis;

        button!.targetGraphic = background;
        button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic };
        var colors = button.colors;
        // Button tints multiply the Image color, so white leaves the theme color from
        // RefreshVisual unchanged at rest.
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(0.96f, 0.98f, 1f, 1f);
        colors.pressedColor = new Color(0.82f, 0.86f, 0.92f, 1f);
        colors.disabledColor = new Color(0.52f, 0.52f, 0.52f, 0.72f);
        colors.fadeDuration = 0.08f;
        button.colors = colors;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (button != null && button.interactable)
        {
            GarrovanUiAudioService.Shared.Play(GarrovanUiSound.Hover);
        }
    }

    protected virtual void RefreshVisual()
    {
        if (background != null)
        {
            background.color = selected ? GarrovanUiTheme.Primary : GarrovanUiTheme.SurfaceRaised;
        }
    }
}
