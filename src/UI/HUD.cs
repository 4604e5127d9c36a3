/*
 * Draws every screen of the game with Unity's immediate-mode GUI, rebuilding it from GameManager
 * state on each OnGUI event rather than keeping widgets. OnGUI scales a virtual canvas 1080 units
 * high to the screen, then picks one view by game state: title with save slots, game over, or the
 * in-play status panel plus one of dialogue, map, ledger menu or crosshair prompt. ShowToast
 * collects messages that DrawToast later shows, and Update toggles the F3 debug overlay. Styles
 * and textures are built lazily on the first OnGUI call and shared by every draw method. Buttons
 * act at once by calling back into GameManager, the dialogue object or SaveSystem.
 */
using System.Collections.Generic;
using Ancient.Core;
using Ancient.Dialogue;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.Player;
using Ancient.Society;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Ancient.UI
{
    /// <summary>
    /// The whole game's interface, drawn with immediate-mode IMGUI: brush-ink text on rice paper,
    /// drawn in a virtual space 1080 units high that scales with the screen.
    /// </summary>
    public class HUD : MonoBehaviour
    {
        /// <summary>
        /// Source of all state shown and target of every button; OnGUI draws nothing while this is
        /// unassigned.
        /// </summary>
        public GameManager Game;

        /// <summary>
        /// Combined text that DrawToast shows; it is the head lines followed by the tail lines.
        /// </summary>
        string _toast;
        string _toastHead, _toastTail;
        /// <summary>
        /// Frame of the latest ShowToast call; only calls made within the same frame are merged
        /// into one toast.
        /// </summary>
        int _toastFrame = -1;
        /// <summary>
        /// Time.time after which DrawToast hides the toast.
        /// </summary>
        float _toastUntil;
        /// <summary>
        /// Flipped by F3 in Update; when set, OnGUI adds the world debug panel.
        /// </summary>
        bool _debug;

        /// <summary>
        /// _white is a shared blank texture that is tinted through GUI.color to draw panels, bars
        /// and overlays; _field is the text box background.
        /// </summary>
        Texture2D _white, _field;
        GUIStyle _text, _small, _title, _center, _button, _menuButton, _italic, _header;

        public void ShowToast(string msg, float seconds, bool tail = false)
        {
            // Empty messages are ignored and leave any current toast untouched.
            if (string.IsNullOrEmpty(msg)) return;
            // A call in a new frame, or after expiry, starts a fresh toast, so messages merge only
            // when raised in the same frame. Zeroing _toastUntil lets a shorter new toast end
            // sooner than the old one.
            if (Time.frameCount != _toastFrame || Time.time > _toastUntil)
            {
                _toastFrame = Time.frameCount; _toastHead = _toastTail = null; _toastUntil = 0f;
            }
            // Tail messages always sit below head messages whatever order they arrive in. Example:
            // ShowToast("A",3) then ShowToast("B",2,true) in one frame at time 10 gives "A\nB"
            // shown until 14.
            if (tail) _toastTail = _toastTail == null ? msg : _toastTail + "\n" + msg;
            else _toastHead = _toastHead == null ? msg : _toastHead + "\n" + msg;
            _toast = _toastHead == null ? _toastTail : _toastTail == null ? _toastHead : _toastHead + "\n" + _toastTail;
            // Tail messages get two extra seconds, and the deadline only grows within a frame, so
            // the longest message sets it.
            _toastUntil = Mathf.Max(_toastUntil, Time.time + seconds + (tail ? 2f : 0f));
        }

        void Update()
        {
            // Keyboard.current is null when no keyboard is connected, so the check keeps Update
            // from throwing.
            var kb = Keyboard.current;
            if (kb != null && kb.f3Key.wasPressedThisFrame) _debug = !_debug;
        }

        /// <summary>
        /// Runs on the first OnGUI call because GUI.skin can only be read inside OnGUI. The null
        /// check on _text makes every later call return at once, so the textures are made
        /// only once.
        /// </summary>
        void InitStyles()
        {
            // Each style is derived from a base style, so _small, _italic and _header inherit the
            // ink colour and word wrap set on _text.
            if (_text != null) return;
            _white = Texture2D.whiteTexture;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 22, wordWrap = true };
            _text.normal.textColor = Ink;
            _small = new GUIStyle(_text) { fontSize = 17 };
            _title = new GUIStyle(_text) { fontSize = 64, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _center = new GUIStyle(_text) { alignment = TextAnchor.MiddleCenter };
            _italic = new GUIStyle(_small) { fontStyle = FontStyle.Italic };
            _header = new GUIStyle(_small) { fontStyle = FontStyle.Bold, fontSize = 19 };
            _header.normal.textColor = Cinnabar;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 26 };
            _button.normal.textColor = Ink; _button.hover.textColor = Cinnabar;
            _button.normal.background = MakeTex(new Color(0.88f, 0.83f, 0.72f));
            _button.hover.background = MakeTex(new Color(0.95f, 0.91f, 0.82f));
            _button.active.background = MakeTex(new Color(0.8f, 0.74f, 0.62f));
            _menuButton = new GUIStyle(_button) { fontSize = 18, padding = new RectOffset(10, 10, 6, 6) };
            _menuButton.normal.textColor = Ink;
            _menuButton.hover.textColor = Cinnabar;
            _menuButton.normal.background = MakeTex(new Color(0.86f, 0.8f, 0.68f));
            _field = MakeTex(new Color(0.97f, 0.95f, 0.90f));
        }

        /// <summary>
        /// Shared palette: ink for text and rules, translucent paper for panel fills, cinnabar for
        /// warnings, headers and hover text.
        /// </summary>
        static readonly Color Ink = new Color(0.10f, 0.09f, 0.08f, 1f);
        static readonly Color PaperA = new Color(0.93f, 0.89f, 0.80f, 0.82f);
        static readonly Color Cinnabar = new Color(0.70f, 0.18f, 0.12f, 1f);

        /// <summary>
        /// Builds a one-pixel texture of a single colour; GUIStyle stretches it to fill the button
        /// or field.
        /// </summary>
        static Texture2D MakeTex(Color c)
        {
            var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t;
        }

        void OnGUI()
        {
            // The manager may be unset for the first frames, and every draw path dereferences it.
            if (Game == null) return;
            InitStyles();
            // fixed virtual resolution scaled to the actual screen height
            float k = Screen.height / 1080f;
            // Example: on 2560x1440, k is 1.333, so the virtual canvas is 1920 by 1080; on
            // 3440x1440 it is 2580 wide, which keeps layout heights fixed and lets width vary.
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
            float w = Screen.width / k, h = 1080f;

            switch (Game.State)
            {
                case GameState.Title: DrawTitle(w, h); break;
                case GameState.GameOver: DrawGameOver(w, h); break;
                // Every in-play state shares this path: the status panel is always drawn and
                // exactly one main view follows it.
                default:
                    DrawStatus();
                    // Dialogue wins over the map, the map over the ledger menu, and the crosshair
                    // shows only when nothing else is open; the map yields while a menu builder is
                    // set.
                    if (Game.Talk != null && Game.Talk.Active) DrawTalk(w, h);
                    else if (Game.MapOpen && Game.MenuBuilder == null) Game.Map.Draw(w, h);
                    else if (Game.MenuOpen) DrawMenu(w, h);
                    else DrawCrosshairAndPrompt(w, h);
                    // The toast is drawn after the main view so it lies on top of it.
                    DrawToast(w, h);
                    if (_debug) DrawDebug(w);
                    // The fade is drawn last so it darkens everything, including the toast and
                    // debug panel; Fade is used directly as the overlay alpha.
                    if (Game.Fade > 0f)
                    {
                        GUI.color = new Color(0.05f, 0.05f, 0.06f, Game.Fade);
                        GUI.DrawTexture(new Rect(0, 0, w, h), _white);
                        GUI.color = Color.white;
                    }
                    break;
            }
        }

        void Panel(Rect r)
        {
            // Fills the rectangle with translucent paper and rules a 2-unit ink line along its top
            // and bottom edges, then resets GUI.color so later draws are untinted.
            GUI.color = PaperA; GUI.DrawTexture(r, _white);
            GUI.color = Ink;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), _white);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 2f, r.width, 2f), _white);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Example: 120 coins, 50 deposited and 30 owed gives "Coins: 120 wen · Banked 50 · Owe
        /// 30". Zero deposits or debts are left out, and with no estate or bank only the coins
        /// appear.
        /// </summary>
        string BankLine()
        {
            string line = $"Coins: {Game.Wallet.Coins} wen";
            var acct = Game.Estate?.Bank;
            if (acct == null) return line;
            if (acct.Deposit > 0) line += $" · Banked {acct.Deposit}";
            int owed = acct.TotalOwed();
            if (owed > 0) line += $" · Owe {owed}";
            return line;
        }

        void DrawStatus()
        {
            // The panel spans y 24 to 294; the tags below start at 304.
            var r = new Rect(24, 24, 430, 270);
            Panel(r);
            var clock = Game.Clock;
            GUI.Label(new Rect(40, 34, 400, 30), clock.DateLabel, _text);
            GUI.Label(new Rect(40, 64, 400, 30), clock.TimeLabel, _small);
            GUI.Label(new Rect(40, 94, 400, 30), BankLine(), _text);
            // All three needs use a 0 to 100 scale, which Bar maps to its fill width.
            Bar(new Rect(40, 136, 390, 18), "Hunger", Game.Needs.Satiety, new Color(0.55f, 0.42f, 0.22f));
            Bar(new Rect(40, 170, 390, 18), "Energy", Game.Needs.Energy, new Color(0.30f, 0.38f, 0.45f));
            Bar(new Rect(40, 204, 390, 18), "Health", Game.Needs.Health, Cinnabar);
            var est = Game.Estate;
            if (est != null)
                GUI.Label(new Rect(40, 232, 400, 30), $"Rice {est.Goods.Rice} · Tea {est.Goods.Tea} · Cloth {est.Goods.Cloth} · Hands {est.Workers.Count}", _small);
            // status tags, stacked under the panel so they never crowd each other
            float yy = 304f;
            // Each tag is 32 high on a 38-unit step, so visible tags stack with a 6-unit gap in
            // this order: sack, sickness, hunger, tiredness, then the crime tags.
            if (Game.CarryingSack)
            {
                Tag(new Rect(24, yy, 430, 32), "Carrying a rice sack: take it to the warehouse");
                yy += 38f;
            }
            if (Game.Needs.Sick)
            {
                Tag(new Rect(24, yy, 430, 32), "Sick: you lose health until it passes");
                yy += 38f;
            }
            // Below 15 a warning appears, and the Needs flags decide whether it reads as the
            // severe or the milder form.
            if (Game.Needs.Satiety < 15f)
            {
                Tag(new Rect(24, yy, 430, 32), Game.Needs.IsStarving ? "Starving!" : "Very hungry");
                yy += 38f;
            }
            if (Game.Needs.Energy < 15f)
            {
                Tag(new Rect(24, yy, 430, 32), Game.Needs.IsExhausted ? "Exhausted!" : "Very tired");
                yy += 38f;
            }
            var cr = Game.Crimes;
            if (cr != null)
            {
                if (cr.Wanted)
                {
                    Tag(new Rect(24, yy, 430, 32), "WANTED: constables will seize you on sight");
                    yy += 38f;
                }
                if (cr.Disguised)
                {
                    Tag(new Rect(24, yy, 430, 32), "Disguised (G to take off)");
                    yy += 38f;
                }
                // The count only picks the wording, with "item" for exactly one. As the last tag
                // it needs no y advance.
                int incriminating = cr.ItemsOn(-1).Count;
                if (incriminating > 0)
                    Tag(new Rect(24, yy, 430, 32), $"Carrying {incriminating} incriminating item{(incriminating == 1 ? "" : "s")} (Tab > Crimes)");
            }
        }

        /// <summary>
        /// Draws a paper strip with cinnabar text inset 14 units from its left edge, used for the
        /// stacked status warnings.
        /// </summary>
        void Tag(Rect r, string text)
        {
            Panel(r);
            var s = new GUIStyle(_small);
            s.normal.textColor = Cinnabar;
            GUI.Label(new Rect(r.x + 14, r.y + 5, r.width - 20, r.height), text, s);
        }

        /// <summary>
        /// The label takes the first 90 units and the track the rest.
        /// </summary>
        void Bar(Rect r, string label, float value, Color fill)
        {
            GUI.Label(new Rect(r.x, r.y - 6, 90, 30), label, _small);
            var track = new Rect(r.x + 90, r.y, r.width - 90, r.height);
            GUI.color = new Color(0, 0, 0, 0.15f); GUI.DrawTexture(track, _white);
            // Fill is value/100 clamped to 0..1; a bar 390 wide has a 300 track, so 45 fills 135
            // units, and values outside 0..100 show as empty or full.
            GUI.color = fill; GUI.DrawTexture(new Rect(track.x, track.y, track.width * Mathf.Clamp01(value / 100f), track.height), _white);
            GUI.color = Color.white;
        }

        void DrawCrosshairAndPrompt(float w, float h)
        {
            // A 6x6 ink dot centred on screen serves as the crosshair.
            GUI.color = new Color(0.1f, 0.09f, 0.08f, 0.8f);
            GUI.DrawTexture(new Rect(w / 2 - 3, h / 2 - 3, 6, 6), _white);
            GUI.color = Color.white;
            // The Unity bool conversion also treats a destroyed interactor as absent.
            string prompt = Game.Interactor ? Game.Interactor.CurrentPrompt : null;
            if (string.IsNullOrEmpty(prompt)) return;
            var size = _text.CalcSize(new GUIContent(prompt));
            // The box is sized to the measured prompt text plus 18 units of padding each side and
            // sits 40 units below the crosshair.
            var r = new Rect(w / 2 - size.x / 2 - 18, h / 2 + 40, size.x + 36, 44);
            Panel(r);
            GUI.Label(new Rect(r.x, r.y + 6, r.width, 34), prompt, _center);
        }

        /// <summary>
        /// The menu currently shown, rebuilt from GameManager.MenuBuilder; _menuTitle is used to
        /// spot a change of page.
        /// </summary>
        Menu _menu;
        Vector2 _scroll;
        string _menuTitle;

        void DrawMenu(float w, float h)
        {
            // The menu is rebuilt only on Layout events, or when none exists, so the Layout and
            // Repaint passes of one frame draw the same rows and IMGUI control count; a null
            // builder yields null and nothing is drawn.
            if (Event.current.type == EventType.Layout || _menu == null)
                _menu = Game.MenuBuilder?.Invoke();
            if (_menu == null) return;
            // A new title means a different page, so the list scrolls back to the top.
            if (_menu.Title != _menuTitle) { _menuTitle = _menu.Title; _scroll = Vector2.zero; }
            float panelW = Mathf.Min(1180f, w - 520f), panelH = 780f;
            // Example at width 1920: panelW is min(1180, 1400) = 1180 and x is 490, which clears
            // the status panel ending at 454.
            var panel = new Rect(w / 2 - panelW / 2 + 120f, h / 2 - panelH / 2, panelW, panelH);
            Panel(panel);
            GUI.color = new Color(1, 1, 1, 0.35f);
            GUI.DrawTexture(panel, _white);
            GUI.color = Color.white;
            var titleStyle = new GUIStyle(_text) { fontSize = 30, fontStyle = FontStyle.Bold };
            GUI.Label(new Rect(panel.x + 28, panel.y + 16, panelW - 200, 40), _menu.Title, titleStyle);
            // Closing returns at once so nothing more is drawn for a menu that no longer applies.
            if (GUI.Button(new Rect(panel.xMax - 150, panel.y + 16, 126, 40), "Close", _menuButton))
            { Game.CloseMenu(); return; }

            float top = panel.y + 64;
            if (!string.IsNullOrEmpty(_menu.Body))
            {
                float bodyH = _small.CalcHeight(new GUIContent(_menu.Body), panelW - 56);
                GUI.Label(new Rect(panel.x + 28, top, panelW - 56, bodyH), _menu.Body, _italic);
                top += bodyH + 10f;
            }

            // scrolling list: headed text rows and button rows; panel height stays fixed
            float contentW = panelW - 70f;
            // The first pass measures every row so the scroll view knows its total content height
            // before anything is drawn.
            float[] heights = new float[_menu.Rows.Count], btnW = new float[_menu.Rows.Count];
            float total = 0f;
            for (int i = 0; i < _menu.Rows.Count; i++)
            {
                var row = _menu.Rows[i];
                float bw = 0f;
                // Each button reserves its text width plus 26, which matches the drawing pass:
                // width plus 20 and a 6-unit gap.
                foreach (var b in row.Buttons) bw += _menuButton.CalcSize(new GUIContent(b.Label)).x + 26f;
                btnW[i] = bw;
                // Text keeps at least 120 units even when a row's buttons take most of the width.
                float textW = Mathf.Max(120f, contentW - bw - 12f);
                float th = string.IsNullOrEmpty(row.Text) ? 0f : (row.Header ? _header : _small).CalcHeight(new GUIContent(row.Text), textW);
                // Example: a text row measuring 22 with a button is max(22, 40) + 8 = 48; a header
                // measuring 25 with no buttons is 25 + 14 = 39.
                heights[i] = Mathf.Max(th, row.Buttons.Count > 0 ? 40 : 0) + (row.Header ? 14 : 8);
                total += heights[i];
            }
            // The list fills the panel from below the body text down to 44 units above its bottom
            // edge, where the closing hint line sits.
            var scrollRect = new Rect(panel.x + 20f, top, panelW - 34f, panel.yMax - top - 44f);
            _scroll = GUI.BeginScrollView(scrollRect, _scroll, new Rect(0, 0, contentW, total));
            float y = 0f;
            for (int i = 0; i < _menu.Rows.Count; i++)
            {
                var row = _menu.Rows[i];
                float textW = Mathf.Max(120f, contentW - btnW[i] - 12f);
                if (row.Header)
                {
                    GUI.color = new Color(0.1f, 0.09f, 0.08f, 0.25f);
                    // Headers get a faint rule along the bottom of their row, below their text.
                    GUI.DrawTexture(new Rect(8, y + heights[i] - 4, contentW - 8, 1), _white);
                    GUI.color = Color.white;
                }
                if (!string.IsNullOrEmpty(row.Text))
                    GUI.Label(new Rect(8, y + 6, textW, heights[i]), row.Text, row.Header ? _header : _small);
                // Buttons are right-aligned: they start at contentW minus the reserved width, so
                // the last one ends 6 units before the edge.
                float bx = contentW - btnW[i];
                foreach (var b in row.Buttons)
                {
                    float bw2 = _menuButton.CalcSize(new GUIContent(b.Label)).x + 20f;
                    // Disabled buttons are drawn greyed and do not fire; enabling is reset after
                    // each so later controls are unaffected.
                    GUI.enabled = b.Enabled;
                    if (GUI.Button(new Rect(bx, y + 2, bw2, 38), b.Label, _menuButton)) b.OnClick?.Invoke();
                    GUI.enabled = true;
                    bx += bw2 + 6f;
                }
                y += heights[i];
            }
            GUI.EndScrollView();
            GUI.Label(new Rect(panel.x + 28, panel.yMax - 38, panelW - 56, 30), "Esc or Tab to close · time stands still while you read", _small);
        }

        void DrawTalk(float w, float h)
        {
            var t = Game.Talk;
            // The mind record gives the attitude and trust shown under the name.
            NPCRecord npc = t.Npc;
            Mind mind = Game.Social.MindOf(npc.Id);
            float panelW = Mathf.Min(1100f, w - 560f), panelH = 700f;
            // Example at width 1920: panelW is 1100 and x is 550, with the panel lowered 40 units
            // from centre.
            var r = new Rect(w / 2 - panelW / 2 + 140f, h / 2 - panelH / 2 + 40f, panelW, panelH);
            Panel(r);
            GUI.color = new Color(1, 1, 1, 0.4f);
            GUI.DrawTexture(r, _white);
            GUI.color = Color.white;

            var title = new GUIStyle(_text) { fontSize = 28, fontStyle = FontStyle.Bold };
            GUI.Label(new Rect(r.x + 28, r.y + 14, panelW - 220, 40), npc.Name + ", " + npc.Title, title);
            // Shows fixed lines when offline or forced offline, the model name once ready, and a
            // waiting note otherwise.
            string modeLabel = Talk.ForceOffline || Talk.Llm == LlmState.Offline
                ? "fixed lines (Ollama offline)"
                : Talk.Llm == LlmState.Ready ? "voiced by " + Talk.Model : "waking the model...";
            GUI.Label(new Rect(r.x + 28, r.y + 50, panelW - 56, 26),
                $"{SocialWeb.Attitude(mind.Affinity)} · trust {mind.Trust:0} · {modeLabel}", _italic);
            // Leaving ends the talk and returns before the transcript is drawn.
            if (GUI.Button(new Rect(r.xMax - 170, r.y + 16, 146, 40), "Leave (Esc)", _menuButton))
            { t.End(); return; }

            // transcript
            var hist = new Rect(r.x + 20, r.y + 84, panelW - 40, panelH - 84 - 150);
            float hiW = hist.width - 30;
            var speech = new GUIStyle(_small) { fontSize = 19 };
            var italic = new GUIStyle(_italic) { fontSize = 18 };
            var noteStyle = new GUIStyle(_small) { fontSize = 16, fontStyle = FontStyle.Bold };
            noteStyle.normal.textColor = Cinnabar;
            // Like the menu, the transcript is measured before drawing so the scroll view gets its
            // full height.
            var heights = new List<(string text, GUIStyle style, float height)>();
            float histTotal = 0f;
            foreach (var turn in t.Turns)
            {
                // Hidden turns stay in the talk's history but are never shown.
                if (turn.Hidden) continue;
                // Player text starting with "(" is shown as written, as narration; other player
                // lines are quoted after "You:", and NPC lines after the speaker's name.
                string content = turn.FromPlayer ? (turn.Text.StartsWith("(") ? turn.Text : "You: \"" + turn.Text + "\"") : npc.Name + ": \"" + turn.Text + "\"";
                var st = turn.FromPlayer ? italic : speech;
                float ht = st.CalcHeight(new GUIContent(content), hiW) + 8f;
                heights.Add((content, st, ht));
                histTotal += ht;
                // A turn's note is shown as its own cinnabar line directly after the turn.
                if (!string.IsNullOrEmpty(turn.Note))
                {
                    float hn = noteStyle.CalcHeight(new GUIContent(turn.Note), hiW) + 8f;
                    heights.Add((turn.Note, noteStyle, hn));
                    histTotal += hn;
                }
            }
            if (t.Waiting) { heights.Add((npc.Name + " is thinking...", _italic, 30f)); histTotal += 30f; }
            // A new turn, or an NPC still thinking, sets a very large scroll offset, which the
            // scroll view clamps to the bottom so the newest line is visible.
            if (t.Turns.Count != _lastTurnCount || t.Waiting) { _lastTurnCount = t.Turns.Count; _talkScroll.y = 1e6f; }
            // The content is at least as tall as the view, so a short transcript does not scroll.
            _talkScroll = GUI.BeginScrollView(hist, _talkScroll, new Rect(0, 0, hiW, Mathf.Max(histTotal, hist.height - 4)));
            float hy = 0f;
            foreach (var (text, style, height) in heights)
            {
                GUI.Label(new Rect(6, hy, hiW, height), text, style);
                hy += height;
            }
            GUI.EndScrollView();

            // free-text input + action buttons
            float by = r.yMax - 150;
            // While the reply is pending or the talk has ended, input and offer buttons are
            // disabled.
            bool busy = t.Waiting || t.Ended;
            var send = new GUIStyle(GUI.skin.textField) { fontSize = 20, padding = new RectOffset(10, 10, 8, 8) };
            send.normal.textColor = Ink; send.focused.textColor = Ink;
            send.normal.background = _field;
            send.focused.background = send.normal.background;
            // Enter is read before the text field is drawn, so Return or keypad Enter can send
            // without a click.
            bool enter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            if (t.Ended)
                GUI.Label(new Rect(r.x + 28, by + 6, panelW - 56, 40), npc.Name + " has finished talking.", _italic);
            else
            {
                GUI.SetNextControlName("TalkInput");
                // The field keeps at most 300 characters; null becomes an empty string.
                _typed = GUI.TextField(new Rect(r.x + 28, by, panelW - 200, 44), _typed ?? "", 300, send);
                // Focus is forced back each frame while input is allowed, so typing always goes to
                // the field.
                if (!busy) GUI.FocusControl("TalkInput");
                // GUI.enabled doubles as the send condition, so Enter only sends non-blank text
                // while not busy.
                GUI.enabled = !busy && !string.IsNullOrWhiteSpace(_typed);
                if (GUI.Button(new Rect(r.xMax - 160, by, 132, 44), "Say", _menuButton) || (enter && GUI.enabled))
                { string said = _typed; _typed = ""; t.PlayerSays(said); if (enter) Event.current.Use(); }
                GUI.enabled = true;
            }

            // quick offers, some only when the context allows them
            float bx = r.x + 28, bwy = by + 56;
            var ctx = t.Context;
            void PlayerButton(string label, System.Action act, bool on = true)
            {
                float bw = _menuButton.CalcSize(new GUIContent(label)).x + 20f;
                if (bx + bw > r.xMax - 20f) { bx = r.x + 28; bwy += 44f; }
                GUI.enabled = on && !busy;
                if (GUI.Button(new Rect(bx, bwy, bw, 38), label, _menuButton)) act();
                GUI.enabled = true;
                bx += bw + 8f;
            }
            // Only the NPC's own employer sees this button; it stays enabled even while busy,
            // records the NPC for job picking and ends the talk.
            if (Game.Estate.WorkerFor(npc.Id) != null)
            {
                GUI.enabled = true;
                float bw = _menuButton.CalcSize(new GUIContent("Give orders")).x + 20f;
                if (GUI.Button(new Rect(bx, bwy, bw, 38), "Give orders", _menuButton))
                { Game.PendingJobPick = npc.Id; t.End(); return; }
                bx += bw + 8f;
            }
            PlayerButton("Any news?", () => t.PlayerSays("Any news around town?"));
            if (ctx != null)
            {
                // Work and vouching offers appear only when the talk context allows one of the
                // matching outcomes.
                if (ctx.Allows("accept_job") || ctx.Allows("refuse_job"))
                    PlayerButton($"Offer work ({ctx.OfferedWage} wen/day)",
                        () => t.PlayerSays($"I need a hand. Will you work for me at {ctx.OfferedWage} wen a day?"));
            }
            if (ctx != null)
            {
                if (ctx.Allows("vouch_for_exam") || ctx.Allows("refuse_to_vouch"))
                    PlayerButton("Ask them to vouch for you",
                        () => t.PlayerSays("I want to sit the imperial exams. Would you stand guarantor for me?"));
            }
            // The coin gift is greyed out unless the wallet covers Balance.GiftCoins; goods gifts
            // appear only when that good is in stock.
            PlayerButton($"Give {Balance.GiftCoins} wen", () => t.Give("coins"), Game.Wallet.CanAfford(Balance.GiftCoins));
            var stock = Game.Estate.Goods;
            if (stock.Rice > 0) PlayerButton("Give rice", () => t.Give("rice"));
            if (stock.Tea > 0) PlayerButton("Give tea", () => t.Give("tea"));
            if (stock.Cloth > 0) PlayerButton("Give cloth", () => t.Give("cloth"));
        }

        /// <summary>
        /// Scroll state and turn count persist across frames so the transcript snaps to the bottom
        /// only when it changes.
        /// </summary>
        Vector2 _talkScroll;
        int _lastTurnCount;

        string _typed = "";

        void DrawToast(float w, float h)
        {
            // A toast vanishes once its deadline passes, even if _toast still holds text.
            if (string.IsNullOrEmpty(_toast) || Time.time > _toastUntil) return;
            // Text is measured at 1032, the box width 1080 less 48 of padding, and the box is at
            // least 80 tall and grows upward from 80 above the bottom.
            float boxH = Mathf.Max(80f, _center.CalcHeight(new GUIContent(_toast), 1032) + 28f);
            var r = new Rect(w / 2 - 540, h - 80 - boxH, 1080, boxH);
            Panel(r);
            GUI.Label(new Rect(r.x + 24, r.y + 14, r.width - 48, r.height - 20), _toast, _center);
        }

        void DrawDebug(float w)
        {
            // The panel is pinned 24 units from the right edge of the virtual canvas.
            var r = new Rect(w - 440, 24, 416, 230);
            Panel(r);
            int[] tiers = Game.Bubble.TierCounts;
            string s = $"Named NPCs: {Game.Npcs.All.Count}\n" +
                       $"Tier 0 (3D body): {tiers[0]}   bodies: {Game.Bubble.BodyCount}\n" +
                       $"Tier 1 (district, no body): {tiers[1]}\n" +
                       $"Tier 2 (city, data only): {tiers[2]}\n" +
                       $"Districts loaded: {Game.Streamer.LoadedCount}/{Game.Streamer.Districts.Count}\n" +
                       $"LLM: {Talk.Model} ({Talk.Llm})\n" +
                       $"FPS: {1f / Mathf.Max(Time.smoothDeltaTime, 1e-4f):0}";
            GUI.Label(new Rect(r.x + 16, r.y + 10, r.width - 24, r.height), s, _small);
        }

        void DrawTitle(float w, float h)
        {
            GUI.color = new Color(0.93f, 0.89f, 0.8f, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, w, h), _white);
            GUI.color = Color.white;
            GUI.Label(new Rect(0, 150, w, 90), "Ancient Simulator", _title);
            GUI.Label(new Rect(0, 240, w, 40), "A commoner's life in the Song dynasty", _center);

            DrawSlots(w);

            GUI.Label(new Rect(0, h - 170, w, 140),
                "WASD move · Shift run · Mouse look · E interact / talk · Tab ledger · M map\n" +
                "F dark deeds · G disguise · F5 save · F9 reload · Tab > Overview: back to title · F3 world debug · Esc free the mouse\n" +
                "Death is permanent.", _center);
        }

        /// <summary>
        /// Slot awaiting abandon confirmation, or -1 for none; only one slot can ask at a time.
        /// </summary>
        int _confirmAbandon = -1;

        void DrawSlots(float w)
        {
            float panelW = 900f, x = w / 2 - panelW / 2, y = 320f, rowH = 92f;
            GUI.Label(new Rect(0, y - 10, w, 34), "Choose a life", _center);
            y += 34f;
            // Each slot is peeked every GUI event, so the list reflects deletions at once.
            for (int slot = 0; slot < SaveSystem.SlotCount; slot++)
            {
                var info = SaveSystem.Peek(slot);
                var panel = new Rect(x, y, panelW, rowH - 12f);
                // Empty slots get a lighter backdrop than used ones.
                GUI.color = new Color(0.16f, 0.13f, 0.11f, info.Empty ? 0.18f : 0.32f);
                GUI.DrawTexture(panel, _white); GUI.color = Color.white;
                string desc;
                if (info.Empty) desc = $"Slot {slot + 1} · empty";
                else if (info.Unreadable) desc = $"Slot {slot + 1} · this save cannot be read";
                else desc = $"Slot {slot + 1} · {info.Date} · day {info.DaysLived} of this life\n" +
                            $"{info.Coins} wen in purse" + (info.Banked > 0 ? $" · {info.Banked} banked" : "") +
                            (info.Office != null ? $" · {info.Office}" : "") +
                            $" · saved {info.SavedAt:yyyy-MM-dd HH:mm}";
                GUI.Label(new Rect(x + 18, y + 8, panelW - 400f, rowH - 24f), desc, _small);

                float bx = x + panelW - 370f, by = y + 12f, bh = rowH - 36f;
                // Each row shows one of three button sets: begin for empty slots, a confirm pair
                // while abandoning, or continue and abandon otherwise.
                if (info.Empty)
                {
                    if (GUI.Button(new Rect(bx + 120f, by, 240f, bh), "Begin a new life", _menuButton))
                    { _confirmAbandon = -1; Game.StartNewLife(slot); }
                }
                else if (_confirmAbandon == slot)
                {
                    // Deletion happens only on this second click; the row then shows as empty on
                    // the next peek.
                    if (GUI.Button(new Rect(bx, by, 220f, bh), "Yes, end this life", _menuButton))
                    { SaveSystem.Delete(slot); _confirmAbandon = -1; }
                    if (GUI.Button(new Rect(bx + 230f, by, 130f, bh), "Keep it", _menuButton)) _confirmAbandon = -1;
                }
                else
                {
                    // Unreadable saves get no Continue button but can still be abandoned.
                    if (!info.Unreadable && GUI.Button(new Rect(bx, by, 220f, bh), "Continue", _menuButton))
                    { _confirmAbandon = -1; Game.ContinueLife(slot); }
                    if (GUI.Button(new Rect(bx + 230f, by, 130f, bh), "Abandon", _menuButton)) _confirmAbandon = slot;
                }
                y += rowH;
            }
        }

        void DrawGameOver(float w, float h)
        {
            GUI.color = new Color(0.08f, 0.07f, 0.07f, 0.85f);
            GUI.DrawTexture(new Rect(0, 0, w, h), _white);
            GUI.color = Color.white;
            // Copies of the title and centred styles are recoloured light so they read on the dark
            // overlay.
            var gray = new GUIStyle(_title); gray.normal.textColor = new Color(0.90f, 0.86f, 0.78f);
            var cap = new GUIStyle(_center); cap.normal.textColor = new Color(0.85f, 0.80f, 0.72f);
            GUI.Label(new Rect(0, 260, w, 90), "Your life has ended", gray);
            var clock = Game.Clock;
            // DayIndex counts from zero, so the first day reports as 1 day lived.
            GUI.Label(new Rect(0, 380, w, 120), "You died of " + Game.DeathCause + $" on {clock.DateLabel}.\n" +
                      $"Days lived: {clock.DayIndex + 1} · Sacks carried: {Game.Stats.SacksCarried} · Coins left: {Game.Wallet.Coins} wen\n" +
                      "This life cannot be continued.", cap);
            // This calls StartNewLife with no slot argument.
            if (GUI.Button(new Rect(w / 2 - 350, 560, 340, 64), "Begin a new life here", _button)) Game.StartNewLife();
            if (GUI.Button(new Rect(w / 2 + 10, 560, 340, 64), "Back to the title", _button)) Game.ReturnToTitle();
        }
    }
}
