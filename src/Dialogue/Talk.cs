/*
 * Runs one conversation with one NPC at a time. Begin sends a hidden opener, PlayerSays and Give
 * add player turns, and each turn is answered either at once by RuleReplies or by a coroutine that
 * posts the transcript to an Ollama chat endpoint. A sequence number travels with every request,
 * so an answer that arrives after the player walked away or sent a newer line is dropped. Finish
 * applies the reply's action to the social web, the estate or the career, then rebuilds the
 * DialogueContext so the next prompt sees fresh mood, facts and allowed actions. Model
 * availability is static and shared by every instance, while a failed call stops this instance
 * from using the model for sixty seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Ancient.Career;
using Ancient.Economy;
using Ancient.Core;
using Ancient.NPC;
using Ancient.Society;
using UnityEngine;
using UnityEngine.Networking;

namespace Ancient.Dialogue
{
    /// <summary>
    /// Runs a talk: keeps the transcript, asks the model, and falls back to rule
    /// replies when the model is off or fails.
    /// The model is asked once when the conversation OPENS, and then only once per
    /// REPLY. Not on every keystroke.
    /// </summary>
    public class Talk : MonoBehaviour
    {
        public GameManager Game;

        /// <summary>
        /// Static, so every Talk instance shares one view of the model: Unknown until a warm-up or
        /// chat call settles it, Loading while warming, then Ready or Offline.
        /// </summary>
        public static LlmState Llm { get; private set; } = LlmState.Unknown;
        public static string Url = Balance.OllamaUrl;
        public static string Model = Balance.OllamaModel;
        /// <summary>
        /// Set by the -nollm flag; when true, WarmUp does nothing and every reply comes from
        /// RuleReplies.
        /// </summary>
        public static bool ForceOffline;

        public NPCRecord Npc { get; private set; }
        /// <summary>
        /// Transcript in order. Hidden player turns stay in it, but they never move feelings and
        /// never count as the player asking for a job or a vouch.
        /// </summary>
        public readonly List<Turn> Turns = new List<Turn>();
        /// <summary>
        /// True from the moment a player line is sent until Finish accepts a reply; PlayerSays and
        /// Give ignore input meanwhile.
        /// </summary>
        public bool Waiting { get; private set; }
        /// <summary>
        /// Set when the NPC ends the talk or sends the player away; the session stays Active until
        /// End is called, but no more input is accepted.
        /// </summary>
        public bool Ended { get; private set; }
        public bool Active => Npc != null;
        public DialogueContext Context { get; private set; }

        /// <summary>Set when the NPC did something, so the UI can note it.</summary>
        public string LastActionNote { get; private set; }

        /// <summary>
        /// A realtimeSinceStartup value before which UseModel is false; it is pushed sixty seconds
        /// ahead on any failed chat call.
        /// </summary>
        private float _offlineUntil;
        /// <summary>
        /// Bumped on every Send; a reply carries the value it was sent with and is ignored unless
        /// that value still matches.
        /// </summary>
        private int _seq;
        private Coroutine _pending;
        // The chat call _pending waits on; a stopped coroutine never reaches its Dispose.
        private UnityWebRequest _chat;

        private void Awake()
        {
            // Reads flag/value pairs. The loop stops one short of the end so a[i + 1] always
            // exists, which means a trailing -ollama or -llm with no value is ignored.
            var a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
            {
                // The trailing slash is trimmed so that Url + path does not produce a double
                // slash.
                if (a[i] == "-ollama") Url = a[i + 1].TrimEnd('/');
                if (a[i] == "-llm") Model = a[i + 1];
            }
            // -nollm takes no value, so it is found anywhere in the list, including the last
            // position.
            if (Array.IndexOf(a, "-nollm") >= 0) ForceOffline = true;
        }

        public void WarmUp()
        {
            // Skips when forced offline or when a warm-up is running or has succeeded; from
            // Unknown or Offline it tries again.
            if (ForceOffline || Llm == LlmState.Loading || Llm == LlmState.Ready) return;
            StartCoroutine(WarmUpRoutine());
        }

        private IEnumerator WarmUpRoutine()
        {
            Llm = LlmState.Loading;
            // An empty prompt with keep_alive of 30m loads the model and keeps it resident, so the
            // first real chat is not slowed by loading.
            string body = "{\"model\":" + Json.Str(Model) + ",\"keep_alive\":\"30m\","
                        + "\"prompt\":\"\",\"stream\":false}";
            // Uses the longer first-request timeout, because loading a model can take far longer
            // than answering.
            var req = Post("/api/generate", body, Balance.LlmTimeoutFirst);
            yield return req.SendWebRequest();
            // Any non-success result, including a timeout, marks the model Offline; UseModel then
            // stays false until WarmUp is called again.
            Llm = req.result == UnityWebRequest.Result.Success ? LlmState.Ready : LlmState.Offline;
            if (Llm == LlmState.Offline)
                Debug.Log($"[Talk] Ollama not reachable at {Url} ({req.error}). NPCs will use fixed lines.");
            else
                Debug.Log($"[Talk] {Model} is loaded and ready.");
            // UnityWebRequest must be disposed to release its native resources, and nothing else
            // holds this request.
            req.Dispose();
        }

        private UnityWebRequest Post(string path, string body, float timeout)
        {
            // The body is sent as UTF-8; the timeout is rounded up to whole seconds because
            // UnityWebRequest takes an int, so 2.1 becomes 3.
            var req = new UnityWebRequest(Url + path, "POST")
            {
                uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = Mathf.CeilToInt(timeout),
            };
            req.SetRequestHeader("Content-Type", "application/json");
            return req;
        }

        /// <summary>
        /// Unknown and Loading still count as usable; only forced offline, a known Offline state,
        /// or the sixty-second back-off stop model use.
        /// </summary>
        private bool UseModel => !ForceOffline && Llm != LlmState.Offline
                                               && Time.realtimeSinceStartup >= _offlineUntil;

        // ---------------- Session ----------------

        public bool CanTalkTo(NPCRecord r, out string why)
        {
            var m = Game.Social.MindOf(r.Id);
            why = null;
            // The only block is having been sent away on the same game day, so the ban lifts when
            // DayIndex changes.
            if (m.SentAwayDay == Game.Clock.DayIndex)
            {
                why = $"{r.Name} turns away from you. \"I said I'm done with you today.\"";
                return false;
            }
            return true;
        }

        public void Begin(NPCRecord r)
        {
            if (!CanTalkTo(r, out var why))
            {
                Game.Toast(why, 5f);
                return;
            }

            Npc = r;
            // All per-session state is reset before the context is built and the first line is
            // sent.
            Turns.Clear();
            Ended = false;
            Waiting = false;
            LastActionNote = null;
            // Context must exist before Send, because both RuleReplies and the prompt read it.
            Context = BuildContext(r);
            Game.OpenTalk();

            // The first line comes from the model when there is one, else from the
            // rules. The player's own line is hidden, since nobody said it yet.
            string opener = Game.Social.Knows(r.Id)
                ? "(The player walks up to you again.)" : "(A stranger walks up to you.)";
            // Hidden, so the opener never shifts the NPC's mood and cannot count as a request; its
            // answer becomes the NPC's greeting.
            Send(opener, hidden: true);
        }

        public void PlayerSays(string text)
        {
            if (!Active || Waiting || Ended) return;
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            // Long lines are cut to 300 characters to keep the prompt bounded.
            if (text.Length > 300) text = text.Substring(0, 300);
            Send(text, hidden: false);
        }

        /// <summary>
        /// Give something. A gift is a social act, so it is a tap, not a typed line,
        /// and it lands in the NPC's mood before they speak.
        /// A second gift the same day means less.
        /// </summary>
        public void Give(string what)
        {
            if (!Active || Waiting || Ended) return;
            var e = Game.Estate;
            var p = Game.Social.PersonaOf(Npc);
            var m = Game.Social.MindOf(Npc.Id);
            int day = Game.Clock.DayIndex;
            float welcome;
            string name;

            switch (what)
            {
                case "coins":
                    // Coins come from the wallet; if TrySpend fails, nothing is given and no turn
                    // is sent.
                    if (!Game.Wallet.TrySpend(Balance.GiftCoins)) { Game.Toast("You don't have that much.", 4f); return; }
                    // Example: Greed 0.5 gives 6 + 5 = 11.
                    welcome = 6f + 10f * p.Greed;        // a greedy man is pleased to be paid
                    name = "10 wen";
                    break;
                case "rice":
                    // Goods return silently when none are held, with no toast, unlike coins.
                    if (e.Goods.Rice < 1) return;
                    e.Goods.Add(Good.Rice, -1);
                    welcome = 7f;
                    name = "a dan of rice";
                    break;
                case "tea":
                    if (e.Goods.Tea < 1) return;
                    e.Goods.Add(Good.Tea, -1);
                    welcome = 10f + 4f * p.Pride;        // a proud man pays attention to tea
                    name = "a bundle of fine tea";
                    break;
                case "cloth":
                    if (e.Goods.Cloth < 1) return;
                    e.Goods.Add(Good.Cloth, -1);
                    welcome = 9f + 4f * p.Warmth;        // a kind man favours the soft goods
                    name = "a bolt of cloth";
                    break;
                // An unknown gift name does nothing.
                default: return;
            }

            // Example: a second tea on the same day, with Pride 0.5, is worth (10 + 2) × 0.3 =
            // 3.6.
            if (m.GiftDay == day) welcome *= 0.3f;       // the second one doesn't count
            // Updated even for a reduced gift, so a third gift that day is reduced too.
            m.GiftDay = day;

            // The welcome becomes the affinity change; the memory is marked juicy only when that
            // value is at least 10.
            Game.Social.Remember(Npc.Id, day, "gift", "gave me " + name + " as a gift",
                                 affinity: welcome, trust: 3f,
                                 juicy: welcome >= 10f);

            // Rebuilt so the reply sees the mood and memory the gift just changed.
            Context = BuildContext(Npc);
            // Not hidden, so the NPC's reaction feeling is applied in Apply on top of the gift's
            // own affinity.
            Send("(The player gives you " + name + " as a gift.)", hidden: false);
        }

        public void End()
        {
            if (!Active) return;
            // Stopping the coroutine skips its own Dispose, so the chat request it waits on is
            // disposed here.
            if (_pending != null) { StopCoroutine(_pending); _chat?.Dispose(); }
            _pending = null;
            var day = Game.Clock.DayIndex;
            var mind = Game.Social.MindOf(Npc.Id);

            string firstSaid = null;
            // Takes the first player turn not starting with "("; openers and gift lines both start
            // that way, and so does any typed line beginning with "(".
            foreach (var t in Turns)
                if (t.FromPlayer && !t.Text.StartsWith("(", StringComparison.Ordinal)) { firstSaid = t.Text; break; }

            if (firstSaid != null)
            {
                // One line per day per NPC. They are the same kind of memory, and
                // talking to somebody is not twenty things they remember a month on.
                mind.Memories.RemoveAll(m => m.Kind == "talk" && m.Day == day);
                // Example: a 100-character line is stored as its first 70 characters plus "...".
                string brief = firstSaid.Length > 70 ? firstSaid.Substring(0, 70) + "..." : firstSaid;
                Game.Social.Remember(Npc.Id, day, "talk",
                    $"talked with me; they said \"{brief}\"", affinity: 0f, trust: 1f);
            }
            else if (!Game.Social.Knows(Npc.Id))
                Game.Social.Remember(Npc.Id, day, "met", "came up to me once", 0f);

            // Recorded whether or not anything was said.
            mind.LastTalkDay = day;
            // Clearing Npc makes Active false, which also makes any late answer return early in
            // AskModel and Finish.
            Npc = null;
            Waiting = false;
            Game.CloseTalk();
        }

        // ---------------- Ask ----------------

        private void Send(string playerText, bool hidden)
        {
            // The turn is added before asking, so both the transcript sent to the model and the
            // turn count used as a seed already include it.
            Turns.Add(new Turn { FromPlayer = true, Text = playerText, Hidden = hidden });
            Waiting = true;
            int seq = ++_seq;

            // Offline or disabled: answer at once, from the rules.
            if (!UseModel)
            {
                // The seed mixes NPC id, turn count and day, so the fixed line changes through a
                // talk and from day to day; for example, id 4 with 3 turns on day 10 gives 17.
                var reply = RuleReplies.Reply(Context, playerText, Npc.Id + Turns.Count + Game.Clock.DayIndex);
                // Finish runs straight away here, so Waiting is true only for the length of this
                // call.
                Finish(seq, reply, raw: null);
                return;
            }

            // Stored so End can stop the coroutine.
            _pending = StartCoroutine(AskModel(seq));
        }

        private IEnumerator AskModel(int seq)
        {
            // Built from the Context and transcript as they stand at the moment of asking.
            string body = PromptBuilder.RequestBody(Model, Context, Turns);
            // Until the model has answered once, the longer timeout is used, because this call may
            // have to load it.
            float timeout = Llm == LlmState.Ready ? Balance.LlmTimeout : Balance.LlmTimeoutFirst;   // first request loads the model
            // Kept in _chat so End can dispose of it if it stops this coroutine mid-wait.
            var req = _chat = Post("/api/chat", body, timeout);
            yield return req.SendWebRequest();

            // A newer Send, or End, since this request started makes the answer stale; it is
            // dropped without touching any state.
            if (seq != _seq || !Active) { req.Dispose(); yield break; }   // they walked away

            NpcReply reply = null;
            string raw = null;

            if (req.result == UnityWebRequest.Result.Success)
            {
                // A success proves the model is up, even if no warm-up ever ran.
                Llm = LlmState.Ready;
                raw = ReplyParser.ContentOf(req.downloadHandler.text);
                // Parse returning null falls through to the rule reply below.
                reply = ReplyParser.Parse(raw, Context);
                if (reply == null) Debug.Log($"[Talk] Unusable reply, using a fixed line: {raw}");
            }
            else
            {
                // Any failure is taken to mean "no model": fall back for a while.
                Debug.Log($"[Talk] Ollama call failed ({req.error}); fixed lines for a minute.");
                _offlineUntil = Time.realtimeSinceStartup + 60f;
                // A model that has worked stays Ready, so it is tried again after the minute; one
                // that never worked becomes Offline until WarmUp is called again.
                if (Llm != LlmState.Ready) Llm = LlmState.Offline;
            }

            // The rule fallback reads the last turn, which here is the player's line just sent.
            string last = Turns.Count > 0 ? Turns[Turns.Count - 1].Text : "";
            // This fallback seed omits the day, unlike the offline seed in Send; raw is kept only
            // with a model reply.
            Finish(seq, reply ?? RuleReplies.Reply(Context, last, Npc.Id + Turns.Count),
                   reply != null ? raw : null);
            req.Dispose();
        }

        private void Finish(int seq, NpcReply reply, string raw)
        {
            // Same stale-answer guard as AskModel, needed because Send also calls Finish directly.
            if (seq != _seq || !Active) return;

            _pending = null;
            Waiting = false;
            // Apply may rewrite reply.Action and set Ended, so it runs before the turn is
            // recorded.
            string note = Apply(reply);
            Turns.Add(new Turn
            {
                FromPlayer = false,
                Text = reply.Say,
                RawJson = raw,
                FromModel = reply.FromModel,
                Note = note,
            });
            LastActionNote = note;
            // Rebuilt after every reply, so memories, facts and allowed actions reflect what the
            // reply changed.
            Context = BuildContext(Npc);
        }

        private string Apply(NpcReply r)
        {
            var day = Game.Clock.DayIndex;
            var web = Game.Social;

            // How they took it. Hidden lines do not move anybody at all.
            var last = LastPlayerLine();
            if (last != null && !last.Hidden)
            {
                // Mood shifts only for visible player lines; the reply to the opener leaves
                // feelings alone.
                web.Nudge(Npc.Id, day, Acts.FeelingDelta(r.Feeling));
                // Taking offence also leaves a lasting memory that quotes up to 60 characters of
                // the player's words.
                if (r.Feeling == "offended")
                    web.Remember(Npc.Id, day, "insult",
                        $"offended me with the words \"{Trim(last.Text, 60)}\"",
                        affinity: -4f, trust: -3f, juicy: true);
            }

            // A character should not turn their back on somebody who has said nothing
            // to them. Sending someone away needs offence, annoyance, or real dislike.
            if ((last == null || last.Hidden) &&
                (r.Action == "send_away" || r.Action == "end_conversation"))
            {
                r.Action = "none";
            }
            // Example: an NPC at affinity -40 who merely felt pleased can still send the player
            // away, while one at -20 must be offended or annoyed.
            if (r.Action == "send_away" &&
                r.Feeling != "offended" && r.Feeling != "annoyed" &&
                web.MindOf(Npc.Id).Affinity > -30f)
            {
                r.Action = "none";
            }

            switch (r.Action)
            {
                case "accept_job":
                    // A proposed hire is cancelled unless the context allowed work and some
                    // visible player line mentioned a job, so the model cannot hire on its own.
                    if (!Context.WillWork || !PlayerMentioned(Acts.MentionsJob))
                    { r.Action = "none"; return null; }
                    var offer = HiringBoard.MakeOffer(Npc, Game.WorldSeed);
                    // HireDirect's message becomes the note shown to the UI.
                    string msg = Game.Estate.HireDirect(offer, day);
                    Game.RefreshWorkers();
                    // The job pick is queued only if the hire actually produced a worker.
                    if (Game.Estate.WorkerFor(Npc.Id) != null)
                        Game.PendingJobPick = Npc.Id;      // the HUD offers the holding list
                    return msg;

                case "vouch_for_exam":
                    if (!Context.WillVouch || !PlayerMentioned(Acts.MentionsVouch))
                    { r.Action = "none"; return null; }
                    // Recorded on both the career and the NPC's mind; because GuarantorId is then
                    // no longer negative, BuildContext stops offering vouching.
                    Game.Career.GuarantorId = Npc.Id;
                    web.MindOf(Npc.Id).Guarantor = true;
                    web.Remember(Npc.Id, day, "vouched",
                        "asked me to vouch for them at the exams, and I agreed",
                        affinity: 2f, trust: 5f);
                    return $"{Npc.Name} will stand guarantor for you at the prefectural exam. " +
                           "Register at the yamen notice board.";

                case "send_away":
                    // CanTalkTo and WillWork both check this for the rest of the day.
                    web.MindOf(Npc.Id).SentAwayDay = day;
                    Ended = true;
                    return $"{Npc.Name} won't speak to you again today.";

                case "end_conversation":
                    Ended = true;
                    return null;

                default:
                    return null;
            }
        }

        // ---------------- Context ----------------

        private Turn LastPlayerLine()
        {
            // Searches backwards; the hidden opener counts as a player line, which is how Apply
            // tells a reply to the opener from a reply to speech.
            for (int i = Turns.Count - 1; i >= 0; i--)
                if (Turns[i].FromPlayer) return Turns[i];
            return null;
        }

        private bool PlayerMentioned(Func<string, bool> test)
        {
            // Any visible player turn in the whole conversation counts, not just the latest one.
            foreach (var t in Turns)
                if (t.FromPlayer && !t.Hidden && test(t.Text)) return true;
            return false;
        }

        /// <summary>
        /// Example: with n = 60, a 61-character string becomes its first 60 characters plus "...".
        /// </summary>
        private static string Trim(string s, int n) =>
            s.Length <= n ? s : s.Substring(0, n) + "...";

        public DialogueContext BuildContext(NPCRecord r)
        {
            var g = Game;
            int day = g.Clock.DayIndex;
            var web = g.Social;
            var mind = web.MindOf(r.Id);

            var c = new DialogueContext { Npc = r, Persona = web.PersonaOf(r), Mind = mind };

            int hour = g.Clock.Hour;
            // Example: hour 4 gives "the dead of night", 13 gives "midday" and 21 gives "night".
            string part = hour < 5 ? "the dead of night" : hour < 9 ? "early morning"
                        : hour < 12 ? "mid-morning" : hour < 14 ? "midday"
                        : hour < 18 ? "afternoon" : hour < 21 ? "evening" : "night";
            c.TimeOfDay = $"{g.Clock.Season.ToString().ToLower()}, {part}";

            // Where they are now, and whether it is their work or their home.
            bool atWork = r.CurrentLocation == r.WorkLocation;
            // An unknown location falls back to "market street".
            string here = (g.Locations.Get(r.CurrentLocation)?.Name ?? "market street").ToLower();
            // Work is checked before home, so an NPC whose work and home are the same place is
            // described as at work.
            c.Place = atWork
                ? "at work, at the " + here
                : r.CurrentLocation == r.HomeLocation
                    ? "at home, in the " + here
                    : "not working right now, just passing time at the " + here
                      + " (it is not yours)";

            int wallet = g.Wallet.Coins;
            var career = g.Career;
            // Office comes before wealth; otherwise 59 coins gives patched clothes, 60 plain
            // clothes and 600 fine clothes.
            string dress = career.Office != Office.None ? "in an official's robe"
                         : wallet < 60 ? "in patched, ragged clothes"
                         : wallet < 600 ? "in plain but decent clothes"
                         : "in fine clothes";
            // A disguise overrides everything, including an official's robe.
            c.PlayerLooks = g.Crimes != null && g.Crimes.Disguised
                ? "a stranger hiding their face under a bamboo hat and a face cloth"
                : "a young commoner " + dress;

            var standing = new System.Text.StringBuilder();
            // Office comes first, so a degree is mentioned only for a player without office.
            if (career.Office != Office.None)
                standing.Append($"They are the {career.OfficeLabel} of this county, an official: you must show respect. ");
            else if (career.Degree != Ancient.Career.Degree.None)
                standing.Append($"They are a scholar who has passed the exams ({career.DegreeLabel}). ");

            var emp = g.Estate.WorkerFor(r.Id);
            if (emp != null)
            {
                standing.Append($"They are your employer: you work for them as a {emp.JobLabel} for {emp.Wage} wen a day. Call them master. ");
                if (emp.UnpaidDays > 0)
                    standing.Append($"They owe you {emp.UnpaidDays} days' wages and you are unhappy about it. ");
            }
            if (mind.Guarantor) standing.Append("You have vouched for them at the exams. ");
            // Trim drops the trailing space; the string is empty when nothing applies.
            c.PlayerStanding = standing.ToString().Trim();

            // The memories that weigh most and are freshest, at most seven.
            var notes = new List<Memory>(mind.Memories);
            // Sorted by descending score, so the heaviest and freshest memories come first.
            notes.Sort((a, b) => Score(b, day).CompareTo(Score(a, day)));
            for (int i = 0; i < notes.Count && i < 7; i++)
                c.Memories.Add(Ago(day - notes[i].Day) + ": they " + notes[i].Text);

            // Market, role and rumour facts go in first, then crime facts, then facts about foes.
            Facts(c, r, day);
            Ancient.UI.CrimeMenus.Facts(g, r, c.Facts, out _);
            g.Foes?.Facts(r, c.Facts);

            // The actions on offer. Talking, leaving and sending away are always there.
            c.Actions.Add(new ActionOption("none", "just talk"));
            c.Actions.Add(new ActionOption("end_conversation", "say goodbye and end the conversation"));
            c.Actions.Add(new ActionOption("send_away", "refuse to talk to them any more today; only if they insult or threaten you, and then say something curt and angry"));

            // Hiring is on offer when they are looking for work, do not already work
            // for the player, and there is room for another worker. The wage is worked
            // out per person.
            if (HiringBoard.LooksForWork(r) && emp == null && g.Estate.Workers.Count < Balance.MaxWorkers)
            {
                // Example for WillWork: an offered wage of 20 needs at least 60 coins, three days'
                // pay, affinity of at least -5, and no sending away today.
                var offer = HiringBoard.MakeOffer(r, g.WorldSeed);
                c.OfferedWage = offer.Wage;
                c.WillWork = mind.Affinity >= -5f && wallet >= offer.Wage * 3
                             && mind.SentAwayDay != day;
                if (c.WillWork)
                {
                    c.Actions.Add(new ActionOption("accept_job",
                        $"agree to work for them at {offer.Wage} wen a day (only if they clearly offer you work)"));
                    c.Actions.Add(new ActionOption("refuse_job", "turn down their offer of work"));
                }
                else
                {
                    // When the player is both too poor and distrusted, the refusal gives poverty
                    // as the reason.
                    c.Actions.Add(new ActionOption("refuse_job", wallet < offer.Wage * 3
                        ? "turn down work: they look too poor to pay wages"
                        : "turn down work: you don't trust them"));
                }
            }

            // Vouching is only sensible for somebody unqualified, and someone who has
            // never heard of you does not do it.
            if (Scholar.CanVouch(r) && career.Degree == Degree.None && career.GuarantorId < 0)
            {
                // refuse_to_vouch is always added alongside, so the model can decline either way.
                c.WillVouch = Scholar.WouldVouch(r, mind);
                if (c.WillVouch)
                    c.Actions.Add(new ActionOption("vouch_for_exam",
                        "agree to stand guarantor for them at the imperial exams (only if they ask)"));
                c.Actions.Add(new ActionOption("refuse_to_vouch",
                    c.WillVouch ? "refuse to vouch for them at the exams"
                                : "refuse to vouch for them at the exams: you don't know or trust them well enough"));
            }

            return c;
        }

        /// <summary>
        /// Example: weight -8, heard first-hand, 10 days old scores 8 + 2 - 1.5 = 8.5.
        /// </summary>
        private static float Score(Memory m, int day) =>
            Math.Abs(m.Weight) + (m.SecondHand ? 0 : 2) - (day - m.Day) * 0.15f;

        /// <summary>
        /// Zero or negative gaps read as Today, and gaps of 30 days or more read as Some time ago.
        /// </summary>
        private static string Ago(int d) =>
            d <= 0 ? "Today" : d == 1 ? "Yesterday" : d < 30 ? $"{d} days ago" : "Some time ago";

        private void Facts(DialogueContext c, NPCRecord r, int day)
        {
            var g = Game;
            var market = g.Estate.Market;
            var season = g.Clock.Season;

            // The shared market: everyone knows what rice sells for today, so the NPC
            // is quoting a REAL price, not a number from the template.
            c.Facts.Add($"Rice sells for {market.SellPrice(Good.Rice, season)} wen a dan at the granary today.");
            int junk = Market.DaysUntilTrader(day);
            // A gap of zero days is phrased as the junk being at the docks today.
            c.Facts.Add(junk == 0 ? "The southern trading junk is at the docks today."
                                  : $"The southern trading junk is due at the docks in {junk} days.");
            // Market news is added only when there is some.
            if (!string.IsNullOrEmpty(market.News)) c.Facts.Add(market.News);

            switch (r.Role)
            {
                case NpcRole.BunSeller:    c.Facts.Add($"Your steamed buns cost {Balance.BunPrice} wen."); break;
                case NpcRole.NoodleCook:   c.Facts.Add($"A bowl of your noodles costs {Balance.NoodlePrice} wen."); break;
                case NpcRole.Innkeeper:    c.Facts.Add($"A sleeping mat at your inn costs {Balance.InnPrice} wen a night."); break;
                case NpcRole.DockForeman:  c.Facts.Add($"Porters earn {Balance.SackPay} wen a sack carried from the dock to the warehouse, from the Hour of Mao to the Hour of You."); break;
                case NpcRole.Banker:
                    c.Facts.Add("You run the counting house (柜坊) on the north side of the market street, open from the Hour of Chen to the Hour of You. Coin left with you is safe from thieves and earns about 1 wen per 100 every ten days.");
                    c.Facts.Add($"You lend at 4 wen per 100 every ten days, for {Bank.LoanDays} days: up to half a deed's value against land or a house, or a small sum on a man's word. Debtors who don't pay lose the deed, or get a visit from your men.");
                    c.Facts.Add("Your pawn counter lends half the granary price on rice, tea or cloth; the owner may redeem it within 20 days for a tenth more.");
                    var acct = g.Estate?.Bank;
                    // The account line appears only when the player has a deposit or a loan.
                    if (acct != null && (acct.Deposit > 0 || acct.Loans.Count > 0))
                        c.Facts.Add($"The person talking to you has {acct.Deposit} wen on account with you and owes you {acct.TotalOwed()} wen.");
                    // A property pattern, false when the estate or bank is null.
                    if (g.Estate?.Bank is { Blacklisted: true })
                        c.Facts.Add("The person talking to you once defaulted on a loan. You will never lend to them again.");
                    break;

                case NpcRole.Farmer:
                    c.Facts.Add($"A paddy leases for {Balance.PlotLeaseRent} wen a season or sells for {Balance.PlotBuyPrice}. Broker Qian on the market street handles it.");
                    break;
                case NpcRole.Teacher:
                case NpcRole.Bookseller:
                case NpcRole.Clerk:
                case NpcRole.Magistrate:
                    // The day count comes from the current day, so it shrinks as the exam nears.
                    c.Facts.Add($"The prefectural exam sits at the yamen on autumn day 10 ({Scholar.DaysUntilPrefectural(day)} days from now). Registration costs {Balance.ExamFee} wen and needs a respectable local guarantor.");
                    c.Facts.Add($"Lessons at the school cost {Balance.LessonFee} wen. The bookshop sells a primer for {Balance.PrimerPrice} wen and the classics for {Balance.ClassicsPrice} wen.");
                    break;
            }

            // One rumour per NPC and day, always last in the list.
            c.Facts.Add(TownRumours.For(r.Id, day, g.WorldSeed));
        }
    }

    /// <summary>One flavour line of town gossip, keyed off who is asking and when.</summary>
    public static class TownRumours
    {
        private static readonly string[] All =
        {
            "People say the magistrate's nephew bought another house by the east gate.",
            "A tiger was seen in the hills to the south; the woodcutters are staying home.",
            "The river is higher than usual for the season.",
            "The salt merchant's daughter is to be married to a family from the prefecture city.",
            "Someone has been stealing chickens in the west lanes.",
            "A travelling physician is selling cures at the temple gate.",
            "The dock foreman lost a whole barge's wages at dice.",
            "The schoolmaster says there will be many candidates at the exams this year.",
            "Bandits robbed a merchant on the road to the prefecture city last month.",
            "The monks are collecting for a new bell.",
            "There's talk that rice will be dear before the next harvest.",
            "A fortune teller says this year belongs to the scholars.",
        };

        /// <summary>
        /// Example: npcId 2, day 3 and seed 0 give 62 + 21 = 83, and 83 % 12 = 11, the last rumour;
        /// each new day shifts the index by 7.
        /// </summary>
        public static string For(int npcId, int day, int seed) =>
            All[Math.Abs(npcId * 31 + day * 7 + seed) % All.Length];
    }
}
