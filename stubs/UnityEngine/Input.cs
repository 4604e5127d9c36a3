// Stand-in of the Unity engine's Input System, not the real thing: a keyboard and a mouse whose
// buttons are pressed by the host (the player or tests) through UnityEngine.StandIn.InputState,
// one frame at a time. There is no real device behind them.

using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keys the game and its driver use.</summary>
    public enum Key
    {
        W,
        A,
        S,
        D,
        LeftShift,
        Escape,
        E,
        F,
        G,
        F3,
        Tab,
        M,
        F5,
        F9,
    }

    /// <summary>The mouse. The stand-in always has one.</summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        /// <summary>Movement since last frame, in pixels.</summary>
        public Vector2Control delta { get; } = new Vector2Control();

        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    /// <summary>The keyboard. The stand-in always has one, with a control per Key.</summary>
    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            foreach (Key k in System.Enum.GetValues(typeof(Key)))
            {
                _keys[k] = new KeyControl(k);
            }
        }

        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Every key control, for the per-frame update.</summary>
        internal IEnumerable<KeyControl> AllKeys => _keys.Values;

        public KeyControl wKey => _keys[Key.W];
        public KeyControl aKey => _keys[Key.A];
        public KeyControl sKey => _keys[Key.S];
        public KeyControl dKey => _keys[Key.D];
        public KeyControl leftShiftKey => _keys[Key.LeftShift];
        public KeyControl escapeKey => _keys[Key.Escape];
        public KeyControl eKey => _keys[Key.E];
        public KeyControl fKey => _keys[Key.F];
        public KeyControl gKey => _keys[Key.G];
        public KeyControl f3Key => _keys[Key.F3];
        public KeyControl tabKey => _keys[Key.Tab];
        public KeyControl mKey => _keys[Key.M];
        public KeyControl f5Key => _keys[Key.F5];
        public KeyControl f9Key => _keys[Key.F9];
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button: down or up, and whether it went down this frame.</summary>
    public class ButtonControl
    {
        public bool isPressed { get; internal set; }

        /// <summary>True only in the frame the button went down.</summary>
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    /// <summary>A two-axis value such as pointer movement.</summary>
    public class Vector2Control
    {
        internal Vector2 Value { get; set; }

        /// <summary>The value this frame (InputState.MouseMove sets it for one frame).</summary>
        public Vector2 ReadValue() => Value;
    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.Controls;

    /// <summary>
    /// Feeds the stand-in keyboard and mouse. Requests are queued and take effect when the next
    /// frame begins, so a press is seen by every Update of exactly one frame.
    /// </summary>
    internal static class InputState
    {
        static readonly object Gate = new object();
        static readonly HashSet<Key> Held = new HashSet<Key>();
        static readonly HashSet<Key> Pressed = new HashSet<Key>();
        static bool _click;
        static Vector2 _move;

        /// <summary>
        /// Starts a frame: keys held or pressed for this frame are down, the rest up;
        /// wasPressedThisFrame is set for keys that were pressed for this frame or have just gone
        /// down, and cleared for all others.
        /// </summary>
        public static void BeginFrame()
        {
            lock (Gate)
            {
                foreach (var k in Keyboard.current.AllKeys)
                {
                    bool pressed = Pressed.Contains(k.keyCode);
                    bool down = pressed || Held.Contains(k.keyCode);
                    k.wasPressedThisFrame = pressed || (down && !k.isPressed);
                    k.isPressed = down;
                }
                Pressed.Clear();
                var left = Mouse.current.leftButton;
                left.wasPressedThisFrame = _click;
                left.isPressed = _click;
                _click = false;
                Mouse.current.delta.Value = _move;
                _move = Vector2.zero;
            }
        }

        /// <summary>The mouse moves by delta (in pixels) during the next frame only.</summary>
        public static void MouseMove(Vector2 delta)
        {
            lock (Gate) _move = delta;
        }

        /// <summary>The key is down during the next frame only (and went down in it).</summary>
        public static void Press(Key key)
        {
            lock (Gate) Pressed.Add(key);
        }

        /// <summary>Holds the key down, or lets it go, from the next frame on.</summary>
        public static void Hold(Key key, bool down)
        {
            lock (Gate)
            {
                if (down) Held.Add(key);
                else Held.Remove(key);
            }
        }

        /// <summary>The left mouse button goes down during the next frame only.</summary>
        public static void MouseClick()
        {
            lock (Gate) _click = true;
        }

        /// <summary>Lets every key and button go and forgets queued requests.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Held.Clear();
                Pressed.Clear();
                _click = false;
                _move = Vector2.zero;
                foreach (var k in Keyboard.current.AllKeys)
                {
                    k.isPressed = false;
                    k.wasPressedThisFrame = false;
                }
                ButtonControl left = Mouse.current.leftButton;
                left.isPressed = false;
                left.wasPressedThisFrame = false;
                Mouse.current.delta.Value = Vector2.zero;
            }
        }
    }
}
