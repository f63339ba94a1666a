/*
 * Stand-in for Unity's Input System (UnityEngine.InputSystem), which reads devices only inside the
 * engine. Button actions bound to one control path, and the host's part that presses a control
 * for the next frame of the engine stand-in's loop.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Button,
    }

    public sealed class InputAction : IDisposable
    {
        static readonly Regex ControlPath = new Regex(@"^<\w+>(/\w+)+$");
        readonly string _path;
        bool _enabled;
        bool _disposed;

        public InputAction(string name, InputActionType type, string binding)
        {
            if (binding == null || !ControlPath.IsMatch(binding))
            {
                throw new ArgumentException("'" + binding + "' is not a control path such as <Keyboard>/r", nameof(binding));
            }
            _path = binding;
        }

        public void Enable()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(InputAction));
            }
            _enabled = true;
        }

        public void Disable()
        {
            _enabled = false;
        }

        public void Dispose()
        {
            _enabled = false;
            _disposed = true;
        }

        public bool WasPressedThisFrame()
        {
            return _enabled && InputSystem.PressedFrame(_path) == Time.frameCount;
        }

        // The control's name as a prompt shows it: "<Keyboard>/r" gives "R".
        public string GetBindingDisplayString()
        {
            string control = _path.Substring(_path.LastIndexOf('/') + 1);
            return char.ToUpperInvariant(control[0]) + control.Substring(1);
        }
    }

    public static class InputSystem
    {
        static readonly Dictionary<string, int> PressedFrames = new Dictionary<string, int>();

        // The host's part: the control at this path is pressed in the next frame.
        public static void Press(string controlPath)
        {
            PressedFrames[controlPath] = Time.frameCount + 1;
        }

        internal static int PressedFrame(string controlPath)
        {
            return PressedFrames.TryGetValue(controlPath, out int frame) ? frame : -1;
        }
    }
}
