using System;
using Garrovan.Game.Client;
using Garrovan.Game.Localization;
using Garrovan.Game.UI.Components;
using UnityEngine;

namespace Garrovan.Game.UI
{
    /// <summary>
    /// A yes/no question on its own canvas above the menus; title and message are localization keys.
    /// </summary>
    public static class UiConfirmationDialog
    {
        public static void Show(string titleKey, string messageKey, Action onConfirm, Action onCancel)
        {
            var canvasObject = new GameObject("UiConfirmationDialog", typeof(RectTransform));
            RuntimeMenuKit.CreateCanvas(canvasObject, 31000);
            // The canvas goes with the dialog, whichever button closes it.
            GarrovanConfirmDialog.Show(
                canvasObject.transform,
                GameLocalization.Get(titleKey),
                GameLocalization.Get(messageKey),
                GameLocalization.Get("common.yes"),
                () => { UnityEngine.Object.Destroy(canvasObject); onConfirm?.Invoke(); },
                GameLocalization.Get("common.no"),
                () => { UnityEngine.Object.Destroy(canvasObject); onCancel?.Invoke(); });
        }
    }
}
