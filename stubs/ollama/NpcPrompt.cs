// A stand-in for the Ollama server, not a language model: this file only reads what the game's
// PromptBuilder put in a chat request (persona, feelings, facts, actions, schema, turns).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ollama.StandIn
{
    /// <summary>How the NPC stands toward the player, coldest first.</summary>
    public enum Warmth
    {
        /// <summary>"hates you".</summary>
        Hates,
        /// <summary>"dislikes you".</summary>
        Dislikes,
        /// <summary>"neutral".</summary>
        Neutral,
        /// <summary>"likes you".</summary>
        Likes,
        /// <summary>"a close friend".</summary>
        Friend,
    }

    /// <summary>
    /// The parts of a /api/chat request the replies are built from. Anything the system prompt
    /// does not say is left at a plain default, so a prompt of another shape still gets an answer.
    /// </summary>
    public sealed class NpcPrompt
    {
        /// <summary>The NPC's name, or null when the prompt does not give one.</summary>
        public string Name;
        /// <summary>Trade or title, e.g. "bun seller".</summary>
        public string Title;
        /// <summary>True for "a ...-year-old woman".</summary>
        public bool Woman;
        /// <summary>Comma list of traits after "Personality:".</summary>
        public string Traits = "";
        /// <summary>The background sentence after the traits.</summary>
        public string Background = "";
        /// <summary>"spring, mid-morning" and the like.</summary>
        public string TimeOfDay = "";
        /// <summary>Where the NPC is, as the prompt puts it.</summary>
        public string Place = "";
        /// <summary>How the player looks.</summary>
        public string PlayerLooks = "";
        /// <summary>The feeling toward the player, from the attitude words or an affinity number.</summary>
        public Warmth Warmth = Warmth.Neutral;
        /// <summary>"and you are afraid of them".</summary>
        public bool Afraid;
        /// <summary>The NPC is a Buddhist monk.</summary>
        public bool Monk;
        /// <summary>The player is a county official.</summary>
        public bool PlayerOfficial;
        /// <summary>The player employs this NPC.</summary>
        public bool PlayerEmploys;
        /// <summary>The NPC already vouched for the player.</summary>
        public bool AlreadyVouched;
        /// <summary>"You have never met them before."</summary>
        public bool NeverMet;
        /// <summary>A fact says the NPC saw a crime, hates or schemes against the player.</summary>
        public bool Wary;
        /// <summary>Memory lines, freshest weight first, as given.</summary>
        public readonly List<string> Memories = new List<string>();
        /// <summary>"Things you know" lines, as given.</summary>
        public readonly List<string> Facts = new List<string>();
        /// <summary>Action id to its description, from the system prompt.</summary>
        public readonly Dictionary<string, string> ActionNotes = new Dictionary<string, string>();
        /// <summary>The action ids the schema allows (format.properties.action.enum).</summary>
        public readonly List<string> ActionEnum = new List<string>();
        /// <summary>The feelings the schema allows.</summary>
        public readonly List<string> FeelingEnum = new List<string>();
        /// <summary>Every user line in order.</summary>
        public readonly List<string> UserLines = new List<string>();
        /// <summary>The "say" of every earlier assistant turn (or its raw text).</summary>
        public readonly List<string> EarlierSays = new List<string>();
        /// <summary>The last user message, or "" when there is none.</summary>
        public string LastUser = "";
        /// <summary>Number of messages in the request.</summary>
        public int MessageCount;

        /// <summary>True when the schema offers this action id.</summary>
        public bool Offers(string id) => ActionEnum.Contains(id);

        /// <summary>True when the traits list has this word.</summary>
        public bool Has(string trait) => Traits.IndexOf(trait, StringComparison.OrdinalIgnoreCase) >= 0;

        private static readonly Regex Intro = new Regex(
            @"You are (?<name>[^,\n]+), an? (?<age>\d+)-year-old (?<sex>man|woman), an? (?<title>[^\n]+?) in ",
            RegexOptions.CultureInvariant);
        private static readonly Regex Personality = new Regex(
            @"Personality: (?<traits>[^.\n]*)\.\s*(?<bg>[^\n]*)", RegexOptions.CultureInvariant);
        private static readonly Regex Now = new Regex(
            @"Now: (?<time>[^.\n]+)\. You are (?<place>[^\n]+?)\.?$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        private static readonly Regex Looks = new Regex(
            @"You are talking to the player: (?<looks>[^\n]+?)\. Your feeling toward them", RegexOptions.CultureInvariant);
        private static readonly Regex Attitude = new Regex(
            @"Your feeling toward them: (?<att>[^,.\n]+)", RegexOptions.CultureInvariant);
        private static readonly Regex AffinityNumber = new Regex(
            @"\baffinity\b\D{0,12}?(?<n>-?\d+(\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Reads a /api/chat request body (already parsed).</summary>
        public static NpcPrompt Read(JsonElement request)
        {
            var p = new NpcPrompt();
            ReadSchema(request, p);

            string system = "";
            if (request.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in msgs.EnumerateArray())
                {
                    p.MessageCount++;
                    string role = Str(m, "role");
                    string content = Str(m, "content") ?? "";
                    if (role == "system") system += content + "\n";
                    else if (role == "user") { p.UserLines.Add(content); p.LastUser = content; }
                    else if (role == "assistant") p.EarlierSays.Add(SayOf(content));
                }
            }
            ReadSystem(system, p);
            return p;
        }

        private static void ReadSchema(JsonElement request, NpcPrompt p)
        {
            if (!request.TryGetProperty("format", out var f) || f.ValueKind != JsonValueKind.Object) return;
            if (!f.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object) return;
            if (props.TryGetProperty("action", out var a)) Enum(a, p.ActionEnum);
            if (props.TryGetProperty("feeling", out var fe)) Enum(fe, p.FeelingEnum);
        }

        private static void Enum(JsonElement prop, List<string> into)
        {
            if (prop.ValueKind != JsonValueKind.Object || !prop.TryGetProperty("enum", out var e) || e.ValueKind != JsonValueKind.Array) return;
            foreach (var v in e.EnumerateArray())
                if (v.ValueKind == JsonValueKind.String) into.Add(v.GetString());
        }

        private static void ReadSystem(string s, NpcPrompt p)
        {
            var m = Intro.Match(s);
            if (m.Success)
            {
                p.Name = m.Groups["name"].Value.Trim();
                p.Woman = m.Groups["sex"].Value == "woman";
                p.Title = m.Groups["title"].Value.Trim();
            }
            m = Personality.Match(s);
            if (m.Success)
            {
                p.Traits = m.Groups["traits"].Value.Trim();
                p.Background = m.Groups["bg"].Value.Trim();
            }
            m = Now.Match(s);
            if (m.Success)
            {
                p.TimeOfDay = m.Groups["time"].Value.Trim();
                p.Place = m.Groups["place"].Value.Trim();
            }
            m = Looks.Match(s);
            if (m.Success) p.PlayerLooks = m.Groups["looks"].Value.Trim();

            m = Attitude.Match(s);
            var n = AffinityNumber.Match(s);
            if (m.Success) p.Warmth = FromWords(m.Groups["att"].Value);
            else if (n.Success && double.TryParse(n.Groups["n"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double aff))
                p.Warmth = FromAffinity(aff);

            p.Afraid = s.Contains("you are afraid of them", StringComparison.Ordinal);
            p.Monk = s.Contains("You are a Buddhist monk", StringComparison.Ordinal);
            p.PlayerOfficial = s.Contains("an official: you must show respect", StringComparison.Ordinal);
            p.PlayerEmploys = s.Contains("They are your employer", StringComparison.Ordinal);
            p.AlreadyVouched = s.Contains("You have vouched for them", StringComparison.Ordinal);
            p.NeverMet = s.Contains("You have never met them before", StringComparison.Ordinal);

            // The bulleted sections: a header line, then "- " lines until the next header.
            List<string> into = null;
            bool actions = false;
            foreach (string raw in s.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.StartsWith("What you remember about them", StringComparison.Ordinal)) { into = p.Memories; actions = false; continue; }
                if (line.StartsWith("Things you know", StringComparison.Ordinal)) { into = p.Facts; actions = false; continue; }
                if (line.StartsWith("Actions you can take", StringComparison.Ordinal)) { into = null; actions = true; continue; }
                if (!line.StartsWith("- ", StringComparison.Ordinal)) { into = null; actions = false; continue; }
                string item = line.Substring(2).Trim();
                if (actions)
                {
                    int colon = item.IndexOf(':');
                    if (colon > 0) p.ActionNotes[item.Substring(0, colon).Trim()] = item.Substring(colon + 1).Trim();
                }
                else into?.Add(item);
            }

            foreach (string f in p.Facts)
            {
                if (Regex.IsMatch(f, @"You (hate|saw) the person in front of you|scheming against them|paid to hurt|description fits the person"))
                    p.Wary = true;
            }
            if (p.Wary && p.Warmth > Warmth.Neutral) p.Warmth = Warmth.Neutral;
            // A prompt without a schema enum still names its actions in the system text.
            if (p.ActionEnum.Count == 0) p.ActionEnum.AddRange(p.ActionNotes.Keys);
        }

        /// <summary>The attitude words the game uses (SocialWeb.Attitude), loosely matched.</summary>
        public static Warmth FromWords(string w)
        {
            w = (w ?? "").ToLowerInvariant();
            if (w.Contains("hate")) return Warmth.Hates;
            if (w.Contains("dislike") || w.Contains("hostile") || w.Contains("enemy")) return Warmth.Dislikes;
            if (w.Contains("close") || w.Contains("friend")) return Warmth.Friend;
            if (w.Contains("like") || w.Contains("fond") || w.Contains("warm")) return Warmth.Likes;
            return Warmth.Neutral;
        }

        /// <summary>The same thresholds the game puts on affinity when it words the attitude.</summary>
        public static Warmth FromAffinity(double a) =>
            a <= -50 ? Warmth.Hates : a <= -15 ? Warmth.Dislikes : a < 15 ? Warmth.Neutral : a < 45 ? Warmth.Likes : Warmth.Friend;

        private static string Str(JsonElement o, string name) =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // Earlier assistant turns come back as the raw JSON the model gave; the line itself is "say".
        private static string SayOf(string content)
        {
            try
            {
                using var d = JsonDocument.Parse(content);
                string say = Str(d.RootElement, "say");
                if (say != null) return say;
            }
            catch (JsonException) { }
            return content;
        }
    }
}
