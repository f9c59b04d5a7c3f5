// Stand-in for Unity Input System's controls (UnityEngine.InputSystem.Controls and InputControl): the engine cannot be had here.
// Button state is kept as a span of frames (compared with Time.frameCount), so no hook into the frame loop is needed.
using System;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device != null && device != this ? "/" + device.name + "/" + name : "/" + name;

        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private float _value;

        public override float ReadValue() => _value;
    }

    public class ButtonControl : AxisControl
    {
        // The control is down from frame _downFrom to frame _downUntil, both included.
        private int _downFrom = int.MinValue;
        private int _downUntil = int.MinValue;

        public virtual bool isPressed => IsDownAt(Time.frameCount);
        public virtual bool wasPressedThisFrame => _downFrom <= _downUntil && Time.frameCount == _downFrom;
        public virtual bool wasReleasedThisFrame => _downFrom <= _downUntil && _downUntil != int.MaxValue
            && Time.frameCount == _downUntil + 1;

        public override float ReadValue() => isPressed ? 1f : 0f;

        private bool IsDownAt(int frame) => frame >= _downFrom && frame <= _downUntil;

        // Host side: down during the next frame only.
        public void Press()
        {
            int next = Time.frameCount + 1;
            if (IsDownAt(next))
            {
                return;
            }
            _downFrom = next;
            _downUntil = next;
        }

        // Host side: held down from the next frame on, or released from the next frame on.
        public void Hold(bool down)
        {
            int next = Time.frameCount + 1;
            if (down)
            {
                // Down now or already due next frame: the press goes on without a new edge.
                if (!IsDownAt(next - 1) && !IsDownAt(next))
                {
                    _downFrom = next;
                }
                _downUntil = int.MaxValue;
            }
            else if (IsDownAt(next))
            {
                _downUntil = next - 1;
            }
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    // Down while any key of its keyboard is down.
    public class AnyKeyControl : ButtonControl
    {
        public override bool isPressed => Any(k => k.isPressed);
        public override bool wasPressedThisFrame => Any(k => k.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => !isPressed && Any(k => k.wasReleasedThisFrame);

        private bool Any(Func<KeyControl, bool> test)
        {
            if (device is Keyboard keyboard)
            {
                foreach (KeyControl key in keyboard.allKeys)
                {
                    if (test(key))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private Vector2 _value;
        private int _frame = int.MinValue;
        private bool _perFrame;

        public override Vector2 ReadValue()
        {
            return !_perFrame || Time.frameCount == _frame ? _value : Vector2.zero;
        }

        // Host side: the value from now on.
        public void Set(Vector2 value)
        {
            _value = value;
            _perFrame = false;
        }

        // Host side: the value during the next frame only; several calls before that frame add up.
        public void SetForNextFrame(Vector2 value)
        {
            int next = Time.frameCount + 1;
            _value = _perFrame && _frame == next ? _value + value : value;
            _frame = next;
            _perFrame = true;
        }
    }

    public class DeltaControl : Vector2Control
    {
    }

    public class StickControl : Vector2Control
    {
    }
}
