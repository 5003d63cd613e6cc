// Stand-in for the engine's UI parts (Unity UI with its rect transforms, images, texts, buttons and
// scroll views; UnityEvents; the event system; the Input System's devices; TextMeshPro's input field).
// Buttons run their listeners when the host clicks them; nothing is laid out on a screen.
using UnityEngine.Events;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }

        static Vector2 Mul(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Mul(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Mul(d, pivot); }
        }

        /// <summary>Its size: the parent's, between the anchors, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                // The rectangle always starts at (0, 0) here, whereas Unity places its corner at
                // minus the pivot times the size. With the default 0.5 pivot and 100 size, Unity
                // gives x and y of -50.
                var p = parent as RectTransform;
                var ps = p is null ? Vector2.zero : new Vector2(p.rect.width, p.rect.height);
                return new Rect(0, 0, ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
            }
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>The engine's callback, made from an ordinary Action.</summary>
    public sealed class UnityAction
    {
        internal readonly Action Call;
        private UnityAction(Action call) => Call = call;
        public static implicit operator UnityAction(Action a) => a == null ? null : new UnityAction(a);
    }

    public sealed class UnityAction<T>
    {
        internal readonly Action<T> Call;
        private UnityAction(Action<T> call) => Call = call;
        public static implicit operator UnityAction<T>(Action<T> a) => a == null ? null : new UnityAction<T>(a);
    }

    public class UnityEvent
    {
        internal List<UnityAction> Listeners = new();
        public void AddListener(UnityAction a) { if (a != null) Listeners.Add(a); }
        public void RemoveListener(UnityAction a) => Listeners.Remove(a);
        public void RemoveAllListeners() => Listeners.Clear();
        public void Invoke() { foreach (var l in Listeners.ToArray()) l.Call(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> _listeners = new();
        public void AddListener(UnityAction<T> a) { if (a != null) _listeners.Add(a); }
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T arg) { foreach (var l in _listeners.ToArray()) l.Call(arg); }
    }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : Graphic { public Sprite sprite { get; set; } }
    public class RectMask2D : Behaviour { }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new();

        /// <summary>A copied button answers to its own listeners, starting with the ones it was copied with.</summary>
        protected internal override Component CopyFor()
        {
            var b = (Button)base.CopyFor();
            b.onClick = new ButtonClickedEvent { Listeners = onClick.Listeners.ToList() };
            return b;
        }

        /// <summary>A player's click on it.</summary>
        public void Click() { if (interactable && gameObject.activeInHierarchy) onClick.Invoke(); }
    }

    public class InputField : Selectable { public string text { get; set; } = ""; }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public MovementType movementType { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject go) => currentSelectedGameObject = go;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The Input System's keys.</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>The keyboard as the Input System reads it; a test presses and releases its keys.</summary>
    public sealed class Keyboard
    {
        private readonly Dictionary<Key, Controls.KeyControl> _keys = new();
        /// <summary>
        /// Always a keyboard here, whereas the Input System gives null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        public Controls.KeyControl this[Key key] => _keys.TryGetValue(key, out var c) ? c : _keys[key] = new();

        public void Press(Key key) { var c = this[key]; c.wasPressedThisFrame |= !c.isPressed; c.isPressed = true; }
        public void Release(Key key) { var c = this[key]; c.wasReleasedThisFrame |= c.isPressed; c.isPressed = false; }
        /// <summary>The end of a frame: what went down or up is past.</summary>
        public void EndFrame() { foreach (var c in _keys.Values) c.wasPressedThisFrame = c.wasReleasedThisFrame = false; }
    }

    public sealed class Mouse
    {
        /// <summary>
        /// Always null here, whereas the Input System gives the current mouse and null only when
        /// none is present.
        /// </summary>
        public static Mouse current => null;
        public Controls.ButtonControl leftButton { get; } = new();
        public Controls.ButtonControl rightButton { get; } = new();
        public Controls.Vector2Control scroll { get; } = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }
        public bool isPressed { get; internal set; }
    }
    public sealed class KeyControl : ButtonControl { }
    /// <summary>
    /// Always zero here, whereas the Input System returns the scroll the device reported for the
    /// frame.
    /// </summary>
    public sealed class Vector2Control { public Vector2 ReadValue() => Vector2.zero; }
}

namespace Il2CppTMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable { public string text { get; set; } = ""; }
}
