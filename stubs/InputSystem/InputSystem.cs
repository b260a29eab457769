// Stand-in for Unity's Input System: the keyboard, mouse and the player's named actions. Tests and
// the host example press keys and set actions; a press or release counts for the frame it is made in.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        private bool _down;
        private int _pressedAt = -1, _releasedAt = -1;
        public bool isPressed => _down;
        public bool wasPressedThisFrame => _pressedAt == Time.frameCount + (FrameLoop.InFrame ? 0 : 1);
        public bool wasReleasedThisFrame => _releasedAt == Time.frameCount + (FrameLoop.InFrame ? 0 : 1);
        /// <summary>Presses the control; outside a frame the press lands in the next frame.</summary>
        public void Press() { if (!_down) _pressedAt = Time.frameCount + (FrameLoop.InFrame ? 0 : 1); _down = true; }
        public void Release() { if (_down) _releasedAt = Time.frameCount + (FrameLoop.InFrame ? 0 : 1); _down = false; }
    }
    public class KeyControl : ButtonControl { }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        public KeyControl f8Key { get; } = new KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public class InputAction
    {
        public InputAction(string name) { }
        public Vector2 Value { get; set; }
        public ButtonControl Button { get; } = new ButtonControl();
        public T ReadValue<T>() where T : struct => Value is T v ? v : default;
        public bool IsPressed() => Button.isPressed;
        public bool WasPressedThisFrame() => Button.wasPressedThisFrame;
        public bool WasReleasedThisFrame() => Button.wasReleasedThisFrame;
    }

    public class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> _actions = new Dictionary<string, InputAction>();
        public InputActionAsset(params string[] names) { foreach (string n in names) _actions[n] = new InputAction(n); }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (_actions.TryGetValue(actionNameOrId, out InputAction a)) return a;
            if (throwIfNotFound) throw new System.ArgumentException("No action " + actionNameOrId);
            return null;
        }
    }

    public static class InputSystem
    {
        /// <summary>The player's actions, as the game's input settings define them.</summary>
        public static InputActionAsset actions { get; set; } = new InputActionAsset("Move", "Jump", "Interact");
    }
}
