// Stand-in for Unity Input System's devices (UnityEngine.InputSystem: Key, Keyboard, Mouse, Gamepad, InputSystem): the engine cannot be had here.
// The host drives them: Keyboard.current.Press(Key) / Hold(Key, bool), Mouse.current.SetPosition/Press/Hold/SetScroll.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
        IMESelected,
        AltGr = RightAlt,
        LeftWindows = LeftMeta, RightWindows = RightMeta,
        LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta,
    }

    public abstract class InputDevice : InputControl
    {
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] _keys;

        /// <summary>
        /// Unlike Unity, where Keyboard.current is null until a keyboard device exists, this stub
        /// always starts with one, and the internal setter lets the host replace or clear it.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();

        public IReadOnlyList<KeyControl> allKeys => _keys;
        public AnyKeyControl anyKey { get; }

        public Keyboard()
        {
            name = "Keyboard";
            displayName = "Keyboard";
            device = this;
            // One control per key from Space to OEM5 (IMESelected is not a key), in Key order.
            _keys = new KeyControl[(int)Key.OEM5];
            for (int i = 0; i < _keys.Length; i++)
            {
                Key key = (Key)(i + 1);
                _keys[i] = new KeyControl { keyCode = key, name = ControlName(key), displayName = DisplayName(key), device = this };
            }
            anyKey = new AnyKeyControl { name = "anyKey", displayName = "Any Key", device = this };
        }

        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key - 1;
                if (index < 0 || index >= _keys.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }
                return _keys[index];
            }
        }

        // Host side: the key is down during the next frame only.
        public void Press(Key key) => this[key].Press();

        // Host side: the key stays down (or up) from the next frame on.
        public void Hold(Key key, bool down) => this[key].Hold(down);

        // "LeftShift" -> "leftShift", "Digit1" -> "1", as the Input System names its key controls.
        internal static string ControlName(Key key)
        {
            string text = key.ToString();
            if (key >= Key.Digit1 && key <= Key.Digit0)
            {
                return text.Substring(5);
            }
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Display names here are fixed text built from the enum name: "LeftShift" gives "Left
        /// Shift", "Numpad0" gives "Numpad 0", and "F1" stays "F1". Unity's key display names
        /// follow the current keyboard layout instead.
        /// </summary>
        private static string DisplayName(Key key)
        {
            if (key >= Key.Digit1 && key <= Key.Digit0)
            {
                return key.ToString().Substring(5);
            }
            string text = key.ToString();
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                bool boundary = i > 0 && (char.IsUpper(text[i]) || (char.IsDigit(text[i]) && !char.IsDigit(text[i - 1])))
                    && !(key >= Key.F1 && key <= Key.F12) && !text.StartsWith("OEM");
                if (boundary)
                {
                    result.Append(' ');
                }
                result.Append(text[i]);
            }
            return result.ToString();
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control { name = "position", displayName = "Position" };
        public DeltaControl delta { get; } = new DeltaControl { name = "delta", displayName = "Delta" };
        public ButtonControl press { get; } = new ButtonControl { name = "press", displayName = "Press" };
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// As with Keyboard.current, a mouse always exists here, while Unity's Mouse.current is
        /// null until a mouse is present.
        /// </summary>
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton", displayName = "Left Button" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton", displayName = "Right Button" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton", displayName = "Middle Button" };
        public DeltaControl scroll { get; } = new DeltaControl { name = "scroll", displayName = "Scroll" };

        public Mouse()
        {
            name = "Mouse";
            displayName = "Mouse";
            device = this;
            foreach (InputControl control in new InputControl[]
                { position, delta, press, leftButton, rightButton, middleButton, scroll })
            {
                control.device = this;
            }
        }

        // Host side: moves the pointer; the move is the delta of the next frame.
        public void SetPosition(Vector2 newPosition)
        {
            delta.SetForNextFrame(newPosition - position.ReadValue());
            position.Set(newPosition);
        }

        // Host side: 0 left, 1 right, 2 middle; down during the next frame only.
        public void Press(int button)
        {
            Button(button).Press();
            if (button == 0)
            {
                press.Press();
            }
        }

        // Host side: the button stays down (or up) from the next frame on.
        public void Hold(int button, bool down)
        {
            Button(button).Hold(down);
            if (button == 0)
            {
                press.Hold(down);
            }
        }

        // Host side: the scroll of the next frame only.
        public void SetScroll(Vector2 value) => scroll.SetForNextFrame(value);

        private ButtonControl Button(int button) => button switch
        {
            0 => leftButton,
            1 => rightButton,
            2 => middleButton,
            _ => throw new ArgumentOutOfRangeException(nameof(button)),
        };

    }

    /// <summary>
    /// Only two sticks, four face buttons and start exist here. Unity's Gamepad also has the d-pad,
    /// shoulder buttons, triggers, select and stick presses, and FindControl cannot reach those
    /// here.
    /// </summary>
    public class Gamepad : InputDevice
    {
        // None until a gamepad is added (InputSystem.AddDevice<Gamepad>()).
        public static Gamepad current { get; internal set; }

        public StickControl leftStick { get; } = new StickControl { name = "leftStick", displayName = "Left Stick" };
        public StickControl rightStick { get; } = new StickControl { name = "rightStick", displayName = "Right Stick" };
        public ButtonControl buttonSouth { get; } = new ButtonControl { name = "buttonSouth", displayName = "A" };
        public ButtonControl buttonEast { get; } = new ButtonControl { name = "buttonEast", displayName = "B" };
        public ButtonControl buttonWest { get; } = new ButtonControl { name = "buttonWest", displayName = "X" };
        public ButtonControl buttonNorth { get; } = new ButtonControl { name = "buttonNorth", displayName = "Y" };
        public ButtonControl startButton { get; } = new ButtonControl { name = "start", displayName = "Start" };

        internal InputControl[] Controls() => new InputControl[]
        {
            leftStick, rightStick, buttonSouth, buttonEast, buttonWest, buttonNorth, startButton,
        };
    }

    public static class InputSystem
    {

        // Resolves binding paths such as "<Keyboard>/e", "<Mouse>/leftButton", "<Gamepad>/buttonSouth".
        public static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return null;
            }
            string deviceName = parts[0].Trim('<', '>');
            string control = parts[1];
            if (deviceName.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) && Keyboard.current != null)
            {
                if (control.Equals("anyKey", StringComparison.OrdinalIgnoreCase))
                {
                    return Keyboard.current.anyKey;
                }
                if (control.Length == 1 && char.IsDigit(control[0]))
                {
                    control = "Digit" + control;
                }
                return Enum.TryParse(control, true, out Key key) && key != Key.None && key <= Key.OEM5
                    ? Keyboard.current[key] : null;
            }
            if ((deviceName.Equals("Mouse", StringComparison.OrdinalIgnoreCase)
                || deviceName.Equals("Pointer", StringComparison.OrdinalIgnoreCase)) && Mouse.current != null)
            {
                Mouse mouse = Mouse.current;
                return Find(control, mouse.position, mouse.delta, mouse.press, mouse.leftButton, mouse.rightButton,
                    mouse.middleButton, mouse.scroll);
            }
            if (deviceName.Equals("Gamepad", StringComparison.OrdinalIgnoreCase) && Gamepad.current != null)
            {
                return Find(control, Gamepad.current.Controls());
            }
            return null;
        }

        private static InputControl Find(string name, params InputControl[] controls)
        {
            foreach (InputControl control in controls)
            {
                if (string.Equals(control.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return control;
                }
            }
            return null;
        }
    }
}
