// Stand-in of the Unity engine's immediate-mode GUI (IMGUI), not the real thing. OnGUI runs once
// per event pass (Layout, queued key presses, Repaint) driven by UnityEngine.StandIn.GuiState.
// Nothing is drawn on a screen: the Repaint pass records the text of every label, button and text
// field so the host can read the screen as text, and queued clicks and typing are fed back into
// the controls. Text is measured with a plain per-character estimate, not real fonts.

using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin _skin;

        public static Color color { get; set; } = Color.white;

        /// <summary>When false, controls do not react to input.</summary>
        public static bool enabled { get; set; } = true;

        /// <summary>Nothing is drawn, so nothing applies it; the game only sets it and saves it.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Always readable in the stand-in.</summary>
        public static GUISkin skin
        {
            get => _skin ??= new GUISkin();
            internal set => _skin = value;
        }

        /// <summary>Nothing scrolls in the stand-in, so the offset comes back as it was passed in.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        /// <summary>
        /// It returns true once, in the pass that consumes a click the host queued for it; disabled
        /// buttons never return true.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return GuiState.Button(text ?? "", enabled);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        /// <summary>Focus is not tracked: typed text goes to the first enabled text field.</summary>
        public static void FocusControl(string name)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) GuiState.Drew(text);
        }

        public static void SetNextControlName(string name)
        {
        }

        /// <summary>
        /// It returns the text passed in, or what the host typed into it for this frame, cut to
        /// maxLength characters when maxLength is positive.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string value = text ?? "";
            if (enabled && GuiState.TakeTyped(out string typed)) value = typed;
            if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
            GuiState.Drew("<" + value + ">");
            return value;
        }
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, padding = new RectOffset(2, 2, 2, 2) };

        public GUIStyle button { get; } = new GUIStyle
        {
            fontSize = 13,
            alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(6, 6, 3, 3),
        };

        public GUIStyle textField { get; } = new GUIStyle { fontSize = 13, padding = new RectOffset(3, 3, 3, 3) };
    }

    /// <summary>
    /// How a control looks. Only the sizes matter in the stand-in: the game measures text with
    /// CalcSize and CalcHeight to lay out, and leaves out what does not fit.
    /// </summary>
    public class GUIStyle
    {
        /// <summary>Size used when fontSize is 0, meaning "the default font size".</summary>
        const int DefaultFontSize = 13;

        public GUIStyle()
        {
        }

        /// <summary>A copy of another style; the states and padding are copied too, not shared.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active);
            focused = new GUIStyleState(other.focused);
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            wordWrap = other.wordWrap;
        }

        public GUIStyleState normal { get; } = new GUIStyleState();

        public GUIStyleState hover { get; } = new GUIStyleState();

        public GUIStyleState active { get; } = new GUIStyleState();

        public GUIStyleState focused { get; } = new GUIStyleState();

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        /// <summary>Font size in pixels; 0 means the default size.</summary>
        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        public bool wordWrap { get; set; }

        /// <summary>
        /// Height of the content laid out at the given width, padding included: one line per text
        /// line, more when wordWrap breaks lines to fit.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content?.text ?? "";
            float avail = width - PadH;
            int lines = 0;
            foreach (string para in text.Split('\n'))
            {
                lines += wordWrap ? WrappedLines(para, avail) : 1;
            }
            return lines * LineHeight + PadV;
        }

        /// <summary>Size of the content on one line per text line (no wrapping), padding included.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            string[] paras = text.Split('\n');
            int longest = 0;
            foreach (string p in paras) longest = System.Math.Max(longest, p.Length);
            return new Vector2(longest * CharWidth + PadH, paras.Length * LineHeight + PadV);
        }

        int Size => fontSize > 0 ? fontSize : DefaultFontSize;

        /// <summary>Average advance of one character; bold text runs a little wider.</summary>
        float CharWidth => Size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f);

        float LineHeight => Size * 1.3f;

        float PadH => padding.left + padding.right;

        float PadV => padding.top + padding.bottom;

        /// <summary>
        /// Lines needed for one paragraph broken greedily at spaces; a word longer than a whole
        /// line is cut into line-sized pieces.
        /// </summary>
        int WrappedLines(string para, float avail)
        {
            int perLine = System.Math.Max(1, (int)(avail / CharWidth));
            int lines = 1, used = 0;
            foreach (string word in para.Split(' '))
            {
                int len = word.Length;
                int need = used == 0 ? len : used + 1 + len;
                if (need <= perLine)
                {
                    used = need;
                    continue;
                }
                if (used > 0)
                {
                    lines++;
                    used = 0;
                }
                while (len > perLine)
                {
                    lines++;
                    len -= perLine;
                }
                used = len;
            }
            return lines;
        }
    }

    public class GUIStyleState
    {
        public GUIStyleState()
        {
        }

        internal GUIStyleState(GUIStyleState other)
        {
            background = other.background;
            textColor = other.textColor;
        }

        public Texture2D background { get; set; }

        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
    }

    public static class GUIUtility
    {
        /// <summary>Nothing is drawn, so the turn is not applied to GUI.matrix.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
        }
    }

    public enum EventType
    {
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        /// <summary>An event a control already handled.</summary>
        Used = 12,
    }

    public class Event
    {
        internal Event(EventType type, KeyCode keyCode = KeyCode.None)
        {
            this.type = type;
            this.keyCode = keyCode;
        }

        public static Event current { get; internal set; } = new Event(EventType.Layout);

        public EventType type { get; internal set; }

        public KeyCode keyCode { get; }

        /// <summary>Marks the event handled, so later code sees EventType.Used.</summary>
        public void Use()
        {
            type = EventType.Used;
        }
    }

    /// <summary>Key codes carried by GUI key events; the player's key command takes any of them by name.</summary>
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        KeypadEnter = 271,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
    }

    /// <summary>The stand-in's screen is a fixed 1920 by 1080.</summary>
    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Runs the IMGUI passes of a frame and keeps what the host asked for (clicks, typing, key
    /// presses) until the frame that uses it, and what the last Repaint pass drew.
    /// </summary>
    internal static class GuiState
    {
        static readonly Queue<string> Clicks = new Queue<string>();
        static readonly List<KeyCode> Keys = new List<KeyCode>();
        static string _queuedType;
        static bool _hasQueuedType;
        static IReadOnlyList<string> _text = new string[0];
        static List<(string label, bool enabled)> _lastButtons = new List<(string, bool)>();

        // State of the frame being run.
        static EventType _pass = EventType.Layout;
        static string _click;
        static bool _clickExact;
        static string _typed;
        static bool _hasTyped;
        static List<string> _drawn;
        static List<(string label, bool enabled)> _buttons;

        /// <summary>What the last frame's Repaint pass drew, in drawing order.</summary>
        public static IReadOnlyList<string> Text => _text;

        /// <summary>
        /// Runs the GUI of one frame: a Layout pass, one KeyDown pass per queued key, then a
        /// Repaint pass, each calling every OnGUI through callAllOnGui with Event.current set.
        /// </summary>
        public static void RunFrame(System.Action callAllOnGui)
        {
            _click = Clicks.Count > 0 ? Clicks.Dequeue() : null;
            _typed = _queuedType;
            _hasTyped = _hasQueuedType;
            _queuedType = null;
            _hasQueuedType = false;
            var keys = new List<KeyCode>(Keys);
            Keys.Clear();
            // The Repaint pass can only see buttons up to the one it is drawing, so whether an
            // exact label exists is judged from last frame's buttons; the GUI rarely changes
            // between two frames.
            _clickExact = false;
            if (_click != null)
            {
                foreach (var b in _lastButtons)
                {
                    if (b.enabled && b.label == _click) { _clickExact = true; break; }
                }
            }

            var drawn = new List<string>();
            var buttons = new List<(string, bool)>();
            try
            {
                RunPass(new Event(EventType.Layout), callAllOnGui);
                foreach (var k in keys) RunPass(new Event(EventType.KeyDown, k), callAllOnGui);
                _drawn = drawn;
                _buttons = buttons;
                RunPass(new Event(EventType.Repaint), callAllOnGui);
            }
            finally
            {
                _drawn = null;
                _buttons = null;
                _click = null;
                _typed = null;
                _hasTyped = false;
                _pass = EventType.Layout;
                Event.current = new Event(EventType.Layout);
                _text = drawn.AsReadOnly();
                _lastButtons = buttons;
            }
        }

        static void RunPass(Event e, System.Action callAllOnGui)
        {
            _pass = e.type;
            Event.current = e;
            // Each pass starts enabled, as each OnGUI call does in the engine.
            GUI.enabled = true;
            callAllOnGui?.Invoke();
        }

        /// <summary>Records drawn text during the Repaint pass.</summary>
        internal static void Drew(string text)
        {
            _drawn?.Add(text);
        }

        /// <summary>
        /// Records a button during the Repaint pass and says whether it was clicked: only there,
        /// only when enabled, and only for the first button that matches the queued label.
        /// </summary>
        internal static bool Button(string label, bool enabled)
        {
            if (_drawn != null)
            {
                _drawn.Add("[" + label + "]" + (enabled ? "" : "*"));
                _buttons.Add((label, enabled));
            }
            if (!enabled || _click == null || _pass != EventType.Repaint) return false;
            bool match = _clickExact ? label == _click : label.StartsWith(_click, System.StringComparison.Ordinal);
            if (!match) return false;
            _click = null;
            return true;
        }

        /// <summary>Hands the text typed for this frame to the first enabled text field that asks.</summary>
        internal static bool TakeTyped(out string text)
        {
            text = _typed;
            if (!_hasTyped) return false;
            _hasTyped = false;
            _typed = null;
            return true;
        }

        /// <summary>
        /// Next frame, during its Repaint pass, the first enabled button labelled exactly so (or,
        /// failing that, starting so) returns true once. Several clicks are used one per frame.
        /// </summary>
        public static void Click(string label)
        {
            if (label == null) return;
            Clicks.Enqueue(label);
        }

        /// <summary>Next frame, the first enabled text field drawn returns this text.</summary>
        public static void Type(string text)
        {
            _queuedType = text ?? "";
            _hasQueuedType = true;
        }

        /// <summary>Next frame gets a KeyDown pass for this key, after Layout and before Repaint.</summary>
        public static void KeyDown(KeyCode key)
        {
            Keys.Add(key);
        }

        /// <summary>Forgets queued actions, what was drawn, the skin and the cursor state.</summary>
        public static void Reset()
        {
            Clicks.Clear();
            Keys.Clear();
            _queuedType = null;
            _hasQueuedType = false;
            _text = new string[0];
            _lastButtons = new List<(string, bool)>();
            GUI.enabled = true;
            GUI.skin = null;
            Event.current = new Event(EventType.Layout);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
