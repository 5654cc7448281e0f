/*
 * Shows a full-screen loading layer that tints the screen, turns a spinner and shows a message,
 * with an optional progress bar. BuildIfNeeded restyles the root and fills in any unassigned part,
 * and Awake, Show and SetProgress call it before touching those parts. The showCalled flag lets
 * Awake, which on an inactive object first runs inside Show's SetActive(true), know whether to
 * hide itself. Hide only deactivates the object, so the message and progress stay for the next
 * Show.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components
{
    /// <summary>
    /// Полноэкранный overlay загрузки.
    /// Недостающие spinner/message/progress создаются в Awake() и при каждом Show()/SetProgress().
    /// </summary>
    [RequireComponent(typeof(RectTransform), typeof(Image))]
    public sealed class GarrovanLoadingOverlay : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second; at 160 a full turn takes 360 / 160 = 2.25 seconds.
        /// </summary>
        [SerializeField] private float rotationSpeed = 160f;
        [SerializeField] private RectTransform spinner;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private Slider progress;
        private bool showCalled;

        /// <summary>
        /// An overlay that starts active starts hidden; one that starts inactive wakes in its first
        /// Show, which it must not undo.
        /// </summary>
        private void Awake()
        {
            BuildIfNeeded();
            if (!showCalled) gameObject.SetActive(false);
        }

        private void Update()
        {
            // Unscaled time keeps the spinner turning while Time.timeScale is 0, for example
            // during a pause. The negative angle turns it clockwise.
            if (spinner != null) spinner.Rotate(0f, 0f, -rotationSpeed * Time.unscaledDeltaTime);
        }

        public void Show(string message = "Загрузка...", float normalizedProgress = -1f)
        {
            BuildIfNeeded();
            // Must be set before SetActive(true): if that call wakes the object, Awake reads this
            // flag and leaves the overlay shown.
            showCalled = true;
            gameObject.SetActive(true);
            // Moving it to the end of its parent's children draws it above the other children of
            // that parent.
            transform.SetAsLastSibling();
            messageText.text = message ?? string.Empty;
            // A negative value, such as the default -1, hides the bar. A value of 1.7 shows it and
            // is clamped to 1.
            var hasProgress = normalizedProgress >= 0f;
            progress.gameObject.SetActive(hasProgress);
            if (hasProgress) progress.value = Mathf.Clamp01(normalizedProgress);
        }

        public void SetProgress(float value, string message = null)
        {
            BuildIfNeeded();
            // Shows the bar even if Show hid it, but does not activate the overlay itself.
            progress.gameObject.SetActive(true);
            progress.value = Mathf.Clamp01(value);
            if (message != null) messageText.text = message;
        }

        public void Hide() => gameObject.SetActive(false);

        private void BuildIfNeeded()
        {
            // Runs on every call, so the colour and the full-stretch layout are reapplied each
            // time.
            GetComponent<Image>().color = GarrovanUiTheme.Overlay;
            var root = (RectTransform)transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            if (spinner == null)
            {
                var go = new GameObject("Spinner", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.transform.SetParent(transform, false);
                spinner = (RectTransform)go.transform;
                spinner.anchorMin = spinner.anchorMax = new Vector2(.5f,.5f);
                spinner.sizeDelta = new Vector2(42,42);
                go.GetComponent<Image>().color = GarrovanUiTheme.PrimaryHover;
            }
            if (messageText == null)
            {
                var textObj = new GameObject("Message", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                textObj.transform.SetParent(transform, false);
                messageText = textObj.GetComponent<TMP_Text>();
                messageText.fontSize = 18;
                messageText.alignment = TextAlignmentOptions.Center;
                messageText.color = GarrovanUiTheme.Text;
                var t = messageText.rectTransform;
                t.anchorMin = t.anchorMax = new Vector2(.5f,.5f);
                // The message sits 48 units below the centre, under the spinner.
                t.anchoredPosition = new Vector2(0,-48);
                t.sizeDelta = new Vector2(420,30);
            }
            if (progress == null)
            {
                // The default slider brings its background and fill images, both plain white without
                // sprites; the fill takes the primary colour, so the progress shows on the bar.
                var sliderObject = DefaultControls.CreateSlider(new DefaultControls.Resources());
                sliderObject.name = "Progress";
                sliderObject.transform.SetParent(transform, false);
                progress = sliderObject.GetComponent<Slider>();
                progress.fillRect.GetComponent<Image>().color = GarrovanUiTheme.Primary;
                var t = (RectTransform)sliderObject.transform;
                t.anchorMin = t.anchorMax = new Vector2(.5f,.5f);
                // The bar sits 82 units below the centre, under the message.
                t.anchoredPosition = new Vector2(0,-82);
                t.sizeDelta = new Vector2(320,14);
            }
        }
    }
}
