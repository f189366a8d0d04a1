// Stand-in for Unity's Input System (UnityEngine.InputSystem): keyboard and mouse the host presses,
// per-frame press flags latched by InputSystem.Update, and key-bound actions (PlayerInput.actions).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum MouseButton { Left, Right, Middle }

    // Changes made by the host are seen from the next InputSystem.Update.
    public class ButtonControl
    {
        bool down, pressedSince;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedSince = true;
        }
        internal void Latch()
        {
            isPressed = down;
            wasPressedThisFrame = pressedSince;
            pressedSince = false;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Keyboard
    {
        readonly KeyControl[] keys;
        public static Keyboard current { get; set; }

        public Keyboard()
        {
            keys = new KeyControl[(int)Key.F12 + 1];
            for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl();
        }
        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || (int)key >= keys.Length) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[(int)key];
            }
        }
        public void Press(Key key) { this[key].Set(true); }
        public void Release(Key key) { this[key].Set(false); }
        internal void Latch() { foreach (KeyControl k in keys) k.Latch(); }
    }

    public class Mouse
    {
        public static Mouse current { get; set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        ButtonControl Button(MouseButton b) { return b == MouseButton.Left ? leftButton : b == MouseButton.Right ? rightButton : middleButton; }
        public void Press(MouseButton button) { Button(button).Set(true); }
        public void Release(MouseButton button) { Button(button).Set(false); }
        internal void Latch() { leftButton.Latch(); rightButton.Latch(); middleButton.Latch(); }
    }

    public static class InputSystem
    {
        // Called at the start of each frame: presses and releases since the last call become this frame's.
        public static void Update()
        {
            if (Keyboard.current != null) Keyboard.current.Latch();
            if (Mouse.current != null) Mouse.current.Latch();
        }
    }

    // A button bound to keys, or a 2D vector composite (up, down, left, right), read from Keyboard.current.
    public class InputAction
    {
        readonly Key[] keys;
        readonly bool composite;
        public string name { get; }

        public InputAction(string name, params Key[] keys) { this.name = name; this.keys = keys ?? new Key[0]; }
        InputAction(string name, Key[] keys, bool composite) : this(name, keys) { this.composite = composite; }
        public static InputAction Vector2Composite(string name, Key up, Key down, Key left, Key right) { return new InputAction(name, new[] { up, down, left, right }, true); }

        static bool Held(Key k) { return Keyboard.current != null && Keyboard.current[k].isPressed; }
        /// <summary>
        /// No enabled state is modelled here, so the action reads its keys at once; a Unity action
        /// reads as not pressed until it is enabled.
        /// </summary>
        public bool IsPressed()
        {
            if (composite) return ReadVector().sqrMagnitude > 0f;
            foreach (Key k in keys) if (Held(k)) return true;
            return false;
        }
        Vector2 ReadVector()
        {
            if (!composite) return new Vector2(IsPressed() ? 1f : 0f, 0f);
            float x = (Held(keys[3]) ? 1f : 0f) - (Held(keys[2]) ? 1f : 0f), y = (Held(keys[0]) ? 1f : 0f) - (Held(keys[1]) ? 1f : 0f);
            float len = (float)Math.Sqrt(x * x + y * y);
            return len > 0f ? new Vector2(x / len, y / len) : new Vector2(0f, 0f);
        }
        public TValue ReadValue<TValue>() where TValue : struct
        {
            object v;
            if (typeof(TValue) == typeof(Vector2)) v = ReadVector();
            else if (typeof(TValue) == typeof(float)) v = composite ? (float)Math.Sqrt(ReadVector().sqrMagnitude) : IsPressed() ? 1f : 0f;
            else if (typeof(TValue) == typeof(bool)) v = IsPressed();
            else throw new InvalidOperationException("Cannot read " + typeof(TValue).Name + " from " + name);
            return (TValue)v;
        }
    }

    public class InputActionAsset
    {
        public List<InputAction> actions { get; } = new List<InputAction>();

        /// <summary>
        /// Only a bare action name matches here; Unity's FindAction also accepts "map/action" paths
        /// and action IDs.
        /// </summary>
        public InputAction FindAction(string actionName)
        {
            foreach (InputAction a in actions) if (string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }
        public static InputActionAsset CreateDefault()
        {
            InputActionAsset asset = new InputActionAsset();
            asset.actions.Add(new InputAction("Jump", Key.Space));
            asset.actions.Add(new InputAction("Crouch", Key.LeftCtrl));
            asset.actions.Add(InputAction.Vector2Composite("Move", Key.W, Key.S, Key.A, Key.D));
            return asset;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        /// <summary>
        /// Here a PlayerInput starts with a built-in Jump, Crouch and Move set; in Unity its
        /// actions stay unset until an asset is assigned.
        /// </summary>
        public InputActionAsset actions { get; set; } = InputActionAsset.CreateDefault();
    }
}
