using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Ancient.NPC;
using Ancient.Player;
using Ancient.Society;
using Ancient.World;

namespace Ancient.Dialogue
{
    /// <summary>
    /// The actions and feelings an NPC reply may carry.
    /// </summary>
    public static class Acts
    {
        public const string None = "none";
        public const string End = "end_conversation";
        public const string SendAway = "send_away";
        public const string AcceptJob = "accept_job";
        public const string RefuseJob = "refuse_job";
        public const string Vouch = "vouch_for_exam";
        public const string RefuseVouch = "refuse_to_vouch";

        public static readonly string[] Feelings =
            { "pleased", "neutral", "annoyed", "offended" };

        /// <summary>How a spoken feeling moves the fondness: the word is
        /// what they went away with, which is not the same thing as how
        /// their day is going.</summary>
        public static float FeelingDelta(string f)
        {
            switch (f)
            {
                case "pleased": return 2f;
                case "annoyed": return -2f;
                case "offended": return -6f;
                default: return 0f;
            }
        }

        // What it takes for a line to count as opening a subject, per act.
        static readonly System.Text.RegularExpressions.Regex JobWords =
            new System.Text.RegularExpressions.Regex(
                @"\b(work|job|hire|hiring|employ|labou?r|hands?|wage|pay you|farmhand|clerk|build|serve)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        static readonly System.Text.RegularExpressions.Regex VouchWords =
            new System.Text.RegularExpressions.Regex(
                @"\b(vouch|guarant\w*|exams?|examination|sponsor|surety|recommend|stand for me)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// A null line opens no subject instead of throwing inside the regex.
        /// </summary>
        public static bool MentionsJob(string s) => s == null ? false : JobWords.IsMatch(s);
        public static bool MentionsVouch(string s) => s == null ? false : VouchWords.IsMatch(s);

    }

    /// <summary>
    /// One action an NPC may take this turn, with the words the model sees.
    /// </summary>
    public class ActionOption
    {
        public string Id;
        public string Description;

        public ActionOption(string id, string desc)
        {
            Id = id;
            Description = desc;
        }
    }

    /// <summary>
    /// Everything the speaker knows at this moment.
    /// </summary>
    public class DialogueContext
    {
        /// <summary>True if the action was offered this turn.</summary>
        public bool Allows(string id) =>
            Actions.Exists(a => a.Id == id);

        public NPCRecord Npc;
        public Persona Persona;
        public Mind Mind;
        public List<string> Memories = new List<string>();
        public List<string> Facts = new List<string>();
        public List<ActionOption> Actions = new List<ActionOption>();
        public string Place;
        public string TimeOfDay;
        public string PlayerLooks;
        public string PlayerStanding;

        public int OfferedWage;
        public bool WillWork;
        public bool WillVouch;
    }

    public class Turn
    {
        public bool FromPlayer;
        public string Text;
        public string RawJson;   // full model reply, so history keeps its feeling
        public bool Hidden;
        public bool FromModel;
        public string Note;   // a narrated note, never quoted back to the model
    }

    /// <summary>
    /// The line an NPC speaks and what they do about it.
    /// </summary>
    public class NpcReply
    {
        public string Say;
        public string Action = Acts.None;
        public string Feeling = "neutral";
        public bool FromModel;
    }

    /// <summary>
    /// Builds the request sent to Ollama.
    /// </summary>
    public static class PromptBuilder
    {
        public static string System(DialogueContext c)
        {
            NPCRecord n = c.Npc;
            var sb = new StringBuilder();

            sb.Append($"You are {n.Name}, a {n.Age}-year-old {(n.Male ? "man" : "woman")}, a {n.Title} in Qinghe, a county town in Northern Song China (1078 AD). ");
            sb.Append("Personality: " + c.Persona.Traits + ". " + c.Persona.Background + "\n");
            if (n.Role == NpcRole.Monk)
                sb.Append("You are a Buddhist monk: you speak of karma, suffering and compassion.\n");

            sb.Append($"Now: {c.TimeOfDay}. You are {c.Place}.\n");
            sb.Append($"You are talking to the player: {c.PlayerLooks}. ");
            // Fear above 40 adds to the spoken attitude. The attitude itself comes from affinity
            // alone.
            sb.Append("Your feeling toward them: " + SocialWeb.Attitude(c.Mind.Affinity));
            if (c.Mind.Fear > 40f) sb.Append(", and you are afraid of them");
            sb.Append(".\n");
            if (!string.IsNullOrEmpty(c.PlayerStanding)) sb.Append(c.PlayerStanding).Append('\n');

            if (c.Memories.Count > 0)
            {
                sb.Append("What you remember about them:\n");
                foreach (string m in c.Memories) sb.Append("- ").Append(m).Append('\n');
            }
            else sb.Append("You have never met them before.\n");

            if (c.Facts.Count > 0)
            {
                sb.Append("Things you know:\n");
                foreach (string f in c.Facts) sb.Append("- ").Append(f).Append('\n');
            }

            sb.Append("Actions you can take:\n");
            foreach (var a in c.Actions) sb.Append("- ").Append(a.Id).Append(": ").Append(a.Description).Append('\n');

            sb.Append("Rules: Stay in character. Speak plain English suited to the 11th century, 1 to 3 short sentences. ");
            sb.Append("Only use the facts above; if asked about anything else, say you don't know. Never invent prices, names or events. ");
            sb.Append("Never say you are an AI. Let your feelings toward them show: be warm to friends, cool to strangers, and sharp with anyone rude to you.\n");
            sb.Append("Reply as JSON: {\"say\": what you say, \"action\": one action id, \"feeling\": how their last words made you feel}.");
            return sb.ToString();
        }

        /// <summary>
        /// Body for POST /api/chat. Temperature is 0.6: NPCs must stay in
        /// character and must not soften arithmetic or invent barter.
        /// History is capped at ten lines; streaming is false.
        /// </summary>
        public static string RequestBody(string model, DialogueContext c, IList<Turn> history, int maxHistory = 10)
        {
            // num_ctx must match Ollama's configured num_ctx (4096).
            // A differing per-request num_ctx forces the runner to unload and
            // reload the whole model.
            var sb = new StringBuilder(4096);
            sb.Append("{\"model\":").Append(Json.Str(model));
            sb.Append(",\"stream\":false,\"keep_alive\":\"30m\"");
            sb.Append(",\"options\":{\"temperature\":0.6,\"top_p\":0.9,\"num_predict\":160,\"num_ctx\":4096}");

            sb.Append(",\"format\":{\"type\":\"object\",\"properties\":{");
            sb.Append("\"say\":{\"type\":\"string\"},");
            sb.Append("\"action\":{\"type\":\"string\",\"enum\":[");
            // The action enum lists only this turn's ids, so the model's output is held to them.
            // With no actions the enum is empty.
            for (int i = 0; i < c.Actions.Count; i++) sb.Append(i > 0 ? "," : "").Append(Json.Str(c.Actions[i].Id));
            sb.Append("]},");
            sb.Append("\"feeling\":{\"type\":\"string\",\"enum\":[");
            for (int i = 0; i < Acts.Feelings.Length; i++) sb.Append(i > 0 ? "," : "").Append(Json.Str(Acts.Feelings[i]));
            sb.Append("]}},\"required\":[\"say\",\"action\",\"feeling\"]}");

            sb.Append(",\"messages\":[{\"role\":\"system\",\"content\":").Append(Json.Str(System(c))).Append('}');
            // Only the last maxHistory turns are sent. With 14 turns and the default 10, turns 4
            // to 13 are sent.
            for (int i = Math.Max(0, history.Count - maxHistory); i < history.Count; i++)
            {
                Turn t = history[i];
                // The model's own words must carry their feeling: fed
                // back as bare say text the NPC kept repeating a line
                // she had already spoken, having lost the way she said it.
                string replay = t.FromPlayer
                    ? t.Text
                    : t.RawJson ?? ("{\"say\":" + Json.Str(t.Text) +
                      ",\"action\":\"none\",\"feeling\":\"neutral\"}");
                sb.Append(",{\"role\":\"").Append(t.FromPlayer ? "user" : "assistant")
                  .Append("\",\"content\":").Append(Json.Str(replay)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Turns Ollama's reply into an NpcReply. Nothing inside is trusted:
    /// actions are checked against the ones offered this turn, and anything
    /// that looks like a machine's voice is thrown away so the caller falls
    /// back to the authored line.
    /// </summary>
    public static class ReplyParser
    {
        [Serializable] class Envelope { public Msg message; public string error; }
        [Serializable] class Msg { public string content; }
        [Serializable] class Body { public string say; public string action; public string feeling; }

        /// <summary><c>POST /api/chat</c> wraps the reply in a <c>message</c>
        /// object; the old <c>/api/generate</c> shape put it in <c>response</c>.
        /// Reading the wrong one loses every valid line while the server is
        /// doing exactly what it was asked.</summary>
        public static string ContentOf(string responseJson)
        {
            if (string.IsNullOrEmpty(responseJson)) return null;
            try
            {
                return JsonUtility.FromJson<Envelope>(responseJson)?.message?.content;
            }
            catch { return null; }
        }

        public static NpcReply Parse(string content, DialogueContext c)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;

            Body body = null;
            try { body = JsonUtility.FromJson<Body>(content); } catch { }
            if (body == null || string.IsNullOrWhiteSpace(body.say))
            {
                // The model sometimes wraps its JSON in a sentence of its own.
                var m = System.Text.RegularExpressions.Regex.Match(content, @"\{[\s\S]*\}");
                // The greedy match spans from the first brace to the last. If that still fails to
                // parse, body stays null and the line is dropped.
                if (m.Success) try { body = JsonUtility.FromJson<Body>(m.Value); } catch { body = null; }
            }
            if (body == null) return null;

            string say = Clean(body.say);
            if (say == null) return null;

            return new NpcReply
            {
                Say = say,
                Action = c != null && c.Allows(body.action ?? "") ? body.action : Acts.None,
                Feeling = Array.IndexOf(Acts.Feelings, body.feeling) >= 0 ? body.feeling : "neutral",
                FromModel = true,
            };
        }

        // One pinyin syllable per word; a line made only of them reads
        // as romanized Mandarin.
        static readonly Regex Pinyin = new Regex(
            @"^(zh|ch|sh|[bpmfdtnlgkhjqxrzcsyw])?(iang|iong|uang|ang|eng|ing|ong|uai|ian|iao|uan|ai|ei|ao|ou|an|en|in|un|ia|ie|iu|ua|uo|ui|ue|er|a|o|e|i|u|v)$",
            RegexOptions.IgnoreCase);

        static bool LooksLikePinyin(string say)
        {
            // The split is on spaces and punctuation, so "ni hao, xiansheng" gives three words.
            // Empty pieces from leading marks are skipped.
            string[] words = Regex.Split(say.Trim(), @"[\s,.!?;:'""-]+");
            int n = 0;
            foreach (var w in words)
            {
                if (w.Length == 0) continue;
                if (!Pinyin.IsMatch(w)) return false;
                n++;
            }
            // The line must have at least four words, all pinyin syllables. A single English word
            // in it keeps the line.
            return n >= 4; // a short greeting may pass
        }

        public static string Clean(string say)
        {
            if (say == null) return null;
            // Whitespace is collapsed first, so the quote trimming and the length checks work on
            // the final text.
            say = Regex.Replace(say, @"\s+", " ").Trim().Trim('"', '\'', ' ');
            if (say.Length == 0) return null;

            // Machine voice: never show the player that a mask is slipping.
            if (Regex.IsMatch(say, @"\b(as an ai|language model|i am an ai|chatbot)\b", RegexOptions.IgnoreCase))
                return null;
            // Romanized Mandarin in place of English speech: a line
            // of bare syllables reads as a glitch, not atmosphere.
            if (LooksLikePinyin(say)) return null;

            // A long line is cut at the last sentence end at or before 420 characters. If that
            // mark falls at position 60 or earlier, the text is cut hard at 420 and "..." is
            // added.
            if (say.Length > 420)
            {
                int cut = say.LastIndexOfAny(new[] { '.', '!', '?' }, 420);
                say = cut > 60 ? say.Substring(0, cut + 1) : say.Substring(0, 420) + "...";
            }
            return say;
        }
    }
}
