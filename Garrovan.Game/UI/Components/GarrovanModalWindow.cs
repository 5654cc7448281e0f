/*
 * Builds and runs a modal panel: a vertical layout with a header row, holding a bold title and a
 * close button, above a content area that callers fill through ContentRoot. The layout is built
 * once, by Awake or Configure, unless a content root is already assigned. Configure sets the title
 * and wires an optional overlay button. Open activates the window and brings it to the front, and
 * Close hides it and raises Closed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Components
{
    [RequireComponent(typeof(RectTransform), typeof(Image))]
    public sealed class GarrovanModalWindow : MonoBehaviour
    {
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private RectTransform contentRoot;
        [SerializeField] private GarrovanIconButton closeButton;
        [SerializeField] private Image overlay;
        /// <summary>
        /// Raised on every Close call, whether from the close button, the overlay or a caller,
        /// after the object is deactivated.
        /// </summary>
        public event Action Closed;
        public RectTransform ContentRoot => contentRoot;

        private void Awake()
        {
            BuildIfNeeded();
        }

        public void Configure(string title, bool closeOnOverlay = false)
        {
            BuildIfNeeded();
            titleText.text = title ?? string.Empty;
            if (overlay != null)
            {
                var button = overlay.GetComponent<Button>();
                if (button == null)
                {
                    button = overlay.gameObject.AddComponent<Button>();
                }
                // RemoveAllListeners drops the runtime listeners from earlier Configure calls, so
                // repeated calls do not add Close twice. When closeOnOverlay is false, the overlay
                // button is left with no runtime listener.
                button.onClick.RemoveAllListeners();
                if (closeOnOverlay)
                {
                    button.onClick.AddListener(Close);
                }
            }
        }

        public void Open()
        {
            gameObject.SetActive(true);
            // As the last sibling it draws after the others, so the window appears above them.
            transform.SetAsLastSibling();
        }

        public void Close()
        {
            // Deactivating first means Closed handlers see the window already hidden.
            gameObject.SetActive(false);
            Closed?.Invoke();
        }

        private void BuildIfNeeded()
        {
            // The panel color is applied on every call, even when the build is skipped.
            GetComponent<Image>().color = GarrovanUiTheme.Panel;
            // An assigned contentRoot, from the inspector or an earlier build, marks the layout as
            // done, so the header and content are never created twice.
            if (contentRoot != null)
            {
                return;
            }
            var layout = GetComponent<VerticalLayoutGroup>();
            if (layout == null) layout = gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 14, 14);
            layout.spacing = 10;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var header = new GameObject("Header", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            header.transform.SetParent(transform, false);
            header.GetComponent<LayoutElement>().preferredHeight = 46;
            var headerLayout = header.GetComponent<HorizontalLayoutGroup>();
            headerLayout.spacing = 8;
            headerLayout.childControlWidth = true;
            headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = false;
            headerLayout.childForceExpandHeight = true;
            var title = new GameObject("Title", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(LayoutElement));
            title.transform.SetParent(header.transform, false);
            titleText = title.GetComponent<TMP_Text>();
            titleText.fontSize = 24;
            titleText.fontStyle = FontStyles.Bold;
            titleText.alignment = TextAlignmentOptions.Left;
            titleText.color = GarrovanUiTheme.Text;
            // flexibleWidth 1 lets the title take the spare header width, which pushes the close
            // button to the right end.
            title.GetComponent<LayoutElement>().flexibleWidth = 1;
            var close = new GameObject("Close", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(GarrovanIconButton), typeof(LayoutElement));
            close.transform.SetParent(header.transform, false);
            closeButton = close.GetComponent<GarrovanIconButton>();
            closeButton.Configure("×", Close);
            var closeLayout = close.GetComponent<LayoutElement>();
            closeLayout.preferredWidth = 46;
            closeLayout.preferredHeight = 38;
            var content = new GameObject("Content", typeof(RectTransform), typeof(LayoutElement));
            content.transform.SetParent(transform, false);
            contentRoot = (RectTransform)content.transform;
            // flexibleHeight 1 gives the content the height left after the 46-unit header, the
            // 10-unit spacing and the 14-unit top and bottom padding.
            content.GetComponent<LayoutElement>().flexibleHeight = 1;
        }
    }
}
