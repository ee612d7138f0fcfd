// Stand-in for Unity's Input System, which can't be had here. There is no device: the host presses and
// releases an action itself, and a press raises the callback the game listens to.
using System;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        private bool _pressed;

        public InputAction(string name) { this.name = name; }

        public string name { get; }

        public event Action<CallbackContext> performed;

        public bool IsPressed() => _pressed;

        public void Press()
        {
            _pressed = true;
            performed?.Invoke(new CallbackContext(this));
        }

        public void Release() => _pressed = false;

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action) { this.action = action; }

            public InputAction action { get; }
        }
    }
}
