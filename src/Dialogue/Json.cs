/*
 * Turns a string into a quoted JSON string literal by escaping quotes, backslashes and control
 * characters, so text can be spliced into hand-built request bodies.
 */
using System.Text;

namespace Ancient.Dialogue
{
    /// <summary>Small helpers for writing JSON by hand.</summary>
    public static class Json
    {
        /// <summary>A JSON string literal with its quotes, or null.</summary>
        public static string Str(string s)
        {
            // A null input gives the bare JSON null token, with no quotes around it.
            if (s == null) return "null";

            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < ' ') sb.Append(string.Format("\\u{0:x4}", (int)ch));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
