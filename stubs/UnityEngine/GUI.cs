// Stand-in of the Unity engine's immediate-mode GUI (IMGUI), not the real thing. OnGUI runs once
// per event pass (Layout, queued key presses, Repaint) driven by UnityEngine.StandIn.GuiState.
// Nothing is drawn on a screen: the Repaint pass records the text of every label, button and text
// field so the host can read the screen as text, and queued clicks and typing are fed back into
// the controls. Text is measured with a plain per-character estimate, not real fonts.

using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>The immediate-mode GUI calls made from OnGUI.</summary>
    public static class GUI
    {
        static GUISkin _skin;

        /// <summary>Tint for everything drawn after it is set.</summary>
        public static Color color { get; set; } = Color.white;

        /// <summary>When false, controls are drawn greyed out and do not react to input.</summary>
        public static bool enabled { get; set; } = true;

        /// <summary>Transform applied to every rectangle drawn after it is set.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The styles the controls use by default. Always readable in the stand-in.</summary>
        public static GUISkin skin
        {
            get => _skin ??= new GUISkin();
            internal set => _skin = value;
        }

        /// <summary>
        /// Opens a scrolling area showing viewRect through position, and returns the scroll offset
        /// held inside the scrollable range (0 to content size minus view size). Nothing scrolls by
        /// itself, so the offset is otherwise what the caller passed in.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            float maxX = System.Math.Max(0f, viewRect.width - position.width);
            float maxY = System.Math.Max(0f, viewRect.height - position.height);
            var clamped = new Vector2(Clamp(scrollPosition.x, 0f, maxX), Clamp(scrollPosition.y, 0f, maxY));
            GuiState.ScrollDepth++;
            return clamped;
        }

        /// <summary>Closes the scrolling area opened by the last BeginScrollView.</summary>
        public static void EndScrollView()
        {
            if (GuiState.ScrollDepth > 0) GuiState.ScrollDepth--;
        }

        /// <summary>
        /// A push button. It returns true once, in the pass that consumes a click the host queued
        /// for it; disabled buttons never return true.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return GuiState.Button(text ?? "", enabled);
        }

        /// <summary>Would draw a texture stretched over the rectangle; nothing is drawn.</summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        /// <summary>Gives keyboard focus to the control named by SetNextControlName.</summary>
        public static void FocusControl(string name)
        {
            GuiState.Focused = name;
        }

        /// <summary>A text label.</summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) GuiState.Drew(text);
        }

        /// <summary>Names the next control so FocusControl can find it.</summary>
        public static void SetNextControlName(string name)
        {
            GuiState.NextControlName = name;
        }

        /// <summary>
        /// A one-line text box. It returns the text passed in, or what the host typed into it for
        /// this frame, cut to maxLength characters when maxLength is positive.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string value = text ?? "";
            GuiState.NextControlName = null;
            if (enabled && GuiState.TakeTyped(out string typed)) value = typed;
            if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
            GuiState.Drew("<" + value + ">");
            return value;
        }

        static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    }

    /// <summary>The text (and, in the engine, image) a control shows.</summary>
    public class GUIContent
    {
        /// <summary>Content with the given text.</summary>
        public GUIContent(string text)
        {
            this.text = text;
        }

        /// <summary>The text shown.</summary>
        public string text { get; set; }
    }

    /// <summary>The default styles for each kind of control.</summary>
    public class GUISkin
    {
        /// <summary>Style of GUI.Label.</summary>
        public GUIStyle label { get; set; } = new GUIStyle { fontSize = 13, padding = new RectOffset(2, 2, 2, 2) };

        /// <summary>Style of GUI.Button.</summary>
        public GUIStyle button { get; set; } = new GUIStyle
        {
            fontSize = 13,
            alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(6, 6, 3, 3),
        };

        /// <summary>Style of GUI.TextField.</summary>
        public GUIStyle textField { get; set; } = new GUIStyle { fontSize = 13, padding = new RectOffset(3, 3, 3, 3) };
    }

    /// <summary>How a control looks: font size and style, alignment, padding and per-state colours.</summary>
    public class GUIStyle
    {
        /// <summary>Size used when fontSize is 0, meaning "the default font size".</summary>
        const int DefaultFontSize = 13;

        /// <summary>An empty style: default font, no padding, no wrapping.</summary>
        public GUIStyle()
        {
        }

        /// <summary>A copy of another style; the states and padding are copied too, not shared.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active);
            focused = new GUIStyleState(other.focused);
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            padding = other.padding == null ? null
                : new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            wordWrap = other.wordWrap;
        }

        /// <summary>Look while the control is idle.</summary>
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>Look while the mouse is over the control.</summary>
        public GUIStyleState hover { get; set; } = new GUIStyleState();

        /// <summary>Look while the control is pressed.</summary>
        public GUIStyleState active { get; set; } = new GUIStyleState();

        /// <summary>Look while the control has keyboard focus.</summary>
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        /// <summary>Where the text sits in the control's rectangle.</summary>
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        /// <summary>Font size in pixels; 0 means the default size.</summary>
        public int fontSize { get; set; }

        /// <summary>Bold and italic.</summary>
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        /// <summary>Space between the rectangle's edge and the text.</summary>
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        /// <summary>Whether long text breaks onto more lines to fit the width.</summary>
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
        float CharWidth => Size * ((fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic) ? 0.6f : 0.55f);

        float LineHeight => Size * 1.3f;

        float PadH => padding == null ? 0f : padding.left + padding.right;

        float PadV => padding == null ? 0f : padding.top + padding.bottom;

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

    /// <summary>Background and text colour for one state of a style.</summary>
    public class GUIStyleState
    {
        /// <summary>A blank state: no background, black text.</summary>
        public GUIStyleState()
        {
        }

        internal GUIStyleState(GUIStyleState other)
        {
            if (other == null) return;
            background = other.background;
            textColor = other.textColor;
        }

        /// <summary>The image stretched behind the control.</summary>
        public Texture2D background { get; set; }

        /// <summary>Colour of the text.</summary>
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
    }

    /// <summary>Helpers that act on the GUI state.</summary>
    public static class GUIUtility
    {
        /// <summary>
        /// Turns everything drawn afterwards by angle degrees around pivot: clockwise on screen,
        /// since GUI y runs downwards.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            // The pivot is in the coordinates the caller draws in, so the turn is applied to those
            // coordinates first and the existing matrix (e.g. a UI scale) after it.
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            var turn = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-p);
            GUI.matrix = GUI.matrix * turn;
        }
    }

    /// <summary>Kinds of GUI event.</summary>
    public enum EventType
    {
        /// <summary>A key went down.</summary>
        KeyDown = 4,
        /// <summary>Draw the controls.</summary>
        Repaint = 7,
        /// <summary>Work out the layout before other events.</summary>
        Layout = 8,
        /// <summary>An event a control already handled.</summary>
        Used = 12,
    }

    /// <summary>The GUI event being handled by the current OnGUI call.</summary>
    public class Event
    {
        internal Event(EventType type, KeyCode keyCode = KeyCode.None)
        {
            this.type = type;
            this.keyCode = keyCode;
        }

        /// <summary>The event being processed.</summary>
        public static Event current { get; internal set; } = new Event(EventType.Layout);

        /// <summary>What kind of event this is; Used once a control has handled it.</summary>
        public EventType type { get; internal set; }

        /// <summary>The key, for key events.</summary>
        public KeyCode keyCode { get; }

        /// <summary>Marks the event handled, so later code sees EventType.Used.</summary>
        public void Use()
        {
            type = EventType.Used;
        }
    }

    /// <summary>Key codes carried by GUI key events.</summary>
    public enum KeyCode
    {
        /// <summary>No key.</summary>
        None = 0,
        /// <summary>Tab.</summary>
        Tab = 9,
        /// <summary>Return (Enter on the main block).</summary>
        Return = 13,
        /// <summary>Escape.</summary>
        Escape = 27,
        /// <summary>Enter on the number pad.</summary>
        KeypadEnter = 271,
    }

    /// <summary>Bold and italic choices.</summary>
    public enum FontStyle
    {
        /// <summary>Upright, regular weight.</summary>
        Normal = 0,
        /// <summary>Bold.</summary>
        Bold = 1,
        /// <summary>Italic.</summary>
        Italic = 2,
        /// <summary>Bold and italic.</summary>
        BoldAndItalic = 3,
    }

    /// <summary>Where text sits in its rectangle.</summary>
    public enum TextAnchor
    {
        /// <summary>Top left.</summary>
        UpperLeft = 0,
        /// <summary>Middle left.</summary>
        MiddleLeft = 3,
        /// <summary>Centre.</summary>
        MiddleCenter = 4,
    }

    /// <summary>The display. The stand-in's screen is a fixed 1920 by 1080.</summary>
    public static class Screen
    {
        /// <summary>Width in pixels.</summary>
        public static int width => 1920;

        /// <summary>Height in pixels.</summary>
        public static int height => 1080;
    }

    /// <summary>Ways the mouse cursor can be held.</summary>
    public enum CursorLockMode
    {
        /// <summary>Free.</summary>
        None = 0,
        /// <summary>Held at the centre of the view and hidden from movement.</summary>
        Locked = 1,
    }

    /// <summary>The mouse cursor's lock and visibility.</summary>
    public static class Cursor
    {
        /// <summary>How the cursor is held.</summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        /// <summary>Whether the cursor is shown.</summary>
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
        static readonly object Gate = new object();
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

        /// <summary>Nesting of open scroll views in the current pass.</summary>
        internal static int ScrollDepth;

        /// <summary>The name given by SetNextControlName, waiting for the next control.</summary>
        internal static string NextControlName;

        /// <summary>The control that FocusControl last named.</summary>
        internal static string Focused;

        /// <summary>What the last frame's Repaint pass drew, in drawing order.</summary>
        public static IReadOnlyList<string> Text
        {
            get
            {
                lock (Gate) return _text;
            }
        }

        /// <summary>
        /// Runs the GUI of one frame: a Layout pass, one KeyDown pass per queued key, then a
        /// Repaint pass, each calling every OnGUI through callAllOnGui with Event.current set.
        /// </summary>
        public static void RunFrame(System.Action callAllOnGui)
        {
            List<KeyCode> keys;
            lock (Gate)
            {
                _click = Clicks.Count > 0 ? Clicks.Dequeue() : null;
                _typed = _queuedType;
                _hasTyped = _hasQueuedType;
                _queuedType = null;
                _hasQueuedType = false;
                keys = new List<KeyCode>(Keys);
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
                lock (Gate)
                {
                    _text = drawn.AsReadOnly();
                    _lastButtons = buttons;
                }
            }
        }

        static void RunPass(Event e, System.Action callAllOnGui)
        {
            _pass = e.type;
            Event.current = e;
            // Each pass starts from a clean GUI state, as each OnGUI call does in the engine.
            GUI.color = Color.white;
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
            ScrollDepth = 0;
            NextControlName = null;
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
            lock (Gate) Clicks.Enqueue(label);
        }

        /// <summary>Next frame, the first enabled text field drawn returns this text.</summary>
        public static void Type(string text)
        {
            lock (Gate)
            {
                _queuedType = text ?? "";
                _hasQueuedType = true;
            }
        }

        /// <summary>Next frame gets a KeyDown pass for this key, after Layout and before Repaint.</summary>
        public static void KeyDown(KeyCode key)
        {
            lock (Gate) Keys.Add(key);
        }

        /// <summary>Forgets queued actions, what was drawn, focus, the skin and the cursor state.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Clicks.Clear();
                Keys.Clear();
                _queuedType = null;
                _hasQueuedType = false;
                _text = new string[0];
                _lastButtons = new List<(string, bool)>();
            }
            Focused = null;
            NextControlName = null;
            ScrollDepth = 0;
            GUI.color = Color.white;
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
            GUI.skin = null;
            Event.current = new Event(EventType.Layout);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
