// Stand-in for the InControl input library the game uses: an action's pressed state and a stick's
// vector, set by the host or a test in place of a controller.
using UnityEngine;

namespace InControl
{
    public class PlayerAction
    {
        bool _pressed, _wasPressed, _wasReleased;
        public bool IsPressed => _pressed;
        public bool WasPressed => _wasPressed;
        public bool WasReleased => _wasReleased;

        /// <summary>Sets the button's state for this frame, as a controller would.</summary>
        public void SetPressed(bool pressed)
        {
            _wasPressed = pressed && !_pressed;
            _wasReleased = !pressed && _pressed;
            _pressed = pressed;
        }
    }

    public class PlayerTwoAxisAction
    {
        public Vector2 Vector { get; set; }
    }

    public class PlayerActionSet { }
}
