/*
 * Tracks how each NPC feels about the player and the family and friendship ties that carry news
 * between NPCs. The constructor re-indexes any saved minds, then rebuilds the ties from the seed,
 * because only the minds are kept in SocialState. Remember, Hearsay and Nudge change one NPC's
 * feelings and memories, and Remember also passes strong events on to kin. SpreadGossip later
 * moves recent juicy memories along kin and friend ties, and Decay softens feelings over time.
 * Every memory insert goes through Add, which caps each list, and every change to a feeling is
 * clamped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ancient.NPC;

namespace Ancient.Society
{
    public class SocialWeb
    {
        private readonly NPCRegistry _npcs;
        private readonly int _seed;
        public SocialState State { get; }
        /// <summary>
        /// Index over State.Minds by NpcId; MindOf adds each new mind to both, so the index and the
        /// saved list stay in step.
        /// </summary>
        private readonly Dictionary<int, Mind> _minds = new();
        private readonly Dictionary<int, Persona> _personas = new();
        /// <summary>
        /// Kin and friend lists keyed by NPC id; both are symmetric, so if b is in a's list then a
        /// is in b's.
        /// </summary>
        private readonly Dictionary<int, List<int>> _kin = new();
        private readonly Dictionary<int, List<int>> _friends = new();

        public SocialWeb(NPCRegistry npcs, int seed, SocialState state = null)
        {
            // If the saved state lists two minds with the same NpcId, the later one wins the
            // index, while both stay in State.Minds.
            _npcs = npcs; _seed = seed; State = state ?? new SocialState();
            foreach (var m in State.Minds) _minds[m.NpcId] = m;
            BuildTies();
        }

        public Mind MindOf(int npcId)
        {
            if (_minds.TryGetValue(npcId, out var m)) return m;
            // Minds are created on first lookup with Trust 20 and zero affinity and fear, and
            // added to State.Minds so they are saved; just asking for a mind creates one.
            m = new Mind { NpcId = npcId, Trust = 20f };
            _minds[npcId] = m; State.Minds.Add(m);
            return m;
        }

        public bool Knows(int npcId)
        {
            // Creates nothing; it is true once the NPC has any memory, or after a Nudge has set
            // LastTalkDay.
            return _minds.TryGetValue(npcId, out var m) && (m.Memories.Count > 0 || m.LastTalkDay >= 0);
        }

        public Persona PersonaOf(NPCRecord r)
        {
            if (_personas.TryGetValue(r.Id, out var p)) return p;
            // Seeded only from the world seed and the NPC id, so the same NPC gets the same
            // persona every session without storing it. The five draws happen in a fixed order,
            // and Backgrounds.Pick then continues on the same generator.
            var rng = new Random(_seed * 131 + r.Id * 104729 + 3);
            p = new Persona { Warmth = (float)rng.NextDouble(), Greed = (float)rng.NextDouble(), Pride = (float)rng.NextDouble(), Gossip = (float)rng.NextDouble(), Temper = (float)rng.NextDouble() };
            // Monks lean calm: Warmth is moved into 0.6–1.0, Greed stays below 0.3 and Temper
            // below 0.4. A monk is therefore never described as cold, fond of money or quick to
            // anger. For example, a raw Warmth of 0.5 becomes 0.8, which reads as "warm-hearted".
            if (r.Role == NpcRole.Monk) { p.Warmth = 0.6f + p.Warmth * 0.4f; p.Greed *= 0.3f; p.Temper *= 0.4f; }
            var bits = new List<string>();
            bits.Add(p.Warmth > 0.66f ? "warm-hearted" : p.Warmth < 0.33f ? "cold and guarded" : "polite but reserved");
            if (p.Greed > 0.7f) bits.Add("fond of money");
            if (p.Pride > 0.7f) bits.Add("proud"); else if (p.Pride < 0.25f) bits.Add("humble");
            if (p.Gossip > 0.7f) bits.Add("loves gossip");
            if (p.Temper > 0.75f) bits.Add("quick to anger"); else if (p.Temper < 0.2f) bits.Add("very patient");
            p.Traits = string.Join(", ", bits);
            p.Background = Backgrounds.Pick(r, rng);
            _personas[r.Id] = p;
            return p;
        }

        private void BuildTies()
        {
            // Without a registry no ties are built, and KinOf and FriendsOf return empty lists.
            if (_npcs == null) return;
            var rng = new Random(_seed * 7 + 11);
            var byDistrict = new Dictionary<string, List<NPCRecord>>();
            foreach (var r in _npcs.All)
            {
                _kin[r.Id] = new List<int>();
                _friends[r.Id] = new List<int>();
                // Monks, innkeepers and magistrates are never given family.
                if (r.Role != NpcRole.Monk && r.Role != NpcRole.Innkeeper && r.Role != NpcRole.Magistrate)
                {
                    if (!byDistrict.TryGetValue(r.HomeLocation ?? "", out var list)) byDistrict[r.HomeLocation ?? ""] = list = new List<NPCRecord>();
                    list.Add(r);
                }
            }
            foreach (var list in byDistrict.Values)
            {
                Shuffle(list, rng);
                var i = 0;
                while (i < list.Count)
                {
                    // Groups hold 1 to 4 people, cut short by how many remain. With 6 left, a draw
                    // of 4 makes a group of 4 and leaves 2. Everyone in a group becomes kin of
                    // everyone else, so a group of 1 has no kin.
                    var size = Math.Min(list.Count - i, 1 + rng.Next(4));
                    for (int a = i; a < i + size; a++)
                        for (int b = i; b < i + size; b++)
                            if (a != b) _kin[list[a].Id].Add(list[b].Id);
                    i += size;
                }
            }
            var byWork = new Dictionary<string, List<NPCRecord>>();
            // Co-workers are grouped by base work place, then by current work place, and finally
            // by "".
            foreach (var r in _npcs.All) { var w = r.BaseWorkLocation ?? r.WorkLocation ?? ""; if (!byWork.TryGetValue(w, out var l)) byWork[w] = l = new List<NPCRecord>(); l.Add(r); }
            foreach (var r in _npcs.All)
            {
                var peers = byWork[r.BaseWorkLocation ?? r.WorkLocation ?? ""];
                // Each NPC tries two random co-workers and one random townsperson. A draw that
                // hits the NPC itself, an existing friend or kin is simply dropped. An NPC can
                // therefore end up with fewer than three links of its own, and can gain more
                // through other NPCs' links.
                for (int t = 0; t < 2 && peers.Count > 1; t++) Link(r.Id, peers[rng.Next(peers.Count)].Id);
                Link(r.Id, _npcs.All[rng.Next(_npcs.All.Count)].Id);
            }
        }

        private void Link(int a, int b)
        {
            // Checking only a's lists is enough because both kinds of list are symmetric. Kin
            // never become friends, so Neighbours never yields the same id twice.
            if (a == b || _friends[a].Contains(b) || _kin[a].Contains(b)) return;
            _friends[a].Add(b); _friends[b].Add(a);
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle driven by the shared generator.
        /// </summary>
        private static void Shuffle<T>(List<T> list, Random rng) { for (int i = list.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); (list[i], list[j]) = (list[j], list[i]); } }

        public IReadOnlyList<int> KinOf(int id) => _kin.TryGetValue(id, out var l) ? l : Array.Empty<int>();
        public IReadOnlyList<int> FriendsOf(int id) => _friends.TryGetValue(id, out var l) ? l : Array.Empty<int>();
        /// <summary>
        /// Family is checked before friendship; returns null when the two are unrelated.
        /// </summary>
        public string TieLabel(int a, int b) => (_kin.TryGetValue(a, out var k) && k.Contains(b)) ? "family" : ((_friends.TryGetValue(a, out var f) && f.Contains(b)) ? "friend" : null);

        public Memory Remember(int npcId, int day, string kind, string text, float affinity, float trust = 0f, float fear = 0f, bool juicy = false, bool touchKin = true)
        {
            var m = MindOf(npcId);
            // A first-hand memory: Origin is the NPC itself and HeardFrom stays -1.
            var mem = new Memory { Day = day, Kind = kind, Text = text, Weight = affinity, Juicy = juicy, Origin = npcId };
            Add(m, mem);
            // Affinity stays within -100..100, and Trust and Fear within 0..100. The change is
            // applied after Add, so evicting an old memory never undoes its effect.
            m.Affinity = Clamp(m.Affinity + affinity, -100f, 100f);
            m.Trust = Clamp(m.Trust + trust, 0f, 100f);
            m.Fear = Clamp(m.Fear + fear, 0f, 100f);
            // Only events of size 8 or more reach kin, at half weight and without touching the
            // relatives' trust or fear. For example, affinity -10 gives each relative a -5 memory.
            if (touchKin && Math.Abs(affinity) >= 8f)
            {
                var who = _npcs?.Get(npcId)?.Name ?? "a relative";
                foreach (var kinId in KinOf(npcId))
                {
                    var km = MindOf(kinId);
                    // A relative who already holds an entry from this NPC with the same day and
                    // kind is skipped, so repeating an event on the same day does not stack up on
                    // family.
                    if (km.Memories.Exists(x => x.Origin == npcId && x.Day == day && x.Kind == kind)) continue;
                    Add(km, new Memory { Day = day, Kind = kind, Text = (affinity > 0 ? "was good to" : "wronged") + " my family: " + who + " — " + text, Weight = affinity * 0.5f, HeardFrom = npcId, Origin = npcId });
                    km.Affinity = Clamp(km.Affinity + affinity * 0.5f, -100f, 100f);
                }
            }
            return mem;
        }

        public void Hearsay(int npcId, int day, string text, float affinity, int from)
        {
            var m = MindOf(npcId);
            // Recorded as second-hand from `from` and never juicy, so SpreadGossip never passes it
            // on. Trust moves by half the affinity: -6 affinity costs 3 trust.
            Add(m, new Memory { Day = day, Kind = "heard", Text = text, Weight = affinity, HeardFrom = from, Origin = from, Juicy = false });
            m.Affinity = Clamp(m.Affinity + affinity, -100f, 100f);
            m.Trust = Clamp(m.Trust + affinity * 0.5f, 0f, 100f);
        }

        public const int MaxMemories = 14;
        /// <summary>
        /// Keeps at most MaxMemories per mind by evicting one entry on overflow, and the newest
        /// entry is never chosen. Score is |Weight|, plus 3 if first-hand, plus Day×0.05; the
        /// lowest score goes, and the earliest one wins a tie. On day 10, a second-hand weight-2
        /// memory scores 2.5 and is evicted before a first-hand weight-1 memory scoring 4.5.
        /// </summary>
        private static void Add(Mind m, Memory mem)
        {
            m.Memories.Add(mem);
            if (m.Memories.Count <= MaxMemories) return;
            int worst = 0; float w = float.MaxValue;
            for (int i = 0; i < m.Memories.Count - 1; i++)
            { var x = m.Memories[i]; var s = Math.Abs(x.Weight) + (x.SecondHand ? 0 : 3) + x.Day * 0.05f; if (s < w) { w = s; worst = i; } }
            m.Memories.RemoveAt(worst);
        }

        public float Nudge(int npcId, int day, float delta)
        {
            var m = MindOf(npcId);
            // A new day resets the gain budget. Any Nudge, even one of zero, also marks the NPC as
            // spoken to today.
            if (m.LastTalkDay != day) { m.MoodGainToday = 0f; m.LastTalkDay = day; }
            // Positive gains share a 6-point daily budget, while losses are never capped. Nudges
            // of 4 and 4 on one day apply 4, then 2, and a third applies 0; the applied amount is
            // returned.
            if (delta > 0) { delta = Math.Min(delta, Math.Max(0f, 6f - m.MoodGainToday)); m.MoodGainToday += delta; }
            m.Affinity = Clamp(m.Affinity + delta, -100f, 100f);
            return delta;
        }

        public List<string> SpreadGossip(int day, Random rng)
        {
            var news = new List<string>();
            // Spreads are collected first and applied after the scan, because applying calls
            // MindOf, which can add to State.Minds while that list is being enumerated. As a
            // result, news heard in this call is only passed on in a later call.
            var spreads = new List<(int target, Memory mem)>();
            foreach (var m in State.Minds)
            {
                var npc = _npcs?.Get(m.NpcId);
                if (npc == null) continue;
                var p = PersonaOf(npc);
                foreach (var mem in m.Memories)
                {
                    // Only juicy memories at most seven days old travel: one from day 3 can spread
                    // on day 10 but not on day 11.
                    if (!mem.Juicy || day - mem.Day > 7) continue;
                    // Stories that are already second-hand are passed on only half the time.
                    if (mem.SecondHand && rng.NextDouble() > 0.5) continue;
                    foreach (var n in Neighbours(m.NpcId))
                    {
                        if (n == mem.Origin) continue;
                        // Each neighbour hears the story with chance 0.12 + 0.35×Gossip, so 0.40
                        // when Gossip is 0.8.
                        if (rng.NextDouble() > 0.12 + 0.35 * p.Gossip) continue;
                        // The copy keeps 0.4 of a first-hand weight or 0.5 of a second-hand one.
                        // It stays juicy only if its source weighed 8 or more. So a -20 event
                        // travels on as -8, then -4, and the -4 copy does not spread.
                        spreads.Add((n, new Memory { Day = mem.Day, Kind = "heard", Juicy = Math.Abs(mem.Weight) >= 8f, HeardFrom = m.NpcId, Origin = mem.Origin,
                            Weight = mem.Weight * (mem.SecondHand ? 0.5f : 0.4f), Text = mem.SecondHand ? StripHeard(mem.Text) : Retell(npc, mem) }));
                    }
                }
            }
            foreach (var s in spreads)
            {
                var tm = MindOf(s.target);
                // Drops a story the target already holds from the same origin and day, comparing
                // both with and without the "heard from" prefix. This also catches a second teller
                // in the same batch, because earlier spreads have already been added.
                if (tm.Memories.Exists(x => x.Origin == s.mem.Origin && x.Day == s.mem.Day
                    && (x.Text == s.mem.Text || StripHeard(x.Text) == s.mem.Text))) continue;
                if (s.target == s.mem.Origin) continue;
                // This prefix is the one StripHeard removes before the story is retold again.
                s.mem.Text = "heard from " + (_npcs?.Get(s.mem.HeardFrom)?.Name ?? "someone") + ": " + s.mem.Text;
                Add(tm, s.mem);
                tm.Affinity = Clamp(tm.Affinity + s.mem.Weight, -100f, 100f);
                news.Add(_npcs?.Get(s.target)?.Name + " heard from " + (_npcs?.Get(s.mem.HeardFrom)?.Name));
            }
            return news;
        }

        private IEnumerable<int> Neighbours(int id)
        {
            foreach (var k in KinOf(id)) yield return k;
            foreach (var f in FriendsOf(id)) yield return f;
        }

        private static string Retell(NPCRecord teller, Memory mem)
        {
            var t = mem.Text;
            if (t.StartsWith("my family: ", StringComparison.Ordinal)) return t;
            // Rewrites the teller's first-person text by replacing " me ", " me." and " my " with
            // the teller's name. Each match needs a leading space, so a word at the very start is
            // left alone. With teller Wang, "cheated me at the fair" becomes "they cheated Wang at
            // the fair".
            return "they " + t.Replace(" me ", " " + teller.Name + " ").Replace(" me.", " " + teller.Name + ".").Replace(" my ", " " + teller.Name + "'s ");
        }

        private static string StripHeard(string t)
        {
            // Removes one "heard from Name: " layer, cutting at the first ": "; text without that
            // prefix comes back unchanged.
            const string p = "heard from "; int i = t.IndexOf(": ", StringComparison.Ordinal);
            return t.StartsWith(p, StringComparison.Ordinal) && i > 0 ? t.Substring(i + 2) : t;
        }

        public void Decay()
        {
            // Each call shrinks affinity by 0.5% and fear by 2% toward zero, and trust is left
            // alone. Affinity 40 falls to about 24 after 100 calls.
            foreach (var m in State.Minds) { m.Affinity *= 0.995f; m.Fear *= 0.98f; }
        }

        public static string Attitude(float affinity) =>
            affinity <= -50 ? "hates you" :
            affinity <= -15 ? "dislikes you" :
            affinity < 15 ? "neutral" :
            affinity < 45 ? "likes you" : "a close friend";

        public (float avg, int known) Reputation()
        {
            float s = 0; int n = 0;
            // Only minds with memories count, so minds created by a lookup or only nudged do not
            // pull the average toward zero. Returns (0, 0) when no mind qualifies.
            foreach (var m in State.Minds) if (m.Memories.Count > 0) { s += m.Affinity; n++; }
            return (n == 0 ? 0 : s / n, n);
        }

        public static string ReputationLabel(float avg, int known)
        {
            // With fewer than three people aware of the player, the average is ignored.
            if (known < 3) return "Nobody knows you yet";
            return avg <= -30 ? "Despised" : avg <= -10 ? "Poorly thought of" : avg < 10 ? "Unremarkable" : avg < 30 ? "Well liked" : "Respected";
        }

        private static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    }

    internal static class Backgrounds
    {
        public static string Pick(NPCRecord r, Random rng)
        {
            // Roles without their own lines fall back to the Townsfolk list. The generator
            // continues from PersonaOf, so the pick repeats just as the persona does.
            var lines = ByRole.TryGetValue(r.Role, out var arr) ? arr : ByRole[NpcRole.Townsfolk];
            return lines[rng.Next(lines.Length)];
        }
        private static readonly Dictionary<NpcRole, string[]> ByRole = new()
        {
            [NpcRole.BunSeller] = new[] { "Has sold buns on this street for twenty years.", "Gets up before dawn to steam the first basket.", "Saves every spare wen for a son's wedding." },
            [NpcRole.NoodleCook] = new[] { "Learned the broth recipe from a Kaifeng cook.", "Owes money to the granary for flour.", "Dreams of opening a proper restaurant." },
            [NpcRole.Innkeeper] = new[] { "Hears every traveller's story and remembers most of them.", "Inherited the inn from an uncle.", "Keeps a cudgel under the counter." },
            [NpcRole.DockForeman] = new[] { "Answers to the grain merchant who owns the barges.", "Used to be a boatman on the Grand Canal.", "Is said to skim a little off the tally." },
            [NpcRole.Porter] = new[] { "Came from a flooded village upriver.", "Supports an old mother.", "Hopes to save enough to marry.", "Gambles away half his pay." },
            [NpcRole.Farmer] = new[] { "Rents a small paddy and owes the landlord half the crop.", "Lost a child to fever last winter.", "Knows every field boundary in the county.", "Has three children to feed." },
            [NpcRole.Monk] = new[] { "Entered the temple as an orphan.", "Copies sutras by lamplight.", "Was a soldier before taking vows." },
            [NpcRole.Shopkeeper] = new[] { "Sells cloth and sundries, and lends money on the side.", "Has a nephew studying for the exams.", "Is feuding with the shop next door." },
            [NpcRole.Constable] = new[] { "Takes small bribes but fears the magistrate.", "Grew up in the west lanes.", "Was a militia man under the baojia rolls." },
            [NpcRole.Townsfolk] = new[] { "Does odd jobs and knows everyone's business.", "Is looking for a husband for a daughter.", "Washes clothes at the river for the rich houses.", "Sells firewood from the hills." },
            [NpcRole.Teacher] = new[] { "Failed the prefectural exam four times and now teaches.", "Runs a small private school for merchants' sons.", "Can recite the Analects backward." },
            [NpcRole.Bookseller] = new[] { "Sells printed classics from Hangzhou and Jianyang.", "Lends books to poor students he believes in." },
            [NpcRole.Clerk] = new[] { "Has copied documents at the yamen for fifteen years.", "Knows which petitions the magistrate reads.", "Takes a 'tea fee' to move a file to the top." },
            [NpcRole.Banker] = new[] { "Runs the counting house and pawn counter his father founded.", "Lends to half the market, and remembers every wen.", "Keeps a pair of hired men for debts that go bad." },
            [NpcRole.Magistrate] = new[] { "A jinshi from the south, posted here three years ago.", "Wants a quiet county and a good report to the capital." },
        };
    }
}
