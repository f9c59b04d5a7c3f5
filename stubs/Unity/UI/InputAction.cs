// Stand-in for Unity Input System's UnityEngine.InputSystem.InputAction (the engine cannot be had here).
// An action reads the controls its binding paths name ("<Keyboard>/e", "<Mouse>/leftButton" ...) on the current devices.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Button,
    }

    public class InputAction
    {
        private readonly List<string> _bindings = new List<string>();

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        /// <summary>
        /// interactions, processors and expectedControlType are ignored in this stub, unlike Unity,
        /// which applies them.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding))
            {
                _bindings.Add(binding);
            }
        }

        public void Enable() => enabled = true;

        /// <summary>
        /// Only button controls count here, unlike Unity, which compares any control's actuation
        /// with the press point.
        /// </summary>
        public bool IsPressed() => Any(b => b.isPressed);

        public bool WasPressedThisFrame() => Any(b => b.wasPressedThisFrame);

        private bool Any(Func<ButtonControl, bool> test)
        {
            if (!enabled)
            {
                return false;
            }
            foreach (InputControl control in Controls())
            {
                if (control is ButtonControl button && test(button))
                {
                    return true;
                }
            }
            return false;
        }

        private IEnumerable<InputControl> Controls()
        {
            foreach (string path in _bindings)
            {
                InputControl control = InputSystem.FindControl(path);
                if (control != null)
                {
                    yield return control;
                }
            }
        }

        public override string ToString() => name ?? "<Unnamed>";
    }
}
