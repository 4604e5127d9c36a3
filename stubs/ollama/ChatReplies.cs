// A stand-in for the Ollama server, not a language model: the NPC's line, action and feeling are
// put together by plain rules from what the chat request itself carries (persona, attitude,
// facts, offered actions, the player's words), then written in the request's format schema.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ollama.StandIn
{
    /// <summary>What the NPC says and does in answer to one chat request.</summary>
    public sealed class Reply
    {
        /// <summary>The spoken line, one to three short sentences.</summary>
        public string Say;
        /// <summary>An action id from the schema's enum.</summary>
        public string Action = "none";
        /// <summary>A feeling from the schema's enum.</summary>
        public string Feeling = "neutral";
        /// <summary>What the player's words were taken as (greeting, job offer, ...), for logs and tests.</summary>
        public string Intent = "talk";
    }

    /// <summary>
    /// Builds the assistant content for POST /api/chat. Deterministic: the same request gives the
    /// same answer, and a different line from the player gives a different one.
    /// </summary>
    public static class ChatReplies
    {
        /// <summary>
        /// The message content for a chat request: a JSON object in the request's <c>format</c>
        /// schema (or with say/action/feeling for <c>"format":"json"</c>), or the bare line when
        /// no format was asked for.
        /// </summary>
        public static string Content(JsonElement request)
        {
            var prompt = NpcPrompt.Read(request);
            var reply = Compose(prompt);
            if (!request.TryGetProperty("format", out var format) || format.ValueKind == JsonValueKind.Null)
                return reply.Say;

            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
            {
                if (format.ValueKind == JsonValueKind.Object) WriteObject(w, format, reply);
                else
                {
                    w.WriteStartObject();
                    w.WriteString("say", reply.Say);
                    w.WriteString("action", reply.Action);
                    w.WriteString("feeling", reply.Feeling);
                    w.WriteEndObject();
                }
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>The reply to a parsed request, before it is put in the schema.</summary>
        public static Reply Compose(NpcPrompt p)
        {
            // The seed comes from the request, so the wording varies with what was said and how
            // far the talk has gone, yet the same request always gets the same answer.
            uint seed = Hash((p.Name ?? "") + "|" + p.LastUser + "|" + p.MessageCount);
            Reply r = null;
            for (int i = 0; i < 6; i++)
            {
                r = new Composer(p, seed + (uint)i * 7919u).Run();
                // A line the NPC already said in this talk is said differently.
                if (!p.EarlierSays.Contains(r.Say)) break;
            }
            r.Action = Fit(r.Action, p.ActionEnum, "none");
            r.Feeling = Fit(r.Feeling, p.FeelingEnum, "neutral");
            return r;
        }

        private static string Fit(string chosen, List<string> allowed, string fallback)
        {
            if (allowed.Count == 0 || allowed.Contains(chosen)) return chosen;
            return allowed.Contains(fallback) ? fallback : allowed[0];
        }

        // ---------------- schema ----------------

        private static void WriteObject(Utf8JsonWriter w, JsonElement schema, Reply reply)
        {
            w.WriteStartObject();
            var written = new HashSet<string>();
            if (schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in props.EnumerateObject())
                {
                    w.WritePropertyName(prop.Name);
                    WriteValue(w, prop.Name, prop.Value, reply);
                    written.Add(prop.Name);
                }
            }
            if (schema.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.Array)
            {
                foreach (var name in req.EnumerateArray())
                {
                    if (name.ValueKind != JsonValueKind.String || !written.Add(name.GetString())) continue;
                    w.WritePropertyName(name.GetString());
                    WriteValue(w, name.GetString(), default, reply);
                }
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, string name, JsonElement schema, Reply reply)
        {
            bool hasSchema = schema.ValueKind == JsonValueKind.Object;
            string type = hasSchema && schema.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "string";

            if (type == "string")
            {
                string known = name == "say" ? reply.Say : name == "action" ? reply.Action : name == "feeling" ? reply.Feeling : null;
                if (hasSchema && schema.TryGetProperty("enum", out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() > 0)
                {
                    // The reply's own choice when the enum holds it, else the enum's first value.
                    foreach (var v in e.EnumerateArray())
                        if (v.ValueKind == JsonValueKind.String && v.GetString() == known) { w.WriteStringValue(known); return; }
                    e[0].WriteTo(w);
                    return;
                }
                w.WriteStringValue(known ?? reply.Intent);
                return;
            }
            if (hasSchema && schema.TryGetProperty("enum", out var en) && en.ValueKind == JsonValueKind.Array && en.GetArrayLength() > 0)
            {
                en[0].WriteTo(w);
                return;
            }
            switch (type)
            {
                case "integer":
                case "number": w.WriteNumberValue(0); break;
                case "boolean": w.WriteBooleanValue(false); break;
                case "array": w.WriteStartArray(); w.WriteEndArray(); break;
                case "object": WriteObject(w, schema, reply); break;
                default: w.WriteNullValue(); break;
            }
        }

        private static uint Hash(string s)
        {
            // FNV-1a: string.GetHashCode differs per process, and answers should not.
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return h;
        }

        // ---------------- the rules ----------------

        private sealed class Composer
        {
            private readonly NpcPrompt _p;
            private uint _seed;
            private readonly string _text;   // the player's last line, trimmed
            private readonly string _low;    // the same in lower case

            public Composer(NpcPrompt p, uint seed)
            {
                _p = p;
                _seed = seed;
                _text = (p.LastUser ?? "").Trim();
                _low = _text.ToLowerInvariant();
            }

            private static readonly Regex Opener = new Regex(@"^\(.*walks up to you", RegexOptions.IgnoreCase);
            private static readonly Regex Gift = new Regex(@"^\(.*gives you (?<what>.+?) as a gift", RegexOptions.IgnoreCase);
            private static readonly Regex Insult = new Regex(
                @"\b(fool|idiot|dog|stupid|bastard|shut up|ugly|cheat|liar|turtle egg|scum|wretch|pig|worthless)\b", RegexOptions.IgnoreCase);
            private static readonly Regex Threat = new Regex(
                @"\b(kill|beat you|hurt you|break your|burn your|cut you|you'll regret|or else)\b", RegexOptions.IgnoreCase);
            private static readonly Regex JobWords = new Regex(
                @"\b(work|job|hire|hiring|employ|labou?r|hands?|wage|pay you|farmhand|clerk|build|serve)\b", RegexOptions.IgnoreCase);
            private static readonly Regex OfferCue = new Regex(
                @"\b(for me|my|hire|employ|will you|would you|could you|can you|need|wages?|pay|be my|come and)\b", RegexOptions.IgnoreCase);
            private static readonly Regex AsksForWork = new Regex(
                @"\b(hire me|give me (some )?(work|a job)|any work for me|work for you|job for me|take me on)\b", RegexOptions.IgnoreCase);
            private static readonly Regex VouchWords = new Regex(
                @"\b(vouch|guarant\w*|sponsor|surety|recommend|stand for me|put your name)\b", RegexOptions.IgnoreCase);
            private static readonly Regex ExamAsk = new Regex(
                @"\bexam(s|ination)?\b.*\b(will|would|could|can) you\b|\b(will|would|could|can) you\b.*\bexam(s|ination)?\b", RegexOptions.IgnoreCase);
            private static readonly Regex Farewell = new Regex(
                @"\b(goodbye|good-bye|farewell|bye|see you|i must go|i'll be going|i should go|i'll be off|take care|until next time)\b", RegexOptions.IgnoreCase);
            private static readonly Regex Thanks = new Regex(@"\b(thank|thanks|much obliged)\b", RegexOptions.IgnoreCase);
            private static readonly Regex News = new Regex(
                @"\b(news|rumou?rs?|heard|gossip|happening|going on|what's new)\b", RegexOptions.IgnoreCase);
            private static readonly Regex Greeting = new Regex(
                @"\b(hello|hi|hey|greetings|good (morning|day|afternoon|evening)|ni hao|well met)\b", RegexOptions.IgnoreCase);
            private static readonly Regex Polite = new Regex(
                @"\b(please|kind|honou?r|respect|grateful|venerable|good (morning|day|evening))\b", RegexOptions.IgnoreCase);
            private static readonly Regex Praise = new Regex(
                @"\b(delicious|wonderful|wise|beautiful|well done|finest|best in town|so kind|admire)\b", RegexOptions.IgnoreCase);
            private static readonly Regex HowAreYou = new Regex(
                @"\b(how are you|how('s| is) (business|trade|life|things|your day|work)|how do you do|are you well)\b", RegexOptions.IgnoreCase);
            private static readonly Regex WhoAreYou = new Regex(
                @"\b(who are you|your name|what do you do|what is your trade|what's your trade)\b", RegexOptions.IgnoreCase);
            private static readonly Regex Price = new Regex(
                @"\b(price|prices|cost|costs|how much|dear|cheap|sell|sells|pay)\b", RegexOptions.IgnoreCase);
            private static readonly Regex Question = new Regex(
                @"\?|^(who|what|where|when|why|how|which|is|are|do|does|did|can|could|will|would|should)\b|\b(tell me|explain|do you know)\b", RegexOptions.IgnoreCase);

            public Reply Run()
            {
                var r = new Reply();
                bool narration = _text.StartsWith("(", StringComparison.Ordinal);

                if (_text.Length == 0 || Opener.IsMatch(_text)) return Open(r);
                var gift = Gift.Match(_text);
                if (gift.Success) return GiftReply(r, gift.Groups["what"].Value);
                if (narration) return Statement(r);

                bool threat = Threat.IsMatch(_text);
                if (threat || Insult.IsMatch(_text)) return Rude(r, threat);

                // Polite words please anybody who does not already dislike the player; the
                // branches below may set a stronger feeling.
                if (Polite.IsMatch(_text) && _p.Warmth >= Warmth.Neutral) r.Feeling = "pleased";

                if (JobWords.IsMatch(_text) && AsksForWork.IsMatch(_text)) return NoWorkToGive(r);
                if (JobWords.IsMatch(_text) && OfferCue.IsMatch(_text)) return Job(r);
                if (VouchWords.IsMatch(_text) || ExamAsk.IsMatch(_text)) return Vouch(r);

                if (_p.Warmth == Warmth.Hates)
                {
                    r.Intent = "cold shoulder";
                    r.Say = Pick("I've nothing to say to you.", "Leave me be. We have nothing to talk about.", "Go away.");
                    r.Action = "end_conversation";
                    r.Feeling = "annoyed";
                    return r;
                }

                if (Farewell.IsMatch(_text)) return Goodbye(r);
                if (Thanks.IsMatch(_text)) return Welcome(r);
                if (News.IsMatch(_text)) return Gossip(r);
                if (WhoAreYou.IsMatch(_text)) return Introduce(r);
                if (HowAreYou.IsMatch(_text)) return HowIAm(r);
                if (Question.IsMatch(_text)) return Answer(r);
                if (Praise.IsMatch(_text))
                {
                    r.Intent = "praise";
                    r.Feeling = "pleased";
                    r.Say = _p.Warmth <= Warmth.Dislikes
                        ? Pick("Flattery won't get you far with me.", "Sweet words cost nothing.")
                        : Pick("You're too kind.", "Kind words; thank you.", "You flatter me, but I'll take it.");
                    return r;
                }
                if (Greeting.IsMatch(_text)) return GreetBack(r);
                return Statement(r);
            }

            // ---- openers and greetings ----

            private Reply Open(Reply r)
            {
                r.Intent = "opener";
                bool again = _low.Contains("again");
                string greet = TimeGreeting();
                string name = _p.Name != null ? "I'm " + _p.Name + (_p.Title != null ? ", the " + _p.Title + " here" : "") + "." : null;
                r.Feeling = _p.Warmth >= Warmth.Likes ? "pleased" : _p.Warmth <= Warmth.Dislikes ? "annoyed" : "neutral";

                if (_p.Afraid)
                    r.Say = Pick("W-what do you want? I've done nothing to you.", "Please, I want no trouble. What is it?");
                else if (_p.Warmth == Warmth.Hates)
                    r.Say = again ? Pick("You again. What now?", "You. I've nothing to say to you.") : Pick("What do you want?", "Keep walking.");
                else if (_p.PlayerOfficial)
                    r.Say = greet + ", Your Honour. How may this humble " + (_p.Title ?? "subject") + " serve you?";
                else if (_p.PlayerEmploys)
                    r.Say = greet + ", master. " + Pick("Is there work for me?", "What do you need of me?");
                else if (_p.Warmth == Warmth.Dislikes || _p.Wary)
                    r.Say = again ? Pick("Oh. It's you.", "You again. Be quick about it.") : Pick("Hm. What is it?", "What do you want? Be quick.");
                else if (_p.Monk)
                    r.Say = "Amituofo. " + Pick(greet + ", friend; may the Buddha keep you.", "Be welcome here. What troubles you?");
                else if (again && _p.Warmth >= Warmth.Likes)
                    r.Say = Pick("Ah, it's you! ", "There you are! ") + greet + (_p.Warmth == Warmth.Friend ? ", my friend." : ".")
                          + Remembered();
                else if (again)
                    r.Say = greet + " again. " + Pick("What can I do for you?", "Back so soon?");
                else if (_p.Has("cold and guarded"))
                    r.Say = greet + ". " + Pick("What do you want?", "Yes?");
                else
                    r.Say = greet + ". " + (name ?? "") + " " + (Wares() ?? Pick("What can I do for you?", "Looking for something?"));
                r.Say = Tidy(r.Say + LateRemark());
                return r;
            }

            private Reply GreetBack(Reply r)
            {
                r.Intent = "greeting";
                string echo = EchoGreeting() ?? TimeGreeting();
                if (_p.Warmth >= Warmth.Likes) r.Feeling = "pleased";
                if (_p.Warmth == Warmth.Dislikes)
                {
                    r.Feeling = "neutral";
                    r.Say = echo + ". " + Pick("What is it?", "Say what you came to say.");
                }
                else if (_p.Monk)
                    r.Say = "Amituofo. " + echo + " to you, friend. " + Pick("Peace be with you.", "May your day be free of suffering.");
                else if (_p.Warmth == Warmth.Friend)
                    r.Say = echo + ", my friend! " + Pick("Good to see you.", "It's always good to see you.");
                else
                    r.Say = echo + " to you. " + (Wares() ?? Pick("What can I do for you?", "Fine weather for it."));
                r.Say = Tidy(r.Say);
                return r;
            }

            private string EchoGreeting()
            {
                var m = Greeting.Match(_text);
                if (!m.Success) return null;
                string g = m.Value.ToLowerInvariant();
                if (g.StartsWith("good ", StringComparison.Ordinal)) return Cap(g);
                if (g == "ni hao") return "Ni hao";
                return _p.Warmth >= Warmth.Likes ? "Hello" : "Greetings";
            }

            private string TimeGreeting()
            {
                string t = _p.TimeOfDay.ToLowerInvariant();
                if (t.Contains("morning")) return "Good morning";
                if (t.Contains("evening")) return "Good evening";
                if (t.Contains("night")) return "Good evening";
                return "Good day";
            }

            private string LateRemark()
            {
                string t = _p.TimeOfDay.ToLowerInvariant();
                if (t.Contains("dead of night")) return " It's the dead of night; what are you doing about?";
                if (t.EndsWith("night", StringComparison.Ordinal) && !t.Contains("dead")) return Pick("", " It's late to be wandering about.");
                return "";
            }

            // What the NPC sells, from their own priced facts, said in the first person.
            private string Wares()
            {
                if (!_p.Place.StartsWith("at work", StringComparison.Ordinal)) return null;
                foreach (string f in _p.Facts)
                {
                    if (Regex.IsMatch(f, @"^(Your|A [a-z ]+ (of|at) your) .* costs? \d+ wen"))
                        return FirstPerson(f);
                }
                return null;
            }

            private string Remembered()
            {
                foreach (string m in _p.Memories)
                {
                    string low = m.ToLowerInvariant();
                    if (low.Contains("gift")) return " Thank you again for your gift.";
                    if (low.Contains("lesson") || low.Contains("studied")) return " How are your studies coming along?";
                    if (low.Contains("vouch")) return " Are you ready for the exams?";
                    if (low.Contains("work") || low.Contains("hired")) return " How goes the work?";
                }
                return Pick(" What brings you by?", " What can I do for you today?");
            }

            // ---- rudeness ----

            private Reply Rude(Reply r, bool threat)
            {
                r.Intent = threat ? "threat" : "insult";
                int before = 0;
                for (int i = 0; i < _p.UserLines.Count - 1; i++)
                    if (Insult.IsMatch(_p.UserLines[i]) || Threat.IsMatch(_p.UserLines[i])) before++;

                bool mild = _p.Warmth == Warmth.Friend && !threat && before == 0;
                r.Feeling = mild || (_p.Monk && !threat) ? "annoyed" : "offended";
                bool sendAway = _p.Offers("send_away") && !mild &&
                                (threat || before > 0 || _p.Warmth <= Warmth.Dislikes || _p.Has("quick to anger"));
                if (sendAway)
                {
                    r.Action = "send_away";
                    r.Say = _p.Warmth == Warmth.Hates || threat
                        ? Pick("Get away from me before I call the constable!", "Threaten me, will you? Get out of my sight!")
                        : Pick("Enough! Get away from me, and don't come back today.", "I've heard enough of your mouth. Go, and don't come back today.");
                    if (_p.Monk) r.Say = "Amituofo. Your anger burns only you. Go now, and come back when it has cooled.";
                }
                else if (_p.Monk)
                    r.Say = "Amituofo. Harsh words wound the speaker more than the one who hears them.";
                else if (mild)
                    r.Say = Pick("Is that any way to talk to a friend? Mind your words.", "Hey now, I'll let that pass once, friend.");
                else
                    r.Say = Pick("Watch your tongue with me.", "Who do you think you're talking to? Mind your manners.", "Say that again and we're done talking.");
                return r;
            }

            // ---- work ----

            private Reply NoWorkToGive(Reply r)
            {
                r.Intent = "asks for work";
                string porters = _p.Facts.Find(f => f.StartsWith("Porters earn", StringComparison.Ordinal));
                r.Say = porters != null
                    ? "I can always use a strong back. " + porters
                    : Pick("I've no work to give you, I'm afraid.", "Work? I can barely keep myself busy. I've nothing for you.");
                return r;
            }

            private Reply Job(Reply r)
            {
                r.Intent = "job offer";
                if (_p.PlayerEmploys)
                {
                    r.Say = Pick("I already work for you, master.", "Master, I'm already yours to command.");
                    return r;
                }
                string wage = Wage();
                string what = Regex.Match(_low, @"\b(paddy|paddies|fields?|farm|shop|house|warehouse|boat|land|estate|kitchen|stall)\b").Value;
                bool accept = _p.Offers("accept_job") && _p.Warmth >= Warmth.Neutral && !_p.Wary && !_p.Afraid;
                if (accept)
                {
                    r.Action = "accept_job";
                    r.Feeling = "pleased";
                    string pay = wage != null ? wage + " wen a day" : "fair pay";
                    string job = what.Length > 0 ? "Work your " + what + " for " + pay + "?" : "Work for you at " + pay + "?";
                    r.Say = job + " " + (_p.Warmth == Warmth.Friend
                        ? Pick("For a friend, gladly. When do I start?", "Of course, my friend. I'll be there at first light.")
                        : Pick("I'll do it. When do I start?", "You have yourself a hand. I'll start at first light.", "That suits me. Tell me where to go."));
                    return r;
                }

                if (_p.Offers("refuse_job"))
                {
                    r.Action = "refuse_job";
                    string why = _p.ActionNotes.TryGetValue("refuse_job", out var d) ? d.ToLowerInvariant() : "";
                    r.Feeling = _p.Warmth <= Warmth.Dislikes ? "annoyed" : "neutral";
                    if (why.Contains("poor"))
                        r.Say = Pick("Work for you? Forgive me, but you don't look like you could pay my wages.",
                                     "You'd need coin for wages, and I don't see much on you. No.");
                    else if (_p.Warmth <= Warmth.Dislikes || why.Contains("trust") || _p.Wary)
                        r.Say = HeardBadThings()
                            ? Pick("I've heard how you treat the people who work for you. No.", "Work for you? Not after what I've heard.")
                            : Pick("Work for you? I don't trust you enough for that.", "No. I don't know you well enough to take your coin.");
                    else
                        r.Say = Pick("Thank you, but no. I have my own work to mind.", "Kind of you, but I'll stay where I am.");
                    return r;
                }

                r.Say = _p.Warmth <= Warmth.Dislikes
                    ? Pick("Work for you? I'd sooner starve.", "Not for any wage you could offer.")
                    : Pick("I have my own trade as " + AOrAn(_p.Title ?? "townsperson") + "; I'm not looking for a master.",
                           "Work for you? I'm settled where I am, thank you.");
                return r;
            }

            private string Wage()
            {
                if (_p.ActionNotes.TryGetValue("accept_job", out var d))
                {
                    var m = Regex.Match(d, @"(\d+) wen");
                    if (m.Success) return m.Groups[1].Value;
                }
                var t = Regex.Match(_text, @"(\d+) wen");
                return t.Success ? t.Groups[1].Value : null;
            }

            private bool HeardBadThings()
            {
                foreach (string m in _p.Memories)
                    if (Regex.IsMatch(m, @"\b(heard|dismissed|without pay|cheated|stole|insult|offended)\b", RegexOptions.IgnoreCase)) return true;
                return false;
            }

            // ---- vouching ----

            private Reply Vouch(Reply r)
            {
                r.Intent = "vouch request";
                if (_p.AlreadyVouched)
                {
                    r.Say = Pick("I've already put my name to your papers. Now study hard.", "My name is already on your papers; don't shame it.");
                    r.Feeling = "pleased";
                    return r;
                }
                bool agree = _p.Offers("vouch_for_exam") && _p.Warmth >= Warmth.Likes && !_p.NeverMet && !_p.Wary;
                if (agree)
                {
                    r.Action = "vouch_for_exam";
                    r.Feeling = "pleased";
                    string when = ExamDays();
                    r.Say = Pick("You've earned my trust. Yes, I'll stand guarantor for you.",
                                 "I know you to be honest, so yes, I'll put my name to your papers.",
                                 "Very well, I'll vouch for you; don't make me regret it.")
                          + (when != null ? " The exam is " + when + " off, so register at the yamen." : " Register at the yamen.");
                    return r;
                }

                if (_p.Offers("refuse_to_vouch"))
                {
                    r.Action = "refuse_to_vouch";
                    if (_p.NeverMet)
                        r.Say = Pick("Stand guarantor for someone I've never met? I can't do that.",
                                     "I don't even know your name. Find someone who knows you.");
                    else if (_p.Warmth <= Warmth.Dislikes || _p.Wary)
                    {
                        r.Feeling = "annoyed";
                        r.Say = Pick("Put my name to your papers? Never.", "Vouch for you? After what I know of you? No.");
                    }
                    else if (_p.Warmth >= Warmth.Likes)
                        r.Say = Pick("I like you well enough, but a guarantor's name is no small thing. Not yet.",
                                     "Give me more time to know you. A guarantor stakes his good name.");
                    else
                        r.Say = Pick("I don't know you well enough to put my name to your exam papers.",
                                     "A guarantor stakes his good name, and I barely know you. No.");
                    return r;
                }

                r.Say = "Me? I'm only " + AOrAn(_p.Title ?? "townsperson") + "; my word carries no weight at the yamen.";
                return r;
            }

            private string ExamDays()
            {
                foreach (string f in _p.Facts)
                {
                    var m = Regex.Match(f, @"\((\d+) days? from now\)");
                    if (m.Success) return m.Groups[1].Value == "1" ? "a day" : m.Groups[1].Value + " days";
                }
                return null;
            }

            // ---- gifts, thanks, goodbyes ----

            private Reply GiftReply(Reply r, string what)
            {
                r.Intent = "gift";
                string low = what.ToLowerInvariant();
                int earlier = 0;
                for (int i = 0; i < _p.UserLines.Count - 1; i++)
                    if (Gift.IsMatch(_p.UserLines[i])) earlier++;
                r.Feeling = _p.Warmth <= Warmth.Dislikes ? "neutral" : "pleased";

                if (_p.Warmth == Warmth.Hates)
                    r.Say = Pick("Keep your gifts. They won't buy my good opinion.", "Hmph. Do you think " + what + " makes us even?");
                else if (_p.Monk)
                    r.Say = "Amituofo. " + Cap(what) + " for the temple; your generosity will return to you as merit.";
                else if (earlier > 0)
                    r.Say = "Another gift? " + Pick("You spoil me.", "You'll leave yourself nothing at this rate.") + " Thank you.";
                else if (low.Contains("wen") && _p.Has("fond of money"))
                    r.Say = "Coin! Now you're speaking my language. My thanks.";
                else if (low.Contains("tea") && _p.Has("proud"))
                    r.Say = "Fine tea! You know what befits a person of standing. Thank you.";
                else if (low.Contains("cloth") && _p.Has("warm-hearted"))
                    r.Say = "A bolt of cloth! How thoughtful. It will make warm clothes for winter.";
                else if (_p.Warmth == Warmth.Dislikes)
                    r.Say = "Hm. " + Cap(what) + ". I suppose I'll take it.";
                else
                    r.Say = Cap(what) + "? " + Pick("That's kind of you. Thank you.", "You didn't have to. Thank you.", "How generous. I won't forget it.");
                return r;
            }

            private Reply Welcome(Reply r)
            {
                r.Intent = "thanks";
                r.Feeling = _p.Warmth <= Warmth.Dislikes ? "neutral" : "pleased";
                r.Say = _p.Warmth == Warmth.Friend ? Pick("Anything for a friend.", "Think nothing of it, my friend.")
                      : _p.Warmth <= Warmth.Dislikes ? Pick("Hm.", "Yes, yes.")
                      : _p.Monk ? "Amituofo. Thank the Buddha, not me."
                      : Pick("You're welcome.", "It was nothing.", "Glad to help.");
                return r;
            }

            private Reply Goodbye(Reply r)
            {
                r.Intent = "farewell";
                r.Action = "end_conversation";
                r.Feeling = _p.Warmth >= Warmth.Likes ? "pleased" : "neutral";
                r.Say = _p.Monk ? "Amituofo. Walk in peace."
                      : _p.Warmth == Warmth.Friend ? Pick("Go safely, my friend. Come by again soon.", "Take care of yourself, my friend.")
                      : _p.Warmth <= Warmth.Dislikes ? Pick("Good.", "Go, then.")
                      : Pick("Go well.", "Safe travels.", "Until next time.");
                return r;
            }

            // ---- talk ----

            private Reply Gossip(Reply r)
            {
                r.Intent = "news";
                // Prices, the NPC's own trade and what they know of the player are not news.
                var news = Speakable().FindAll(f => !f.Contains(" wen") && !Regex.IsMatch(f, "^(I|My|You) "));
                string prefix = EchoGreeting() != null ? EchoGreeting() + " to you. " : "";
                if (news.Count == 0)
                {
                    r.Say = prefix + "I've heard nothing worth repeating.";
                    return r;
                }
                // Something not already said in this talk, if there is one.
                var fresh = news.FindAll(n => !_p.EarlierSays.Exists(s => s.Contains(n)));
                string fact = Choose(fresh.Count > 0 ? fresh : news);
                if (_p.Has("loves gossip"))
                {
                    r.Feeling = "pleased";
                    r.Say = prefix + Pick("Oh, have you not heard? ", "News? Plenty! ") + fact;
                }
                else if (_p.Warmth <= Warmth.Dislikes)
                    r.Say = prefix + fact + " That's all I'll say.";
                else
                    r.Say = prefix + Pick(fact + " That's what's going around.", "Only what everyone knows: " + Lower(fact), "They say " + Lower(Unsay(fact)));
                r.Say = Tidy(r.Say);
                return r;
            }

            private Reply Introduce(Reply r)
            {
                r.Intent = "who are you";
                string me = _p.Name != null ? "I'm " + _p.Name + ", " + AOrAn(_p.Title ?? "townsperson") + "." : "I'm " + AOrAn(_p.Title ?? "townsperson") + ".";
                r.Say = _p.Warmth <= Warmth.Dislikes ? "Why do you want to know?" : Tidy(me + " " + (Background() ?? ""));
                return r;
            }

            private Reply HowIAm(Reply r)
            {
                r.Intent = "how are you";
                if (_p.Warmth >= Warmth.Likes) r.Feeling = "pleased";
                string bg = Background();
                r.Say = _p.Warmth <= Warmth.Dislikes ? "Well enough, no thanks to you."
                      : _p.Monk ? "Amituofo. The body tires, but the mind is at peace."
                      : Tidy(Pick("Well enough, thank you.", "Can't complain.", "Busy, as always.") + (bg != null ? " " + bg : ""));
                return r;
            }

            private Reply Answer(Reply r)
            {
                r.Intent = "question";
                string fact = BestFact();
                string prefix = EchoGreeting() != null ? EchoGreeting() + ". " : "";
                if (fact != null)
                {
                    r.Say = prefix + (_p.Warmth <= Warmth.Dislikes
                        ? fact + " Now, is that all?"
                        : Pick(fact, "Let me see. " + fact, fact + " Anything else?"));
                    r.Say = Tidy(r.Say);
                    return r;
                }

                if (_p.Monk) { r.Say = Tidy(prefix + Teaching()); return r; }

                string topic = Topic();
                string t = topic != null ? Cap(topic) + "? " : "";
                r.Say = prefix + (_p.Warmth <= Warmth.Dislikes ? t + "How should I know?"
                    : _p.Title == "county magistrate" ? t + "I do not concern myself with idle tales."
                    : Pick(t + "I couldn't tell you.", t + "I don't know anything about that.",
                           t + "That's beyond a humble " + (_p.Title ?? "townsperson") + " like me."));
                r.Say = Tidy(r.Say);
                return r;
            }

            private string Teaching()
            {
                if (Regex.IsMatch(_low, @"\b(poor|poverty|rich|wealth|money|born)\b"))
                    return "Amituofo. Wealth and poverty ripen from deeds in past lives, and both pass like clouds. What you do in this one is what matters.";
                if (Regex.IsMatch(_low, @"\b(suffer\w*|pain|sorrow|sad)\b"))
                    return "Amituofo. Suffering grows from craving; loosen your grip on what you want, and it loosens its grip on you.";
                if (Regex.IsMatch(_low, @"\b(death|die|dying|dead)\b"))
                    return "Amituofo. Death comes to everyone; only the karma we make goes on with us.";
                if (Regex.IsMatch(_low, @"\b(karma|fate|destiny|luck)\b"))
                    return "Amituofo. Fate is only karma ripening. Sow kindness now and you will reap it later.";
                return "Amituofo. All things arise from causes. Look to your own deeds, and be compassionate.";
            }

            private Reply Statement(Reply r)
            {
                r.Intent = "remark";
                string bg = Background();
                if (_p.Warmth <= Warmth.Dislikes) r.Say = Pick("If you say so.", "Is that so.", "Hm. And?");
                else if (_p.Monk) r.Say = "Amituofo. " + Pick("Everything passes, friend.", "Be mindful, and be kind.");
                else if (_p.Has("cold and guarded")) r.Say = Pick("I see.", "Hm. Is that so?");
                else if (_p.Warmth == Warmth.Friend) r.Say = Pick("You don't say!", "Ha! Is that so, my friend?") + (bg != null ? " " + bg : "");
                else r.Say = Pick("Is that so?", "I see.", "Hm, you don't say.") + (bg != null ? " As for me, " + Lower(bg) : "");
                r.Say = Tidy(r.Say);
                return r;
            }

            // ---- facts ----

            private static readonly Regex Directive = new Regex(
                @"Never admit|Do not mention|Be cold|Act casual|secretly|person in front of you|you may hint", RegexOptions.IgnoreCase);

            // The "Things you know" lines an NPC may say aloud, turned to the first person.
            private List<string> Speakable()
            {
                var list = new List<string>();
                foreach (string f in _p.Facts)
                    if (!Directive.IsMatch(f)) list.Add(FirstPerson(f));
                return list;
            }

            private static readonly HashSet<string> Stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "the","and","what","whats","what's","does","here","there","these","those","this","that","with","have","has","about",
                "tell","you","your","know","who","where","when","why","how","much","many","any","some","town","from","for","are",
                "was","were","will","would","could","can","should","is","it","its","of","to","in","on","at","a","an","do","did",
                "me","my","i","days","day","today","now","please","auntie","uncle","master","sir","madam","venerable","one","good",
                "morning","evening","people","say","said","they","them","their","there's","ever","just","like",
            };

            private static string Stem(string w)
            {
                w = w.ToLowerInvariant();
                if (w.Length > 4 && w.EndsWith("es", StringComparison.Ordinal) && !w.EndsWith("ses", StringComparison.Ordinal)) return w.Substring(0, w.Length - 1).TrimEnd('e');
                if (w.Length > 3 && w.EndsWith("s", StringComparison.Ordinal) && !w.EndsWith("ss", StringComparison.Ordinal)) return w.Substring(0, w.Length - 1);
                return w;
            }

            private static HashSet<string> Words(string s)
            {
                var set = new HashSet<string>();
                foreach (Match m in Regex.Matches(s, @"[A-Za-z']+"))
                    if (m.Value.Length >= 3 && !Stop.Contains(m.Value)) set.Add(Stem(m.Value.Trim('\'')));
                return set;
            }

            // The known fact that shares most words with the question; null when none does.
            private string BestFact()
            {
                var q = Words(_text);
                bool price = Price.IsMatch(_text);
                string best = null;
                int bestScore = 0;
                foreach (string f in Speakable())
                {
                    int score = 0;
                    foreach (string w in Words(f)) if (q.Contains(w)) score += 2;
                    if (score > 0 && price && f.Contains(" wen")) score++;
                    if (score > bestScore) { bestScore = score; best = f; }
                }
                return best;
            }

            // What the question is about, turned to the NPC's side ("my" becomes "your").
            private string Topic()
            {
                string q = _text;
                int qm = q.LastIndexOf('?');
                if (qm >= 0)
                {
                    int start = Math.Max(q.LastIndexOfAny(new[] { '.', '!' }, qm), -1) + 1;
                    q = q.Substring(start, qm - start);
                }
                q = q.Trim().TrimEnd('.', '!', '?', ' ');
                var about = Regex.Match(q, @"\babout (?<t>.+)$", RegexOptions.IgnoreCase);
                if (about.Success) q = about.Groups["t"].Value;
                else
                {
                    // "Venerable one, why ..." : a short address before a comma is dropped.
                    int comma = q.IndexOf(',');
                    if (comma > 0 && q.Substring(0, comma).Split(' ').Length <= 3) q = q.Substring(comma + 1).Trim();
                    q = Regex.Replace(q, @"^(who|what|where|when|why|how|which)('s|'re| is| are| was| were| do| does| did| can| will| would| should)?\s+", "", RegexOptions.IgnoreCase);
                    q = Regex.Replace(q, @"^(do|does|did|can|could|will|would|is|are) (you|i|we) (know|think|have|sell|tell me)?\s*", "", RegexOptions.IgnoreCase);
                }
                q = SwapPerson(q).Trim();
                if (q.Length == 0 || q.Split(' ').Length > 9) return null;
                return q;
            }

            // ---- wording helpers ----

            private string Pick(params string[] options)
            {
                // Each pick moves the seed on, so two picks in one line do not lock together.
                string s = options[(int)(_seed % (uint)options.Length)];
                _seed = _seed * 1103515245u + 12345u;
                return s;
            }

            private string Choose(List<string> options) => Pick(options.ToArray());

            private string Background()
            {
                string bg = _p.Background;
                if (string.IsNullOrEmpty(bg) || Regex.IsMatch(bg, @"said to|bribe|tea fee|skim|cudgel")) return null;
                int dot = bg.IndexOf('.');
                if (dot > 0) bg = bg.Substring(0, dot + 1);
                return ThirdToFirst(bg);
            }

            private static readonly Dictionary<string, string> Irregular = new Dictionary<string, string>
            {
                ["Has"] = "I have", ["Is"] = "I am", ["Was"] = "I was", ["Does"] = "I do", ["Can"] = "I can",
                ["Used"] = "I used", ["Lost"] = "I lost", ["Came"] = "I came", ["Grew"] = "I grew",
                ["Took"] = "I took", ["Sold"] = "I sold", ["Kept"] = "I kept", ["Went"] = "I went",
            };

            // "Has sold buns here for years." -> "I have sold buns here for years."
            private static string ThirdToFirst(string s)
            {
                int sp = s.IndexOf(' ');
                if (sp <= 0) return null;
                string verb = s.Substring(0, sp), rest = s.Substring(sp);
                string head;
                if (Irregular.TryGetValue(verb, out var irr)) head = irr;
                else if (verb == "A" || verb == "An") head = "I am " + verb.ToLowerInvariant();
                else if (verb.EndsWith("ed", StringComparison.Ordinal)) head = "I " + verb.ToLowerInvariant();
                else if (verb.EndsWith("ies", StringComparison.Ordinal)) head = "I " + verb.Substring(0, verb.Length - 3).ToLowerInvariant() + "y";
                else if (Regex.IsMatch(verb, "(sh|ch|ss|x)es$")) head = "I " + verb.Substring(0, verb.Length - 2).ToLowerInvariant();
                else if (verb.EndsWith("s", StringComparison.Ordinal)) head = "I " + verb.Substring(0, verb.Length - 1).ToLowerInvariant();
                else return null;
                rest = Regex.Replace(rest, @"\b(his|he|him|himself)\b", m =>
                    m.Value == "his" ? "my" : m.Value == "he" ? "I" : m.Value == "him" ? "me" : "myself");
                return head + rest;
            }

            // A fact as the prompt gives it ("Your buns cost 2 wen") in the NPC's own mouth.
            private static string FirstPerson(string f)
            {
                string s = Regex.Replace(f, @"The person (talking to you|in front of you)", "PLAYER");
                s = Regex.Replace(s, @"\b([Yy])ou are\b", "I am");
                s = Regex.Replace(s, @"\b([Yy])ou were\b", "I was");
                s = Regex.Replace(s, @"\byourself\b", "myself");
                s = Regex.Replace(s, @"\bYour\b", "My");
                s = Regex.Replace(s, @"\byours\b", "mine");
                s = Regex.Replace(s, @"\byour\b", "my");
                s = Regex.Replace(s, @"\bYou\b", "I");
                s = Regex.Replace(s, @"(\band |; )you\b", "$1I");
                s = Regex.Replace(s, @"\byou\b", "me");
                if (s.Contains("PLAYER"))
                {
                    s = Regex.Replace(s, @"\b(them|they)\b", "you");
                    s = s.Replace("PLAYER has", "You have").Replace("PLAYER is", "You are").Replace("and owes", "and owe")
                         .Replace("PLAYER", "You");
                }
                return s;
            }

            // The player's words seen from the NPC: "my" is the NPC's "your".
            private static string SwapPerson(string s) =>
                Regex.Replace(s, @"\b(I|me|my|mine|myself|you|your|yours|yourself|am)\b", m =>
                {
                    switch (m.Value.ToLowerInvariant())
                    {
                        case "i": return "you";
                        case "me": return "you";
                        case "my": return "your";
                        case "mine": return "yours";
                        case "myself": return "yourself";
                        case "you": return "me";
                        case "your": return "my";
                        case "yours": return "mine";
                        case "yourself": return "myself";
                        case "am": return "are";
                        default: return m.Value;
                    }
                }, RegexOptions.IgnoreCase);

            private static readonly HashSet<string> Lowerable = new HashSet<string>
            {
                "The", "A", "An", "People", "There", "Someone", "It", "Rice", "Porters", "Lessons", "My", "Some", "They", "Bandits", "Registration",
            };

            private static string Lower(string s)
            {
                if (string.IsNullOrEmpty(s)) return s;
                int sp = s.IndexOf(' ');
                string first = sp > 0 ? s.Substring(0, sp) : s;
                return Lowerable.Contains(first) ? char.ToLowerInvariant(s[0]) + s.Substring(1) : s;
            }

            // "People say X" reads badly after "They say"; the hearsay marker is dropped.
            private static string Unsay(string s) => Regex.Replace(s, @"^(People say|There's talk that|They say) ", "");

            private static string Cap(string s) =>
                string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

            private static string AOrAn(string noun) =>
                (Regex.IsMatch(noun, "^[aeiouAEIOU]") ? "an " : "a ") + noun;

            private static string Tidy(string s)
            {
                s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
                s = s.Replace(" .", ".").Replace("..", ".");
                return s;
            }
        }
    }
}
