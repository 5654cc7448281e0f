/*
 * Queues short on-screen messages and shows them one at a time in the top-right corner of a canvas
 * that persists across scene loads. The static Show call skips blank text and reaches the shared
 * instance, creating it on first use. Awake then builds the canvas and host, and any second
 * instance destroys itself. Each message is queued, and one coroutine works through the queue. For
 * each toast it fades and slides a panel in, waits, slides it back out and destroys it.
 */
using System.Collections;
using System.Collections.Generic;
using Garrovan.Game.Client;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Feedback
{
    public sealed class GarrovanToastService : MonoBehaviour
    {
        private static GarrovanToastService instance;
        /// <summary>
        /// Pending toasts in arrival order, each with its duration already clamped.
        /// </summary>
        private readonly Queue<(string message, GarrovanToastType type, float duration)> queue = new Queue<(string, GarrovanToastType, float)>();
        private RectTransform host;
        /// <summary>
        /// True while Process is running; Enqueue reads it to decide whether a new coroutine is
        /// needed.
        /// </summary>
        private bool showing;

        /// <summary>
        /// The first access creates a host object that survives scene loads. AddComponent runs
        /// Awake at once, so Build has finished before this returns.
        /// </summary>
        public static GarrovanToastService Shared
        {
            get
            {
                if (instance != null) return instance;
                var go = new GameObject("GarrovanToastService");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GarrovanToastService>();
                return instance;
            }
        }

        public static void Show(string message, GarrovanToastType type = GarrovanToastType.Info, float duration = 2.6f)
        {
            // Null, empty or whitespace-only text never reaches the queue.
            if (string.IsNullOrWhiteSpace(message)) return;
            Shared.Enqueue(message, type, duration);
        }

        private void Awake()
        {
            // A second component keeps the first one as the instance and removes its own object
            // before building anything.
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            Build();
        }

        private void Build()
        {
            var canvasGo = new GameObject("ToastCanvas");
            canvasGo.transform.SetParent(transform, false);
            // Sort order 45000 is meant to draw the toast canvas above ordinary UI canvases.
            RuntimeMenuKit.CreateCanvas(canvasGo, 45000);
            var go = new GameObject("ToastHost", typeof(RectTransform), typeof(VerticalLayoutGroup));
            host = go.GetComponent<RectTransform>(); host.SetParent(canvasGo.transform, false);
            // Anchor and pivot both sit at the top-right. The -24, -24 offset places the host's
            // corner 24 units left of and below the canvas corner.
            host.anchorMin = host.anchorMax = new Vector2(1f, 1f);
            host.pivot = new Vector2(1f, 1f);
            host.anchoredPosition = new Vector2(-24f, -24f);
            host.sizeDelta = new Vector2(390f, 600f);
            var layout = host.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.UpperRight;
            layout.childControlHeight = false;
            layout.childControlWidth = true;
        }

        private void Enqueue(string message, GarrovanToastType type, float duration)
        {
            // Durations are clamped to 1–8 seconds; 0.5 becomes 1 and 20 becomes 8.
            queue.Enqueue((message, type, Mathf.Clamp(duration, 1f, 8f)));
            // Only one processor runs; later toasts wait in the queue and show one at a time.
            if (!showing) StartCoroutine(Process());
        }

        private IEnumerator Process()
        {
            showing = true;
            while (queue.Count > 0)
            {
                var toast = queue.Dequeue();
                // Waiting on the nested routine makes each toast finish its exit before the next
                // one is dequeued.
                yield return ShowToast(toast.message, toast.type, toast.duration);
            }
            // Reset only after the queue drains; an Enqueue during playback is picked up by the
            // running loop.
            showing = false;
        }

        private IEnumerator ShowToast(string message, GarrovanToastType type, float duration)
        {
            var go = new GameObject("Toast", typeof(RectTransform), typeof(CanvasGroup), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(host, false);
            var rect = (RectTransform)go.transform;
            // Toasts have a fixed height of 74. Their width matches the host's 390.
            rect.sizeDelta = new Vector2(390f, 74f);
            // Placed by hand at the host's top-right corner: the host's layout group would
            // otherwise override the slide below. One toast shows at a time.
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
            var image = go.GetComponent<Image>();
            image.color = ResolveColor(type);
            var text = RuntimeMenuKit.CreateText("Message", rect, message, UiPlatformProfile.BodyFontSize, FontStyles.Normal, TextAlignmentOptions.Left);
            RuntimeMenuKit.Stretch(text.rectTransform, 16f, 10f, 16f, 10f);
            var group = go.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            // The panel starts 34 units right of its resting spot and fully transparent. It then
            // moves to offset zero over 0.16 s while fading in.
            rect.anchoredPosition = new Vector2(34f, 0f);
            yield return GarrovanUiMotion.FadeAndSlide(group, rect, 0f, 1f, new Vector2(34f, 0f), Vector2.zero, 0.16f);
            // Realtime wait keeps toasts timing out while timeScale is 0 during pause.
            yield return new WaitForSecondsRealtime(duration);
            // The exit reverses the entrance in 0.14 s. A toast with the default 2.6 s stays on
            // screen for about 2.9 s in total.
            yield return GarrovanUiMotion.FadeAndSlide(group, rect, 1f, 0f, Vector2.zero, new Vector2(34f, 0f), 0.14f);
            Destroy(go);
        }

        /// <summary>
        /// Picks a nearly opaque background per toast type, with alpha 0.97.
        /// </summary>
        private static Color ResolveColor(GarrovanToastType type)
        {
            switch (type)
            {
                case GarrovanToastType.Success: return new Color(0.12f, 0.42f, 0.24f, .97f);
                case GarrovanToastType.Warning: return new Color(0.56f, 0.36f, 0.08f, .97f);
                case GarrovanToastType.Error: return new Color(0.55f, 0.13f, 0.15f, .97f);
                // Info and any unlisted type fall back to the blue background.
                default: return new Color(0.12f, 0.28f, 0.52f, .97f);
            }
        }
    }
}
