/*
 * Builds a modal confirm dialog entirely in code. Show creates a full-screen dimmed overlay under
 * the given parent, stores the cancel callback and calls Build. Build lays out a centered panel
 * with a title, a wrapping message and a row holding the cancel and confirm buttons. Either button
 * destroys the dialog and then runs its stored callback, while Close destroys it without running
 * either.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components;

/// <summary>
/// Small modal confirmation dialog. Spawns itself into a canvas.
/// </summary>
public sealed class GarrovanConfirmDialog : MonoBehaviour
{
    TMP_Text? titleText;
    TMP_Text? messageText;
    Button? confirmButton;
    Button? cancelButton;
    Action? confirmed;
    Action? cancelled;

    /// <summary>
    /// This builds a full-screen overlay under canvasParent and returns the dialog so the caller
    /// can close it. Cancelling never invokes onConfirm; it invokes onCancel, if given.
    /// </summary>
    public static GarrovanConfirmDialog Show(
        Transform canvasParent,
        string title,
        string message,
        string confirmLabel,
        Action onConfirm,
        string cancelLabel = "Отмена",
        Action? onCancel = null)
    {
        var root = new GameObject(
            "ConfirmDialog",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(GarrovanConfirmDialog));
        // Passing false keeps local values, so the 0..1 anchors with zero offsets below make the
        // overlay cover the whole parent.
        root.transform.SetParent(canvasParent, false);
        var rootRect = (RectTransform)root.transform;
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;
        // The semi-transparent Image also receives pointer raycasts, which keeps clicks from
        // reaching controls behind the dialog.
        root.GetComponent<Image>().color = new Color(0, 0, 0, 0.72f);

        var dialog = root.GetComponent<GarrovanConfirmDialog>();
        dialog.cancelled = onCancel;
        dialog.Build(title, message, confirmLabel, cancelLabel, onConfirm);
        // As the last sibling the dialog draws over the parent's other children and is hit first
        // by raycasts.
        root.transform.SetAsLastSibling();
        return dialog;
    }

    void Build(string title, string message, string confirmLabel, string cancelLabel, Action onConfirm)
    {
        confirmed = onConfirm;

        var panel = new GameObject(
            "Panel",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(VerticalLayoutGroup));
        panel.transform.SetParent(transform, false);
        var panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        // With both anchors at the center, sizeDelta is the panel's actual size, 460 by 230.
        panelRect.sizeDelta = new Vector2(460f, 230f);
        panel.GetComponent<Image>().color = GarrovanUiTheme.Panel;

        var layout = panel.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(20, 20, 18, 18);
        layout.spacing = 12f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        // Children take the full inner width but keep the preferred heights set on their
        // LayoutElements.
        layout.childForceExpandHeight = false;

        titleText = CreateText(panel.transform, "Title", title, 22f, FontStyles.Bold, 42f);
        messageText = CreateText(panel.transform, "Message", message, 15f, FontStyles.Normal, 94f);
        messageText.textWrappingMode = TextWrappingModes.Normal;

        var actions = new GameObject("Actions", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        actions.transform.SetParent(panel.transform, false);
        actions.GetComponent<LayoutElement>().preferredHeight = 42f;
        var actionLayout = actions.GetComponent<HorizontalLayoutGroup>();
        actionLayout.spacing = 10f;
        actionLayout.childControlWidth = true;
        actionLayout.childControlHeight = true;
        actionLayout.childForceExpandWidth = true;
        actionLayout.childForceExpandHeight = true;

        // Cancel is added first, so it sits left of Confirm in the horizontal row.
        cancelButton = CreateButton(actions.transform, "Cancel", cancelLabel, () => Cancel());
        confirmButton = CreateButton(actions.transform, "Confirm", confirmLabel, () => Confirm());
    }

    static TMP_Text CreateText(Transform parent, string name, string value, float size, FontStyles style, float height)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TMP_Text>();
        text.text = value ?? string.Empty;
        text.fontSize = size;
        text.fontStyle = style;
        text.color = GarrovanUiTheme.Text;
        text.alignment = TextAlignmentOptions.Left;
        go.GetComponent<LayoutElement>().preferredHeight = height;
        return text;
    }

    static Button CreateButton(Transform parent, string name, string label, Action action)
    {
        // The lambda wraps action in a null check before handing it to the factory, and only the
        // Button component of the result is kept.
        return GarrovanUiFactory.Button(parent, name, label, () => action?.Invoke()).GetComponent<Button>();
    }

    void Confirm()
    {
        // The callback is read before Close and run after it; Destroy takes effect at the end of
        // the frame, so the callback runs with the dialog already scheduled for removal.
        var action = confirmed;
        Close();
        action?.Invoke();
    }

    void Cancel()
    {
        var action = cancelled;
        Close();
        action?.Invoke();
    }

    /// <summary>
    /// Public so the caller can dismiss the dialog from outside, in which case neither callback
    /// runs.
    /// </summary>
    public void Close()
    {
        Destroy(gameObject);
    }
}
