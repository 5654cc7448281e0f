// Part of the engine stand-in: Input System devices and controls. The host queues key, button and
// pointer states; they take effect at the start of the next frame, which also sets the per-frame
// press and release edges.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // Unity's key order without its alias members (AltGr, LeftWindows, LeftCommand...).
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5
    }

    public abstract class InputControl
    {
        internal InputControl(InputDevice device, string name)
        {
            this.device = device;
            this.name = name;
        }

        public InputDevice device { get; }
        public string name { get; }

        // Applies the queued state at the start of a frame.
        internal virtual void Advance() { }

        internal virtual void Reset() { }
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>();

        internal InputDevice(string name) : base(null, name) { }

        internal T Add<T>(T control) where T : InputControl
        {
            controls.Add(control);
            return control;
        }

        internal override void Advance()
        {
            foreach (var control in controls) control.Advance();
        }

        internal override void Reset()
        {
            foreach (var control in controls) control.Reset();
        }
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] keys;

        /// <summary>
        /// Here current is one fixed instance created with the class and never null; in Unity it is
        /// null while no keyboard device is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private Keyboard() : base("Keyboard")
        {
            var values = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[values.Length - 1];
            for (var i = 1; i < values.Length; i++) keys[i - 1] = Add(new KeyControl(this, values[i]));
        }

        public KeyControl this[Key key] => key == Key.None ? throw new ArgumentOutOfRangeException(nameof(key)) : keys[(int)key - 1];
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl bKey => this[Key.B];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
    }

    public class Pointer : InputDevice
    {
        internal Pointer(string name) : base(name)
        {
            position = Add(new Vector2Control(this, "position"));
        }

        public Vector2Control position { get; }
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// Here current is one fixed instance and never null; in Unity it is null while no mouse
        /// device is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        private Mouse() : base("Mouse")
        {
            delta = Add(new Vector2Control(this, "delta"));
            leftButton = Add(new ButtonControl(this, "leftButton"));
            rightButton = Add(new ButtonControl(this, "rightButton"));
            middleButton = Add(new ButtonControl(this, "middleButton"));
        }

        public Vector2Control delta { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        // The delta is how far the position moved at the start of this frame.
        internal override void Advance()
        {
            // Here the delta is only the change between queued positions, so it stays zero unless
            // the host moves the position; in Unity it comes from the device's own motion reports.
            var before = position.ReadValue();
            base.Advance();
            delta.QueueValue(position.ReadValue() - before);
            delta.Advance();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        internal AxisControl(InputDevice device, string name) : base(device, name) { }

        internal float value;

        public float ReadValue() => value;
    }

    public class ButtonControl : AxisControl
    {
        private bool? queued;

        internal ButtonControl(InputDevice device, string name) : base(device, name) { }

        public bool isPressed => value > 0.5f;
        public bool wasPressedThisFrame { get; private set; }

        // Host side: the state this control takes at the start of the next frame.
        public void QueueState(bool pressed) => queued = pressed;

        internal override void Advance()
        {
            var before = isPressed;
            if (queued.HasValue) value = queued.Value ? 1f : 0f;
            queued = null;
            wasPressedThisFrame = isPressed && !before;
        }

        internal override void Reset()
        {
            value = 0f;
            queued = null;
            wasPressedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, Key key) : base(device, ControlName(key))
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        // Unity's control names: the key name with a lower-case first letter, digits as "1".."0".
        private static string ControlName(Key key)
        {
            var name = key.ToString();
            if (name.StartsWith("Digit", StringComparison.Ordinal)) return name.Substring(5);
            if (name.StartsWith("OEM", StringComparison.Ordinal)) return name.ToLowerInvariant();
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }

    public class Vector2Control : InputControl
    {
        private Vector2 value;
        private Vector2? queued;

        internal Vector2Control(InputDevice device, string name) : base(device, name) { }

        public Vector2 ReadValue() => value;

        // Host side: the value this control takes at the start of the next frame.
        public void QueueValue(Vector2 newValue) => queued = newValue;

        internal override void Advance()
        {
            if (queued.HasValue) value = queued.Value;
            queued = null;
        }

        internal override void Reset()
        {
            value = Vector2.zero;
            queued = null;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Unlike Unity's ReadOnlyArray, which implements IReadOnlyList, this struct implements no
    /// collection interface, so it offers only foreach, Count and the indexer, and LINQ cannot be
    /// used on it.
    /// </summary>
    public struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) => this.array = array;

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];

        public Enumerator GetEnumerator() => new Enumerator(array);

        public struct Enumerator
        {
            private readonly TValue[] array;
            private int index;

            internal Enumerator(TValue[] array)
            {
                this.array = array;
                index = -1;
            }

            public TValue Current => array[index];
            public bool MoveNext() => array != null && ++index < array.Length;
        }
    }
}
