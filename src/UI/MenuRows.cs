using System;
using System.Collections.Generic;

namespace Ancient.UI
{
    /// <summary>
    /// A menu drawn as rows of tappable text: buttons that spell out what they do
    /// and what they'll cost, instead of walls of HUD text.
    /// </summary>
    public class Menu
    {
        public string Title;
        public string Body;                 // a paragraph under the title, optional
        public readonly List<MenuRow> Rows = new List<MenuRow>();
        public Menu(string title, string body = null) { Title = title; Body = body; }
        /// <summary>
        /// Returns the row so buttons can be chained onto it; Line returns the menu instead.
        /// </summary>
        public MenuRow Row(string text = null) { var r = new MenuRow { Text = text }; Rows.Add(r); return r; }
        public Menu Line(string text, bool header = false) { Rows.Add(new MenuRow { Text = text, Header = header }); return this; }

        /// <summary>First button whose label starts with the words.</summary>
        public MenuButton Find(string labelStart)
        {
            foreach (var r in Rows)
                foreach (var b in r.Buttons)
                    if (b.Label.StartsWith(labelStart, StringComparison.Ordinal)) return b;
            return null;
        }
    }

    public class MenuRow
    {
        /// <summary>
        /// A row may have text, buttons, or both; Header marks it as a section heading.
        /// </summary>
        public string Text;          // left-hand text, optional
        public bool Header;
        public readonly List<MenuButton> Buttons = new List<MenuButton>();
        public MenuRow Button(string label, Action onClick, bool enabled = true)
        { Buttons.Add(new MenuButton { Label = label, OnClick = onClick, Enabled = enabled }); return this; }
    }

    public class MenuButton
    {
        public string Label;
        public bool Enabled;
        public Action OnClick;
    }
}
