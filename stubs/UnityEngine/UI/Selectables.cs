// Part of the engine stand-in: uGUI selectables. They hold their state and raise their events:
// setting a value raises onValueChanged, the ...WithoutNotify forms do not, and a pointer click
// (dispatched by the host) presses a button, flips a toggle or opens a dropdown's item list.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { ColorTint = 1 }

        // The active and enabled selectables, in creation order.
        public static Selectable[] allSelectablesArray => FindObjectsByType<Selectable>().Where(s => s.IsActive()).ToArray();

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;

        // A canvas group above the selectable that is not interactable disables it too.
        public virtual bool IsInteractable()
        {
            // Unity's Selectable stops walking up at a canvas group that ignores parent groups.
            // This walk checks every ancestor, so a non-interactable group above such a group
            // still disables the selectable here.
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable) return false;
                }
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool on;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public bool isOn
        {
            get => on;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (on == value) return;
            on = value;
            if (sendCallback) onValueChanged.Invoke(on);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float minimum;
        private float maximum = 1f;
        private bool whole;
        private float current;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float minValue
        {
            get => minimum;
            set { minimum = value; Set(current, true); }
        }

        public float maxValue
        {
            get => maximum;
            set { maximum = value; Set(current, true); }
        }

        public bool wholeNumbers
        {
            get => whole;
            set { whole = value; Set(current, true); }
        }

        public virtual float value
        {
            get => whole ? Mathf.Round(current) : current;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            var clamped = Mathf.Clamp(input, minimum, maximum);
            if (whole) clamped = Mathf.Round(clamped);
            if (current == clamped) return;
            current = clamped;
            if (sendCallback) onValueChanged.Invoke(clamped);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }

        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { AutoHideAndExpandViewport = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        /// <summary>
        /// In this stub the value is only stored. Unity's setter moves the content inside the
        /// viewport, and its getter reads back from the content's position.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;

        /// <summary>
        /// Unity zeroes the scroll velocity here, but this stub keeps no velocity, so the call does
        /// nothing.
        /// </summary>
        public void StopMovement() { }
    }

    public class Dropdown : Selectable, IPointerClickHandler
    {
        public class DropdownEvent : UnityEvent<int> { }

        public class OptionData
        {
            public OptionData(string text) => this.text = text;

            public string text { get; set; }
        }

        private int current;
        private GameObject list;

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public List<OptionData> options { get; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        public int value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool sendCallback)
        {
            if (input == current || options.Count == 0) return;
            current = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(current);
        }

        public void AddOptions(List<string> optionList)
        {
            foreach (var text in optionList) options.Add(new OptionData(text));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(current, 0, options.Count - 1)].text ?? string.Empty : string.Empty;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Unity's OnPointerClick opens the list for any pointer button, while this one opens
            // it only for the left button.
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) Show();
        }

        // The item list is built under the root canvas as "Dropdown List" with one toggle per option,
        // named "Item i: text" as the engine names them; clicking one selects that option.
        public void Show()
        {
            // Unity's Show returns when the dropdown is inactive or not interactable, and it adds
            // a blocker that closes the list on an outside click. This Show checks neither state
            // and adds no blocker.
            if (list != null || options.Count == 0) return;
            var canvas = GetComponentInParent<Canvas>();
            Transform root = canvas != null ? canvas.transform : transform;
            for (var t = root.parent; t != null; t = t.parent)
            {
                if (t.GetComponent<Canvas>() != null) root = t;
            }

            list = new GameObject("Dropdown List", typeof(RectTransform));
            list.transform.SetParent(root, false);
            for (var i = 0; i < options.Count; i++)
            {
                var index = i;
                var item = new GameObject("Item " + i + ": " + options[i].text, typeof(RectTransform), typeof(Toggle));
                item.transform.SetParent(list.transform, false);
                var label = new GameObject("Item Label", typeof(RectTransform), typeof(Text));
                label.transform.SetParent(item.transform, false);
                label.GetComponent<Text>().text = options[i].text ?? string.Empty;
                var toggle = item.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == current);
                toggle.onValueChanged.AddListener(_ => OnSelectItem(index));
            }
        }

        public void Hide()
        {
            // Unity fades the list out, destroys it after the fade and then selects the dropdown
            // again. Here the list is deactivated and destroyed at once, and the selection stays
            // as it was.
            if (list == null) return;
            list.SetActive(false);
            Destroy(list);
            list = null;
        }

        private void OnSelectItem(int index)
        {
            Hide();
            value = index;
        }

        protected override void OnDisable() => Hide();
    }
}
