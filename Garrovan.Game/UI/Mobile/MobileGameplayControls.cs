/*
 * Builds and runs an on-screen touch overlay for mobile play. Create makes or reuses one
 * persistent canvas, and Build lays out a look drag area, a movement joystick and sprint and jump
 * buttons inside a safe-area rectangle. Nested handler components turn pointer events into calls
 * on the aliased Input API: look deltas, a move vector scaled to at most length 1, a sprint flag
 * and a queued jump. Each frame, Update refits the safe area and switches input and visibility on
 * or off depending on whether UI layers are open. Disable and destroy reset Input, so no control
 * stays pressed.
 */
namespace Garrovan.Game.UI.Mobile
{
    using Garrovan.Game.Client.Application.Settings;
    using Garrovan.Game.Client.Input;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using Input = Garrovan.Game.Client.Input.AndroidMobileInput;

    [DisallowMultipleComponent]
    public sealed class MobileGameplayControls : MonoBehaviour
    {
        /// <summary>
        /// Reference resolution for the CanvasScaler; all pixel sizes and offsets in Build are in
        /// these reference units and scale with the screen, blended halfway between width and
        /// height matching.
        /// </summary>
        private const float ReferenceWidth = 1920f;
        private const float ReferenceHeight = 1080f;

        private RectTransform safeAreaRoot;
        private CanvasGroup canvasGroup;
        /// <summary>
        /// The safe area and screen size last applied, compared each frame so the root is only
        /// re-anchored when one of them changes.
        /// </summary>
        private Rect lastSafeArea;
        private Vector2Int lastScreenSize;
        /// <summary>
        /// Null means no state has been applied yet, so the next Update's comparison fails against
        /// both true and false and always writes the input and canvas state.
        /// </summary>
        private bool? inputActive;

        /// <summary>
        /// Returns null on non-mobile platforms, so callers must handle a null result; otherwise at
        /// most one instance is kept by reusing any existing one.
        /// </summary>
        public static MobileGameplayControls Create()
        {
            if (!Application.isMobilePlatform)
            {
                return null;
            }

            MobileGameplayControls existing = FindAnyObjectByType<MobileGameplayControls>();
            if (existing != null)
            {
                return existing;
            }

            GameObject root = new GameObject("MobileGameplayControls");
            // The overlay outlives scene loads, which is why Create looks for an existing instance
            // before building another.
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(ReferenceWidth, ReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            MobileGameplayControls component = root.AddComponent<MobileGameplayControls>();
            // Build fills canvasGroup and safeAreaRoot, which Update and ApplySafeArea rely on, so
            // it must run before the component's first Update.
            component.Build();
            return component;
        }

        /// <summary>
        /// Deactivating first makes OnDisable run at once, because Destroy itself only takes effect
        /// later in the frame.
        /// </summary>
        public void Release()
        {
            Input.Reset();
            if (gameObject != null)
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
            }
        }

        private void Build()
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            // Clamped to 0.25..1, so a stored opacity of 0.1 shows as 0.25; Update re-derives
            // alpha the same way whenever input toggles.
            float opacity = Mathf.Clamp(GameSettingsStore.Current.Controls.Mobile.ControlsOpacity, 0.25f, 1f);
            canvasGroup.alpha = opacity;

            safeAreaRoot = CreateRect(transform, "SafeArea");
            safeAreaRoot.anchorMin = Vector2.zero;
            safeAreaRoot.anchorMax = Vector2.one;
            safeAreaRoot.offsetMin = Vector2.zero;
            safeAreaRoot.offsetMax = Vector2.zero;

            // The look area spans from 38% of the safe width to the right edge and the full
            // height, leaving the left side to the joystick.
            RectTransform lookArea = CreateRect(safeAreaRoot, "LookArea");
            lookArea.anchorMin = new Vector2(0.38f, 0f);
            lookArea.anchorMax = Vector2.one;
            lookArea.offsetMin = Vector2.zero;
            lookArea.offsetMax = Vector2.zero;
            Image lookImage = lookArea.gameObject.AddComponent<Image>();
            // Nearly transparent, but an Image is still needed so the area receives pointer
            // raycasts.
            lookImage.color = new Color(0f, 0f, 0f, 0.001f);
            lookImage.raycastTarget = true;
            lookArea.gameObject.AddComponent<MobileLookSurface>();

            // With a stored size of 1.0 the base is 210 units, its centre sits at (250, 230) from
            // the safe area's bottom-left, the knob is 92.4 units wide and it can travel 79.8
            // units.
            float joystickSize = Mathf.Clamp(GameSettingsStore.Current.Controls.Mobile.JoystickSize, 0.65f, 1.5f);
            float baseSize = 210f * joystickSize;
            RectTransform joystickArea = CreateRect(safeAreaRoot, "MoveJoystick");
            joystickArea.anchorMin = joystickArea.anchorMax = new Vector2(0f, 0f);
            joystickArea.pivot = new Vector2(0.5f, 0.5f);
            joystickArea.sizeDelta = new Vector2(baseSize, baseSize);
            joystickArea.anchoredPosition = new Vector2(145f + baseSize * 0.5f, 125f + baseSize * 0.5f);
            Image joystickBackground = joystickArea.gameObject.AddComponent<Image>();
            joystickBackground.color = new Color(0.08f, 0.12f, 0.16f, 0.58f);

