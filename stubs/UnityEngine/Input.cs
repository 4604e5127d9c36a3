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
        /// <summary>No key.</summary>
        None = 0,
        /// <summary>W.</summary>
        W,
        /// <summary>A.</summary>
        A,
        /// <summary>S.</summary>
        S,
        /// <summary>D.</summary>
        D,
        /// <summary>Left Shift.</summary>
        LeftShift,
        /// <summary>Escape.</summary>
        Escape,
        /// <summary>E.</summary>
        E,
        /// <summary>F.</summary>
        F,
        /// <summary>G.</summary>
        G,
        /// <summary>F3.</summary>
        F3,
        /// <summary>Tab.</summary>
        Tab,
        /// <summary>M.</summary>
        M,
        /// <summary>F5.</summary>
        F5,
        /// <summary>F9.</summary>
        F9,
        /// <summary>Enter (Return) on the main block.</summary>
        Enter,
    }

    /// <summary>A control on a device whose current value can be read.</summary>
    public abstract class InputControl<TValue> where TValue : struct
    {
        /// <summary>The value this frame.</summary>
        public abstract TValue ReadValue();
    }

    /// <summary>A device that points: it reports how far it moved this frame.</summary>
    public class Pointer
    {
        /// <summary>Movement since last frame, in pixels.</summary>
        public Vector2Control delta { get; } = new Vector2Control();
    }

    /// <summary>The mouse. The stand-in always has one.</summary>
    public class Mouse : Pointer
    {
        /// <summary>The one mouse; never null in the stand-in.</summary>
        public static Mouse current { get; } = new Mouse();

        /// <summary>The left button.</summary>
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
                if (k != Key.None) _keys[k] = new KeyControl(k);
            }
        }

        /// <summary>The one keyboard; never null in the stand-in.</summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>The control for a key.</summary>
        internal KeyControl this[Key key] => _keys[key];

        /// <summary>Every key control, for the per-frame update.</summary>
        internal IEnumerable<KeyControl> AllKeys => _keys.Values;

        /// <summary>W.</summary>
        public KeyControl wKey => _keys[Key.W];
        /// <summary>A.</summary>
        public KeyControl aKey => _keys[Key.A];
        /// <summary>S.</summary>
        public KeyControl sKey => _keys[Key.S];
        /// <summary>D.</summary>
        public KeyControl dKey => _keys[Key.D];
        /// <summary>Left Shift.</summary>
        public KeyControl leftShiftKey => _keys[Key.LeftShift];
        /// <summary>Escape.</summary>
        public KeyControl escapeKey => _keys[Key.Escape];
        /// <summary>E.</summary>
        public KeyControl eKey => _keys[Key.E];
        /// <summary>F.</summary>
        public KeyControl fKey => _keys[Key.F];
        /// <summary>G.</summary>
        public KeyControl gKey => _keys[Key.G];
        /// <summary>F3.</summary>
        public KeyControl f3Key => _keys[Key.F3];
        /// <summary>Tab.</summary>
        public KeyControl tabKey => _keys[Key.Tab];
        /// <summary>M.</summary>
        public KeyControl mKey => _keys[Key.M];
        /// <summary>F5.</summary>
        public KeyControl f5Key => _keys[Key.F5];
        /// <summary>F9.</summary>
        public KeyControl f9Key => _keys[Key.F9];
        /// <summary>Enter.</summary>
        public KeyControl enterKey => _keys[Key.Enter];
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button: down or up, and whether it went down this frame.</summary>
    public class ButtonControl : InputControl<float>
    {
        /// <summary>True while the button is held down this frame.</summary>
        public bool isPressed { get; internal set; }

        /// <summary>True only in the frame the button went down.</summary>
        public bool wasPressedThisFrame { get; internal set; }

        /// <summary>1 while pressed, else 0.</summary>
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        /// <summary>Which key this is.</summary>
        public Key keyCode { get; }
    }

    /// <summary>A two-axis value such as pointer movement.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        /// <summary>The value for the current frame.</summary>
        internal Vector2 Value { get; set; }

        /// <summary>The value this frame; the stand-in's mouse never moves, so it stays zero.</summary>
        public override Vector2 ReadValue() => Value;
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
            if (key == Key.None) return;
            lock (Gate) Pressed.Add(key);
        }

        /// <summary>Holds the key down, or lets it go, from the next frame on.</summary>
        public static void Hold(Key key, bool down)
        {
            if (key == Key.None) return;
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