            RectTransform knob = CreateRect(joystickArea, "Knob");
            knob.anchorMin = knob.anchorMax = new Vector2(0.5f, 0.5f);
            knob.pivot = new Vector2(0.5f, 0.5f);
            float knobSize = baseSize * 0.44f;
            knob.sizeDelta = new Vector2(knobSize, knobSize);
            Image knobImage = knob.gameObject.AddComponent<Image>();
            knobImage.color = new Color(0.25f, 0.72f, 1f, 0.78f);
            knobImage.raycastTarget = false;

            MobileMoveJoystick joystick = joystickArea.gameObject.AddComponent<MobileMoveJoystick>();
            joystick.Configure(joystickArea, knob, baseSize * 0.38f);

            // Both buttons anchor to the bottom-right corner, so negative x offsets move them left
            // from that corner.
            CreateHoldButton(safeAreaRoot, "Sprint", "БЕГ", new Vector2(1f, 0f), new Vector2(-285f, 150f), 145f,
                sprint => Input.SetSprint(sprint));
            CreateTapButton(safeAreaRoot, "Jump", "ПРЫЖОК", new Vector2(1f, 0f), new Vector2(-125f, 255f), 155f,
                Input.QueueJump);

            // Forced because lastSafeArea and lastScreenSize still hold their defaults, and the
            // anchors must be set even if the real values happen to match them.
            ApplySafeArea(true);
        }

        private void Update()
        {
            ApplySafeArea(false);
            // Controls work only on mobile and while no router layers are open.
            bool active = Application.isMobilePlatform && !Garrovan.Game.UI.Navigation.UiScreenRouter.HasOpenLayers;
            // Only transitions go on, so the canvas flags and Input.SetActive are not rewritten
            // every frame.
            if (active == inputActive)
            {
                return;
            }

            inputActive = active;
            Input.SetActive(active);
            canvasGroup.interactable = active;
            canvasGroup.blocksRaycasts = active;
            // When inactive the overlay is fully hidden and stops blocking raycasts, so taps reach
            // UI beneath it; opacity is re-read from settings on each reactivation.
            canvasGroup.alpha = active ? Mathf.Clamp(GameSettingsStore.Current.Controls.Mobile.ControlsOpacity, 0.25f, 1f) : 0f;
        }

        private void OnEnable()
        {
            // Input stays off until the next Update decides whether controls should be active.
            // Because inputActive is unset, that first Update reapplies the canvas group state.
            inputActive = null;
            Input.SetActive(false);
        }

        private void OnDisable()
        {
            // Clears Input so a held joystick or sprint does not stay applied while the overlay is
            // off.
            Input.Reset();
        }

        private void OnDestroy()
        {
            Input.Reset();
        }

        private void ApplySafeArea(bool force)
        {
            // Guards the divisions below against a zero-sized screen and skips work before Build
            // has run.
            if (safeAreaRoot == null || Screen.width <= 0 || Screen.height <= 0)
            {
                return;
            }

            Rect safeArea = Screen.safeArea;
            Vector2Int screenSize = new Vector2Int(Screen.width, Screen.height);
            if (!force && safeArea == lastSafeArea && screenSize == lastScreenSize)
            {
                return;
            }

            lastSafeArea = safeArea;
            lastScreenSize = screenSize;
            // Converts the pixel safe area to anchor fractions: on a 2400x1080 screen with a safe
            // area from x=100 to x=2300, the x anchors become about 0.042 and 0.958.
            safeAreaRoot.anchorMin = new Vector2(safeArea.xMin / Screen.width, safeArea.yMin / Screen.height);
            safeAreaRoot.anchorMax = new Vector2(safeArea.xMax / Screen.width, safeArea.yMax / Screen.height);
            safeAreaRoot.offsetMin = Vector2.zero;
            safeAreaRoot.offsetMax = Vector2.zero;
        }

        private static RectTransform CreateRect(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local transform at its defaults relative to the
            // parent instead of preserving a world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static void CreateHoldButton(RectTransform parent, string name, string label, Vector2 anchor,
            Vector2 position, float size, System.Action<bool> changed)
        {
            RectTransform button = CreateButtonVisual(parent, name, label, anchor, position, size);
            button.gameObject.AddComponent<MobileHoldButton>().Configure(changed);
        }

        private static void CreateTapButton(RectTransform parent, string name, string label, Vector2 anchor,
            Vector2 position, float size, System.Action pressed)
        {
            RectTransform button = CreateButtonVisual(parent, name, label, anchor, position, size);
            button.gameObject.AddComponent<MobileTapButton>().Configure(pressed);
        }

        private static RectTransform CreateButtonVisual(RectTransform parent, string name, string label, Vector2 anchor,
            Vector2 position, float size)
        {
            RectTransform rect = CreateRect(parent, name);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = position;

            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0.08f, 0.12f, 0.16f, 0.66f);

            RectTransform labelRect = CreateRect(rect, "Label");
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            TextMeshProUGUI text = labelRect.gameObject.AddComponent<TextMeshProUGUI>();
            text.text = label;
            text.alignment = TextAlignmentOptions.Center;
            // The font is 16% of the button size with a floor of 18, giving 23.2 for the 145-unit
            // sprint button and 24.8 for the 155-unit jump button.
            text.fontSize = Mathf.Max(18f, size * 0.16f);
            text.color = Color.white;
            // The label ignores raycasts so presses land on the button's Image, where the handler
            // component lives.
            text.raycastTarget = false;
            return rect;
        }

        private sealed class MobileLookSurface : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
        {
            /// <summary>
            /// int.MinValue marks no owning pointer; the first finger down claims the surface, and
            /// other fingers are ignored until it lifts.
            /// </summary>
            private int pointerId = int.MinValue;

            public void OnPointerDown(PointerEventData eventData)
            {
                if (pointerId != int.MinValue)
                {
                    return;
                }
                pointerId = eventData.pointerId;
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (eventData.pointerId != pointerId)
                {
                    return;
                }
                // The event delta is the pointer's screen movement since the last drag event,
                // passed through unscaled.
                Input.AddLook(eventData.delta);
            }

            public void OnPointerUp(PointerEventData eventData)
            {
                if (eventData.pointerId == pointerId)
                {
                    pointerId = int.MinValue;
                }
            }
        }

        private sealed class MobileMoveJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
        {
            private RectTransform area;
            private RectTransform knob;
            private float radius;
            private int pointerId = int.MinValue;

            public void Configure(RectTransform areaRect, RectTransform knobRect, float movementRadius)
            {
                area = areaRect;
                knob = knobRect;
                // The floor of 1 keeps the division in UpdateValue from dividing by zero or a tiny
                // radius.
                radius = Mathf.Max(1f, movementRadius);
            }

            public void OnPointerDown(PointerEventData eventData)
            {
                if (pointerId != int.MinValue)
                {
                    return;
                }
                pointerId = eventData.pointerId;
                UpdateValue(eventData);
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (eventData.pointerId != pointerId)
                {
                    return;
                }
                UpdateValue(eventData);
            }

            /// <summary>
            /// Only the owning pointer's release recentres the knob and zeroes movement; another
            /// finger lifting changes nothing.
            /// </summary>
            public void OnPointerUp(PointerEventData eventData)
            {
                if (eventData.pointerId != pointerId)
                {
                    return;
                }
                pointerId = int.MinValue;
                if (knob != null)
                {
                    knob.anchoredPosition = Vector2.zero;
                }
                Input.SetMove(Vector2.zero);
            }

            private void UpdateValue(PointerEventData eventData)
            {
                if (area == null)
                {
                    return;
                }
                // If the screen point cannot be mapped into the area, the previous knob position
                // and move value stay as they were.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
                {
                    return;
                }

                // The local point is measured from the area's centre pivot; with radius 79.8, a
                // touch at (159.6, 0) clamps to (79.8, 0) and sends (1, 0), while (40, 0) sends
                // about (0.5, 0).
                Vector2 clamped = Vector2.ClampMagnitude(localPoint, radius);
                if (knob != null)
                {
                    knob.anchoredPosition = clamped;
                }
                Input.SetMove(clamped / radius);
            }
        }

        private sealed class MobileHoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            private System.Action<bool> changed;

            public void Configure(System.Action<bool> handler)
            {
                changed = handler;
            }

            public void OnPointerDown(PointerEventData eventData)
            {
                changed?.Invoke(true);
            }

            public void OnPointerUp(PointerEventData eventData)
            {
                changed?.Invoke(false);
            }

            /// <summary>
            /// Sliding the finger off the button counts as a release, so sprint is not left on; the
            /// handler may then get false a second time on pointer up.
            /// </summary>
            public void OnPointerExit(PointerEventData eventData)
            {
                changed?.Invoke(false);
            }

            /// <summary>
            /// Releases the hold if the button is disabled while pressed.
            /// </summary>
            private void OnDisable()
            {
                changed?.Invoke(false);
            }
        }

        private sealed class MobileTapButton : MonoBehaviour, IPointerDownHandler
        {
            private System.Action pressed;

            public void Configure(System.Action handler)
            {
                pressed = handler;
            }

            /// <summary>
            /// Fires on press, not release, once per pointer down.
            /// </summary>
            public void OnPointerDown(PointerEventData eventData)
            {
                pressed?.Invoke();
            }
        }
    }
}
