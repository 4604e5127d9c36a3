/*
 * Runs the player's side of the crime system and feeds the day and hour logic in Justice, keeping
 * all case data in the shared CrimeState reached through Game.Crimes. Each dark deed
 * (pickpocketing, beating, killing, till theft, planting) rolls its odds on _rng, pays any loot
 * into the wallet and calls Commit. Commit opens a case with the player (-1) as culprit, adds the
 * victim as a witness, scans nearby NPC bodies for more witnesses and writes their memories.
 * Update checks for constables about every 0.3 seconds while a warrant is out. Arrest opens the
 * trial modal, whose choices (plead, bribe, trade rank, sentence) clear the warrants and apply a
 * punishment. Whenever evidence changes, RebuildViews syncs the _views scene objects with the
 * evidence still on the scene.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Ancient.Career;
using Ancient.Core;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.Player;
using Ancient.Society;
using Ancient.UI;
using Ancient.World;

namespace Ancient.Crime
{
    /// <summary>The law at work: crimes, witnesses, evidence, arrests and trials.</summary>
    public class LawDirector : MonoBehaviour
    {
        /// <summary>
        /// Every method reaches the clock, NPCs, wallet and social model through this reference,
        /// and Update does nothing while it is null.
        /// </summary>
        public GameManager Game;
        /// <summary>
        /// Passed to Justice as NpcCrime in every context this class builds.
        /// </summary>
        public bool TownCrime = true;

        /// <summary>
        /// Fixed point that NearRiver measures against; anything within 35 units of it counts as at
        /// the river.
        /// </summary>
        public static readonly Vector3 RiverBank = new Vector3(-8f, 0.2f, 40f);

        /// <summary>
        /// Maps an evidence Id to the GameObject drawn for it; an entry can hold a destroyed
        /// object, which RebuildViews replaces.
        /// </summary>
        private readonly Dictionary<int, GameObject> _views = new Dictionary<int, GameObject>();
        /// <summary>
        /// Holds the Ids of constables who have recognised the player, plus "fooled" keys of -1000
        /// minus the Id (constable 12 gives -1012), so both kinds of memory share one set without
        /// clashing with real Ids.
        /// </summary>
        private readonly HashSet<int> _recognisedBy = new HashSet<int>();
        /// <summary>
        /// Starts with a fixed seed of 7 until Setup reseeds it from the world seed and day.
        /// </summary>
        private System.Random _rng = new System.Random(7);
        /// <summary>
        /// Countdown in seconds that Update uses to run the constable check at intervals instead of
        /// every frame.
        /// </summary>
        private float _timer;

        /// <summary>
        /// Shorthand for the shared crime state; every method reads and writes case data through
        /// it.
        /// </summary>
        private CrimeState S { get { return Game.Crimes; } }
        private int Day { get { return Game.Clock.DayIndex; } }

        /// <summary>Called when the town is (re)built: reseed and repaint the scene.</summary>
        public void Setup()
        {
            // The seed depends on world seed and day, so rebuilding the town on the same day
            // repeats the same rolls: world seed 3 on day 10 gives 3*97+10 = 301.
            _rng = new System.Random(Game.WorldSeed * 97 + Day);
            // Recognitions belong to the old scene's constables, so they are dropped along with
            // any chase.
            _recognisedBy.Clear();
            CrimeMenus.ResetDrum();
            // NPC status from crime state is applied first, then TickHour runs for the current
            // hour, the same order JudgeCase uses after a conviction.
            Justice.ApplyNpcStatus(S, Game.Npcs, Day);
            Game.Npcs.TickHour(Day, Game.Clock.Hour);
            // Evidence objects are recreated for the new scene from the crime state.
            RebuildViews();
        }

        /// <summary>Full detection context for day-scale processing.</summary>
        public JusticeContext Context(int day, System.Random rng)
        {
            // PlayerCoins and TakeCoins are lambdas, so Justice reads and spends the wallet as it
            // stands when it calls them; PlayerReputation is read once here.
            return new JusticeContext
            {
                Npcs = Game.Npcs,
                Social = Game.Social,
                Rng = rng,
                Day = day,
                PlayerOffice = Game.Career.Office,
                PlayerReputation = Game.Social.Reputation().Item1,
                PlayerCoins = () => Game.Wallet.Coins,
                TakeCoins = (n) => Game.Wallet.TrySpend(n),
                NpcCrime = TownCrime
            };
        }

        /// <summary>
        /// Runs the law's work at the start of a new day and returns the news it produced.
        /// </summary>
        public List<string> OnDayPassed(int day)
        {
            // A separate generator seeded from world seed and day, so day processing does not
            // depend on how many rolls _rng spent during play: seed 3 on day 10 gives 159 + 61510
            // = 61669.
            var rng = new System.Random(Game.WorldSeed * 53 + day * 6151);
            // The news list from Justice is extended below with worker and restitution lines
            // before it is returned.
            var news = Justice.ProcessDay(S, Context(day, rng));
            // Status is applied after the day's processing and before the worker check, which
            // tests each worker's record with Away(day).
            Justice.ApplyNpcStatus(S, Game.Npcs, day);

            // Workers who are dead or in a cell do not show up to work: they are let go.
            foreach (Worker w in Game.Estate.Workers.ToArray())
            {
                // Workers are looped over as an array copy, so removing one from the live list
                // inside the loop is allowed.
                NPCRecord r = Game.Npcs.Get(w.NpcId);
                if (r != null && r.Away(day))
                {
                    Game.Estate.Workers.Remove(w);
                    // A dead worker gets a farewell line; anyone else who is away is reported as
                    // being in the cells.
                    news.Add(r.Dead ? r.Name + " will not be coming to work again." : r.Name + " is in the yamen cells and can't work for you.");
                }
            }

            // Money the yamen holds for the player is handed back.
            if (S.Restitution > 0)
            {
                // The whole held sum is paid, then the balance is zeroed so the same coins are not
                // paid again the next day.
                Game.Wallet.Earn(S.Restitution);
                news.Add(string.Format("The yamen returns {0} wen to you.", S.Restitution));
                S.Restitution = 0;
            }
            // Day processing can add or change evidence, so the scene objects are resynced.
            RebuildViews();
            return news;
        }

        /// <summary>Called every hour. Bodies left in the open are discovered.</summary>
        public void OnHour(int hour)
        {
            // A body in the open by day, with somebody about:
            foreach (Evidence e in S.Evidence)
            {
                // Only body evidence still lying on the scene can be stumbled upon; hidden bodies
                // are skipped.
                if (e.Kind != "body" || !e.OnScene) continue;
                CrimeCase c = S.Case(e.CaseId);
                // Bodies are found only between 5 and 21 o'clock, and only in cases not yet
                // reported, so each body is reported once.
                if (c == null || c.Status != CaseStatus.Unreported || hour < 5 || hour > 21) continue;
                // The finder is the first NPC in the list who is present today and whose location
                // id equals the body's; no distance check is made inside the location.
                NPCRecord finder = Game.Npcs.All.Find(r => !r.Away(Day) && r.CurrentLocation == e.LocationId);
                if (finder == null) continue;
                // The finder's Id is recorded as the reporter, and the case leaves Unreported, so
                // the next hour's check skips it.
                Justice.MarkReported(c, Day, finder.Id);
                c.Notes.Add(finder.Name + " found the body and ran for the constables.");
                // If the victim record is missing, the town news names "someone".
                Justice.AddNews(S, Day, finder.Name + " found " + (Game.Npcs.Get(c.Victim)?.Name ?? "someone") + " murdered at the " + c.Place + ".");
                // The scream toast reaches the player only within 60 units of the body; the news
                // entry is written either way.
                if (Vector3.Distance(Game.PlayerTransform.position, e.Position) < 60f)
                    Game.Toast("A scream from the " + c.Place + ": " + finder.Name + " has found the body!", 6f);
            }
        }

        /// <summary>
        /// Handles the disguise key every frame and runs the constable check on a 0.3 second
        /// throttle.
        /// </summary>
        private void Update()
        {
            // Nothing happens outside play or before the game and its crime state exist.
            if (Game == null || S == null || !Game.IsPlaying) return;

            // Keyboard.current is null when no keyboard is attached, hence the check; G is ignored
            // while a menu is open.
            var kb = Keyboard.current;
            if (kb != null && kb.gKey.wasPressedThisFrame && !Game.MenuOpen)
                ToggleDisguise();

            // Counts the timer down and leaves while it is still positive, so WatchForWanted runs
            // about every 0.3 seconds.
            if ((_timer -= Time.deltaTime) > 0f) return;
            _timer = 0.3f;
            WatchForWanted();
        }

        /// <summary>
        /// Flips the disguise on or off; it only works once a disguise has been bought.
        /// </summary>
        public void ToggleDisguise()
        {
            // Without the item the state is left unchanged and the player is told where to get
            // one.
            if (!S.HasDisguise)
            {
                Game.Toast("You have no disguise. The fence at the docks sells a bamboo hat and face cloth after dark.", 4f);
                return;
            }
            // The flag is read by WatchForWanted, Commit, ScanWitnesses and the yamen gate check,
            // and Arrest clears it.
            S.Disguised = !S.Disguised;
            Game.Toast(S.Disguised ? "You pull the bamboo hat low and tie the cloth over your face." : "You take off the hat and face cloth.", 4f);
        }

        /// <summary>A posted warrant: officers on the street recognise the player and give chase.</summary>
        private void WatchForWanted()
        {
            // The point constables look at is 1.6 units above the player's feet.
            Vector3 head = Game.PlayerTransform.position + Vector3.up * 1.6f;
            foreach (NPCBody b in Game.Bubble.Bodies)
            {
                // Destroyed Unity bodies test false and are skipped.
                if (!b) continue;
                if (b.Record.Role != NpcRole.Constable) continue;
                // With no warrant, or with a menu open, every constable in the bubble drops the
                // chase; the loop keeps going instead of returning so all of them are cleared.
                if (!S.Wanted || Game.MenuOpen) { b.ChaseTarget = null; continue; }

                float dist = Vector3.Distance(b.transform.position, Game.PlayerTransform.position);
                // Only constables who have not yet recognised the player go through the sight test
                // and the disguise roll; one who has keeps chasing without needing sight until the
                // player is more than 40 units away.
                if (!_recognisedBy.Contains(b.Record.Id))
                {
                    // A separate key remembers an officer whom the disguise has fooled.
                    int memory = -1000 - b.Record.Id;
                    // Spotting needs line of sight and a distance under 80% of the hour's sight
                    // range; a range of 30 gives a cutoff of 24 units.
                    if (dist > Justice.SightRange(Game.Clock.Hour) * 0.8f || !LineOfSight(b, head))
                    {
                        // Out of sight and more than 40 units off, a fooled constable forgets, so
                        // a later sighting rolls again.
                        if (dist > 40f) _recognisedBy.Remove(memory);
                        continue;
                    }
                    if (S.Disguised)
                    {
                        // Once fooled, an officer stays fooled until you are well away.
                        if (_recognisedBy.Contains(memory)) continue;
                        // Each disguised first sighting has an 80% chance to fool. Remembering the
                        // result stops a re-roll every 0.3 s tick; without it, ten ticks would
                        // give 1 - 0.8^10, about 89%, chance of being seen through.
                        if (_rng.NextDouble() < 0.8) { _recognisedBy.Add(memory); continue; }
                    }
                    // Recognition replaces any fooled memory, and the shout is toasted once
                    // because the Id now skips this block.
                    _recognisedBy.Remove(memory);
                    _recognisedBy.Add(b.Record.Id);
                    Game.Toast("Constable " + b.Record.Name + " shouts: \"You there! Stop in the name of the yamen!\" Run, or bribe him (F).", 6f);
                }
                // Set on every tick, so a constable whose target was cleared elsewhere picks the
                // chase up again.
                b.ChaseTarget = Game.PlayerTransform;
                // Within 1.8 units the constable catches the player. The method returns because
                // Arrest clears every chase and recognition and opens the trial.
                if (dist < 1.8f)
                {
                    Arrest(b.Record.Name + " seizes you by the collar.");
                    return;
                }
                // More than 40 units away the constable gives up and forgets, so meeting him again
                // needs a fresh sight check and roll.
                if (dist > 40f) { b.ChaseTarget = null; _recognisedBy.Remove(b.Record.Id); }
            }

            // Walking up to the yamen doors in daylight with a warrant out:
            if (S.Wanted && !Game.MenuOpen && Vector3.Distance(Game.PlayerTransform.position, TownBuilder.YamenFront) < 6f)
            {
                // At the yamen front (within 6 units) with a warrant out, the gate arrest applies
                // only from 8 to 16 o'clock and only without the disguise.
                int hour = Game.Clock.Hour;
                if (hour >= 8 && hour < 17 && !S.Disguised)
                    Arrest("The yamen runners recognise you at the gate.");
            }
        }

        /// <summary>
        /// True when nothing solid lies between the body's eye and the target point.
        /// </summary>
        private bool LineOfSight(NPCBody b, Vector3 target)
        {
            // The eye sits 1.6 units above the body's position, matching the player head height
            // WatchForWanted uses.
            Vector3 from = b.transform.position + Vector3.up * 1.6f;
            Vector3 d = target - from;
            float dist = d.magnitude;
            // The ray checks every layer, ignores triggers and stops 0.4 units short of the
            // target, so whatever stands at the target point itself is not counted.
            RaycastHit[] hits = Physics.RaycastAll(from, d / dist, dist - 0.4f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                // Hits on NPC bodies or on the player's controller do not block sight; the first
                // hit on anything else does.
                if (!h.collider.GetComponentInParent<NPCBody>() && !h.collider.GetComponentInParent<FirstPersonController>())
                    return false; // something solid in between
            }
            return true;
        }

        /// <summary>Which named place is the player standing in or nearest?</summary>
        public string LocationAt(Vector3 p)
        {
            // Picks the place with the smallest value of centre distance minus radius. The value
            // is negative inside a place, so being deep in a large place beats being near a small
            // one: 10 from a centre with radius 15 gives -5, which beats 3 from a centre with
            // radius 2, giving 1.
            WorldLocation best = null;
            float bd = float.MaxValue;
            foreach (WorldLocation l in Game.Locations.All)
            {
                float d = Vector3.Distance(l.Center, p) - l.Radius;
                if (d < bd) { bd = d; best = l; }
            }
            // With no locations, or a best one without an Id, the fallback id "market_street" is
            // used.
            return (best != null ? best.Id : null) ?? "market_street";
        }

        private string PlaceName(string loc)
        {
            WorldLocation l = Game.Locations.Get(loc);
            // Always lowercased for use in sentences; an unknown id gives "market street".
            return ((l != null ? l.Name : null) ?? "market street").ToLower();
        }

        /// <summary>An innocent commoner, for a mistaken identification.</summary>
        private int Lookalike(int except)
        {
            // Only present porters, townsfolk and farmers other than the witness can be wrongly
            // named.
            var pool = Game.Npcs.All.FindAll(r => r.Id != except && !r.Away(Day)
                && (r.Role == NpcRole.Porter || r.Role == NpcRole.Townsfolk || r.Role == NpcRole.Farmer));
            // Returns -2 when nobody fits, the same value Commit passes as victim when there is
            // none.
            return pool.Count > 0 ? pool[_rng.Next(pool.Count)].Id : -2;
        }

        // --------------------------------------------------------------- witnesses

        /// <summary>Records the crime and the player as its culprit, then lets witnesses see (or not see) it.</summary>
        public CrimeCase Commit(CrimeKind kind, NPCRecord victim, int loot, Vector3 at, bool victimAware, float victimCertainty, out string seen)
        {
            // Minute of the day, taken from the running total of clock minutes.
            int minute = (int)(Game.Clock.TotalMinutes % GameClock.MinutesPerDay);
            string loc = LocationAt(at);
            // Culprit -1 is the player, as JudgeCase's playerDid test shows; the disguise flag at
            // the moment of the crime goes into the case.
            var c = Justice.Open(S, kind, -1, victim != null ? victim.Id : -2, Day, minute,
                                 loc, PlaceName(loc), loot, S.Disguised);
            c.VictimAware = victimAware;

            // The victim or mark knows.
            if (victim != null && victimAware && !victim.Dead)
            {
                // Victim certainty is scaled by the hour's light, floored at 0.5, and cut to 40%
                // in disguise: 0.95 in dim light under disguise gives 0.95*0.5*0.4 = 0.19.
                float cert = Mathf.Clamp01(victimCertainty * Mathf.Max(0.5f, Justice.Light(Game.Clock.Hour)) * (S.Disguised ? 0.4f : 1f));
                // The lookalike is passed as a lambda, so Justice can pick one when the
                // identification goes wrong, and no pick is made otherwise.
                Justice.AddWitness(c, victim.Id, cert, Justice.Identify(cert, -1, _rng, () => Lookalike(victim.Id)));
            }

            // So does anyone else in earshot or sight.
            seen = ScanWitnesses(c, victim, noisy: kind == CrimeKind.Assault || kind == CrimeKind.Robbery || kind == CrimeKind.Murder, 1f);
            // Memories are written after the scan so that both the victim and every bystander
            // found are included.
            RememberCrime(c, victim);
            return c;
        }

        /// <summary>NPCs near the player right now look across and see, recognise or miss the crime.</summary>
        public string ScanWitnesses(CrimeCase c, NPCRecord victim, bool noisy, float factor)
        {
            // Looks from every living body in the bubble toward the player. It adds a witness
            // report for each one that sees enough and returns a one-sentence summary.
            int hour = Game.Clock.Hour;
            // Noisy crimes carry 30% farther than the hour's sight range.
            float range = Justice.SightRange(hour) * (noisy ? 1.3f : 1f);
            float light = Justice.Light(hour);
            // The target point is 1.5 units up here, a little lower than the 1.6 the constable
            // check uses.
            Vector3 head = Game.PlayerTransform.position + Vector3.up * 1.5f;
            var names = new List<string>();
            int glimpses = 0;

            foreach (NPCBody b in Game.Bubble.Bodies)
            {
                if (!b) continue;
                // The caller adds the victim's report itself, so scanning the victim here would
                // add a second one.
                if (victim != null && b.Record.Id == victim.Id) continue; // dealt with separately
                if (b.Record.Dead) continue;
                // The body whose Id is Game.Enemies.Guard never counts as a witness.
                if (Game.Enemies != null && b.Record.Id == Game.Enemies.Guard) continue;

                float dist = Vector3.Distance(b.transform.position, Game.PlayerTransform.position);
                if (dist > range) continue;
                if (!LineOfSight(b, head)) continue;

                Vector3 toPlayer = (Game.PlayerTransform.position - b.transform.position).normalized;
                // A quiet crime is seen only by someone facing within about 78 degrees of the
                // player (dot above 0.2); a noisy one draws every head.
                bool facing = noisy || Vector3.Dot(b.transform.forward, toPlayer) > 0.2f;
                // factor is 1 for the crime itself, 0.8 when a body is dragged off and 0.6 for
                // other evidence, as the callers show.
                float cert = Justice.Certainty(dist, range, light, S.Disguised, facing) * factor;
                // Certainty below 0.08 leaves no report at all.
                if (cert < 0.08f) continue;

                // Whether the witness was seen clearly is judged on the Certainty stored in the
                // returned report.
                WitnessReport r = Justice.AddWitness(c, b.Record.Id, cert, Justice.Identify(cert, -1, _rng, () => Lookalike(b.Record.Id)));
                if (r.Certainty >= 0.5f) names.Add(b.Record.Name);
                else glimpses++;
            }

            // Two clear witnesses and three glimpses read "A, B saw you clearly, and 3 more caught
            // a glimpse."; glimpses alone read "1 person caught a glimpse.".
            if (names.Count == 0 && glimpses == 0) return "Nobody saw you.";
            var sb = new System.Text.StringBuilder();
            if (names.Count > 0) sb.Append(names.Count == 1 ? names[0] + " saw you clearly" : string.Join(", ", names) + " saw you clearly");
            if (glimpses > 0)
                sb.Append(names.Count > 0 ? string.Format(", and {0} more caught a glimpse", glimpses)
                                          : string.Format("{0} {1} caught a glimpse", glimpses, glimpses == 1 ? "person" : "people"));
            return sb.Append('.').ToString();
        }

        /// <summary>Being seen doing something dark changes how people feel about the doer.</summary>
        private void RememberCrime(CrimeCase c, NPCRecord victim)
        {
            // Bystander memories name the victim, or "someone" when there is none.
            string victimName = victim != null ? victim.Name : null;
            if (victimName == null) victimName = "someone";
            // Severity of the memory by kind: murder 40, robbery 28, assault 22, and 12 for
            // anything else such as theft.
            float hit = c.Kind == CrimeKind.Murder ? 40f : c.Kind == CrimeKind.Robbery ? 28f : c.Kind == CrimeKind.Assault ? 22f : 12f;
            // Only violent kinds stir anger, at 80% of the hit, so a robbery gives 22.4.
            float anger = c.Kind == CrimeKind.Murder || c.Kind == CrimeKind.Robbery || c.Kind == CrimeKind.Assault ? hit * 0.8f : 0f;

            foreach (WitnessReport r in c.Witnesses)
            {
                // Only NPC witnesses who name the player are affected; misidentifications and the
                // player's own entries (Id -1) are skipped.
                if (r.Accuses != -1 || r.NpcId < 0) continue;
                if (victim != null && r.NpcId == victim.Id)
                {
                    string how = c.Kind == CrimeKind.Pickpocket ? "tried to pick my pocket"
                        : c.Kind == CrimeKind.TillTheft ? "stole from my till"
                        : c.Kind == CrimeKind.Robbery ? "beat and robbed me" : c.Kind == CrimeKind.Murder ? "tried to kill me" : "beat me";
                    // The victim takes 1.4 times the hit (a robbery gives -39.2) plus a fixed -30
                    // and full anger.
                    Game.Social.Remember(r.NpcId, Day, "crime", how, -hit * 1.4f, -30f, anger, true, true);
                }
                else
                    Game.Social.Remember(r.NpcId, Day, "crime", "I saw them " + Justice.Verb(c.Kind) + " " + victimName,
                        -hit * 0.6f, -15f, anger * 0.6f, true, false);
            }
        }

        // --------------------------------------------------------------- crimes

        public string DarkPromptFor(NPCBody b)
        {
            // An official who isn't wanted has no dark business with a constable.
            if (Game.Career.Office != Office.None && b.Record.Role == NpcRole.Constable && !S.Wanted)
                return null;
            // A wanted player facing a constable is offered a bribe; every other case leads to the
            // dark deeds menu.
            return S.Wanted && b.Record.Role == NpcRole.Constable ? "F: Bribe the constable" : "F: Dark deeds";
        }
        /// <summary>
        /// The menu is built through a lambda, so it is made when the game opens it.
        /// </summary>
        public void OpenDarkMenu(NPCBody b) { Game.OpenMenu(() => CrimeMenus.DarkDeeds(Game, b)); }

        /// <summary>A witness still able to testify against the player in an open case.</summary>
        public WitnessReport WitnessAgainstYou(int npcId, out CrimeCase c)
        {
            // Returns the first open player case in which this NPC still accuses the player and
            // has not been silenced, handing that case out through c; both are null when there is
            // none.
            foreach (CrimeCase k in S.Cases)
            {
                if (k.Culprit != -1 || !k.Open) continue;
                WitnessReport r = k.Witnesses.Find(x => x.NpcId == npcId && x.Accuses == -1 && !x.Silenced);
                if (r != null) { c = k; return r; }
            }
            c = null;
            return null;
        }

        /// <summary>
        /// True when the player is in the half-space behind the NPC's facing (dot below zero).
        /// </summary>
        private bool Behind(NPCBody b)
        {
            return Vector3.Dot(b.transform.forward, (Game.PlayerTransform.position - b.transform.position).normalized) < 0f;
        }
        /// <summary>
        /// Night runs from 20:00 up to just before 05:00.
        /// </summary>
        private bool Night { get { int h = Game.Clock.Hour; return h < 5 || h >= 20; } }

        public void Pickpocket(NPCBody b)
        {
            // A successful lift pays a purse once per NPC per day; a failed one has the mark raise
            // the cry, and a constable mark arrests on the spot.
            Game.CloseMenu();
            NPCRecord r = b.Record;
            // 0.5, plus 0.25 from behind, plus 0.1 at night, minus 0.25 against a constable,
            // clamped to 0.1..0.9; a constable robbed from behind at night gives 0.6.
            float chance = Mathf.Clamp(0.5f + (Behind(b) ? 0.25f : 0f) + (Night ? 0.1f : 0f)
                                            - (r.Role == NpcRole.Constable ? 0.25f : 0f), 0.1f, 0.9f);
            if (_rng.NextDouble() < chance)
            {
                // Fleece allows one full purse per NPC per day; a second lift the same day yields
                // 0 to 2 wen.
                int loot = Fleece(r.Id) ? Justice.Purse(r.Role, _rng) : _rng.Next(3);
                Game.Wallet.Earn(loot);
                string seen;
                // A clean lift leaves the mark unaware, so only bystanders can be witnesses.
                CrimeCase c = Commit(CrimeKind.Pickpocket, r, loot, Game.PlayerTransform.position, false, 0f, out seen);
                string extra = "";
                // A 25% chance of also taking a keepsake worth 40 to 89 wen, tied to this case as
                // stolen goods.
                if (_rng.NextDouble() < 0.25)
                {
                    var item = new HotItem { Id = S.NextId++, Name = r.Name + "'s " + Justice.Keepsake(_rng), CaseId = c.Id, Value = 40 + _rng.Next(50) };
                    S.Items.Add(item);
                    extra = " and " + item.Name;
                }
                Game.Toast(string.Format("Your fingers find {0}'s purse: +{1} wen{2}. {3}", r.Name, loot, extra, seen), 7f);
            }
            else
            {
                string seen;
                // A fumble is still a crime: the aware mark is added with base certainty 0.95 and
                // no loot.
                CrimeCase c = Commit(CrimeKind.Pickpocket, r, 0, Game.PlayerTransform.position, true, 0.95f, out seen);
                Game.Toast(r.Name + " catches your wrist! \"Thief! THIEF!\" " + seen, 7f);
                // A constable mark turns the failure into an immediate conviction and arrest.
                if (r.Role == NpcRole.Constable) CaughtInTheAct(c, r);
            }
        }

        public void Beat(NPCBody b, bool rob)
        {
            // Time passes and wounds are dealt before the case is opened; a loss or a plain
            // beating is recorded as assault.
            Game.CloseMenu();
            NPCRecord r = b.Record;
            float baseOdds = 0.75f;
            // 0.75, minus 0.2 against men aged 18 to 44, plus 0.15 against anyone over 55, minus
            // 0.45 against a constable; a 30-year-old male constable gives 0.1.
            float chance = baseOdds
                         - (r.Male && r.Age >= 18 && r.Age < 45 ? 0.2f : 0f)
                         + (r.Age > 55 ? 0.15f : 0f)
                         - (r.Role == NpcRole.Constable ? 0.45f : 0f);
            // Lerp clamps its input, so full health keeps the odds and 50 health cuts them to 85%.
            chance *= Mathf.Lerp(0.7f, 1f, Game.Needs.Health / 100f); // a wounded attacker fights worse
            Game.PassTime(10, 6f);
            bool win = _rng.NextDouble() < chance;
            // A win costs 3 to 10 health, a loss 12 to 25.
            Game.Needs.Hurt(win ? 3 + _rng.Next(8) : 12 + _rng.Next(14), "a street brawl");
            // If the wounds end the game, no case is opened.
            if (Game.State == GameState.GameOver) return;

            // Only a won robbery pays: one and a half purses by integer division (a purse of 11
            // gives 16), or 0 to 2 wen if that NPC was fleeced earlier today.
            int loot = win && rob ? (Fleece(r.Id) ? Justice.Purse(r.Role, _rng) * 3 / 2 : _rng.Next(3)) : 0;
            CrimeKind kind = rob && win ? CrimeKind.Robbery : CrimeKind.Assault;
            string seen;
            // The case is opened whether the fight is won or lost.
            CrimeCase c = Commit(kind, r, loot, Game.PlayerTransform.position, true, 0.95f, out seen);
            // A fight leaves signs either way.
            Justice.AddEvidence(S, c, "struggle", "signs of a struggle", c.LocationId,
                                Ground(Game.PlayerTransform.position + Game.PlayerTransform.forward * 0.8f), -2, 0f, false);
            if (_rng.NextDouble() < 0.3) // a torn strip of cloth may stay behind
                Justice.AddEvidence(S, c, "cloth", "a torn strip of hemp cloth", c.LocationId,
                    Ground(Game.PlayerTransform.position + Game.PlayerTransform.right * 0.6f), -1, 0.35f, false);
            // The new evidence is drawn straight away.
            RebuildViews();

            if (win)
            {
                Game.Wallet.Earn(loot);
                string extra = "";
                // A won robbery has a 40% chance of a keepsake as well.
                if (rob && _rng.NextDouble() < 0.4)
                {
                    var item = new HotItem { Id = S.NextId++, Name = r.Name + "'s " + Justice.Keepsake(_rng), CaseId = c.Id, Value = 40 + _rng.Next(50) };
                    S.Items.Add(item);
                    extra = " and " + item.Name;
                }
                Game.Toast(rob
                    ? string.Format("You knock {0} down and tear the purse from their belt: +{1} wen{2}. {3}", r.Name, loot, extra, seen)
                    : "You beat " + r.Name + " until they cower. " + seen, 8f);
            }
            else
            {
                Game.Toast(r.Name + " fights back hard and you come off worse. " + seen, 7f);
                // Losing to a constable means being taken in the act.
                if (r.Role == NpcRole.Constable) CaughtInTheAct(c, r);
            }
        }

        public void Kill(NPCBody b)
        {
            // A success kills the NPC, leaves a body and makes a murder case; a failure makes an
            // assault case with raised severity.
            Game.CloseMenu();
            NPCRecord r = b.Record;
            bool knife = S.HasKnife;
            // 0.9 with a knife or 0.5 without, minus 0.4 against a constable, minus 0.15 unarmed
            // against a man under 45; unarmed against a young male constable gives -0.05, which no
            // roll can beat.
            float chance = (knife ? 0.9f : 0.5f) - (r.Role == NpcRole.Constable ? 0.4f : 0f) - (r.Male && r.Age < 45 && !knife ? 0.15f : 0f);
            Game.PassTime(5, 8f);
            // The position is taken now, because the body is removed from the bubble on success.
            Vector3 at = b.transform.position;

            if (_rng.NextDouble() >= chance)
            {
                // A failed attempt costs 10 to 24 health, and the method stops if that ends the
                // game.
                Game.Needs.Hurt(10 + _rng.Next(15), "a fight to the death");
                if (Game.State == GameState.GameOver) return;
                string seen;
                // Base victim certainty is 1 because the victim faced the attacker.
                CrimeCase attempted = Commit(CrimeKind.Assault, r, 0, at, true, 1f, out seen);
                attempted.Severity = 4; // attempted murder weighs heavier than a brawl
                Game.Toast(r.Name + " twists free and flees, screaming murder! " + seen, 8f);
                if (r.Role == NpcRole.Constable) CaughtInTheAct(attempted, r);
                return;
            }

            // The NPC is marked dead and removed from both the world and the bubble before Commit,
            // so the scan runs without the victim's body.
            S.Gone.Add(new GoneNpc { NpcId = r.Id, Reason = "murdered", Day = Day });
            r.Dead = true;
            r.CurrentLocation = null;
            Game.Bubble.Remove(r.Id);
            string witnessed;
            CrimeCase c = Commit(CrimeKind.Murder, r, 0, at, false, 0f, out witnessed);
            // This body evidence is what OnHour looks for when townsfolk come across the scene.
            Justice.AddEvidence(S, c, "body", "the body of " + r.Name, c.LocationId, Ground(at), -2, 0f, false);
            if (knife)
                Justice.AddEvidence(S, c, "blood", "a pool of blood", c.LocationId, Ground(at + Vector3.right * 0.5f), -2, 0f, false);
            if (_rng.NextDouble() < 0.35) // a sandal may come off in the struggle and stay on the scene
                Justice.AddEvidence(S, c, "cloth", "a straw sandal that came off in the struggle",
                    c.LocationId, Ground(at + Vector3.forward * 0.7f), -1, 0.4f, false);
            // With a knife the player also carries a bloody weapon worth 0, which Fence would take
            // for 1 wen.
            if (knife) S.Items.Add(new HotItem { Id = S.NextId++, Name = "bloody knife", CaseId = c.Id, Value = 0, Weapon = true });
            // A murdered worker is taken off the estate at once instead of waiting for the day
            // check.
            Worker w = Game.Estate.WorkerFor(r.Id);
            if (w != null) Game.Estate.Workers.Remove(w);
            RebuildViews();
            Game.Toast(r.Name + " is dead. " + witnessed + " The body lies where it fell. (E on it to hide it in the river.)", 9f);
        }

        /// <summary>
        /// Hides one of the player's stolen items on an NPC; a failure only costs goodwill.
        /// </summary>
        public void Plant(NPCBody b, HotItem item)
        {
            Game.CloseMenu();
            NPCRecord r = b.Record;
            // 0.5, plus 0.25 from behind, plus 0.05 at night, with no clamp, so the best case is
            // 0.8.
            float chance = 0.5f + (Behind(b) ? 0.25f : 0f) + (Night ? 0.05f : 0f);
            if (_rng.NextDouble() < chance)
            {
                // The item stays in the crime state's list, now marked as carried by the NPC.
                item.CarriedBy = r.Id; // it now travels with them: only a search can find it
                Game.Toast("You slip the " + item.Name + " among " + r.Name + "'s things. Nobody noticed.", 6f);
            }
            else
            {
                // A caught attempt opens no case; the NPC remembers it and the item remains the
                // player's.
                Game.Social.Remember(r.Id, Day, "caught", "tried to slip something into my things", -20f, -20f, 0f, true, false);
                Game.Toast(r.Name + " turns and catches your hand in their bag. \"What are you doing?!\" You keep the " + item.Name + ".", 6f);
            }
        }

        // --------------------------------------------------------------- witnesses

        public void Hush(NPCBody b, CrimeCase c, WitnessReport w)
        {
            // Offers a price for silence, paid up front and refunded if refused; a refusal reports
            // the case.
            Game.CloseMenu();
            NPCRecord r = b.Record;
            Persona ps = Game.Social.PersonaOf(r);
            // The price comes from the case's severity and the witness's persona.
            int price = Justice.HushPrice(c.Severity, ps);
            if (!Game.Wallet.TrySpend(price)) { Game.Toast(string.Format("You don't have {0} wen.", price), 4f); return; }

            // The witness counts as kin when a family tie links them to the victim, and the
            // victim's own refusal is weighed through the third argument.
            bool kin = c.Victim >= 0 && Game.Social.TieLabel(r.Id, c.Victim) == "family";
            if (_rng.NextDouble() < Justice.HushChance(ps, kin, r.Id == c.Victim))
            {
                // A silenced report is skipped by WitnessAgainstYou and counts no more against the
                // player.
                w.Silenced = true;
                Game.Social.Remember(r.Id, Day, "hush", string.Format("paid me {0} wen to forget what I saw", price), 4f, 0f, 5f, false, false);
                Game.Toast(string.Format("{0} weighs the {1} wen and tucks it away. \"I didn't see anything.\"", r.Name, price), 6f);
            }
            else
            {
                // The coins come back on refusal, so only a successful hush costs money.
                Game.Wallet.Earn(price);
                Game.Social.Remember(r.Id, Day, "hush", "tried to buy my silence", -12f, -15f, 0f, true, false);
                // The witness is marked as having reported, and the case is reported with them as
                // the source.
                w.Reported = true;
                Justice.MarkReported(c, Day, r.Id);
                Game.Toast(r.Name + " pushes the coins back at you. \"Keep your filthy money. The magistrate will hear of this.\"", 7f);
            }
        }

        public void Threaten(NPCBody b, CrimeCase c, WitnessReport w)
        {
            // Intimidation costs nothing; success silences the witness, failure sends them to the
            // yamen.
            Game.CloseMenu();
            NPCRecord r = b.Record;
            Mind m = Game.Social.MindOf(r.Id);
            // The odds come from the witness's persona and current state of mind.
            if (_rng.NextDouble() < Justice.ThreatChance(Game.Social.PersonaOf(r), m))
            {
                w.Silenced = true;
                // Even a silenced witness keeps a bitter memory with high anger.
                Game.Social.Remember(r.Id, Day, "threat", "threatened me to keep my mouth shut", -18f, -20f, 35f, false, false);
                Game.Toast(r.Name + " goes pale and nods quickly. They won't talk.", 6f);
            }
            else
            {
                Game.Social.Remember(r.Id, Day, "threat", "threatened me, as if I'd keep quiet for a thug", -25f, -25f, 10f, true, false);
                w.Reported = true;
                Justice.MarkReported(c, Day, r.Id);
                Game.Toast(r.Name + " spits at your feet. \"Threaten me? I'm going straight to the yamen.\"", 7f);
            }
        }

        /// <summary>
        /// Pays a constable to drop every open warrant; a refused bribe becomes a crime of its own
        /// and an arrest.
        /// </summary>
        public void BribeConstable(NPCBody b)
        {
            Game.CloseMenu();
            NPCRecord r = b.Record;
            // The price follows the gravest warrant, at least severity 1.
            int severity = MaxWarrantSeverity();
            int price = Justice.ConstableBribe(severity);
            if (!Game.Wallet.TrySpend(price)) { Game.Toast(string.Format("\"{0} wen, or you come with me.\" You don't have it.", price), 4f); return; }
            // 0.2 plus 0.7 times greed, minus 0.08 per severity point, clamped to 0..1; greed 0.5
            // at severity 3 gives 0.31.
            float chance = Mathf.Clamp01(0.2f + 0.7f * Game.Social.PersonaOf(r).Greed - 0.08f * severity);
            if (_rng.NextDouble() < chance)
            {
                // Every warranted case is marked bought off and dropped to Unsolved before the
                // list is emptied.
                foreach (int cid in S.Warrants)
                {
                    CrimeCase c = S.Case(cid); if (c == null) continue;
                    c.BoughtOff = true; c.Status = CaseStatus.Unsolved;
                }
                S.Warrants.Clear();
                // All chases and recognitions end, so no constable keeps hunting a player who is
                // no longer wanted.
                foreach (NPCBody x in Game.Bubble.Bodies) if (x) x.ChaseTarget = null;
                _recognisedBy.Clear();
                Game.Toast(string.Format("{0} pockets the {1} wen. \"The warrant? Must have fallen in the river.\" You are no longer wanted.", r.Name, price), 8f);
            }
            else
            {
                // A refusal keeps the coins and opens a bribery case in which the constable is the
                // victim and the bribe is the loot.
                CrimeCase c = Justice.Open(S, CrimeKind.Bribery, -1, r.Id, Day, 0, "yamen", "county yamen", price, S.Disguised);
                // The constable is a fully certain witness naming the player and has already
                // testified.
                Justice.AddWitness(c, r.Id, 1f, -1).Testified = true;
                c.VictimAware = true;
                Justice.MarkReported(c, Day, r.Id);
                // Convicted at once, then arrested, which opens the trial.
                Justice.Convict(S, c, -1, Context(Day, _rng), null, false);
                Arrest(string.Format("{0} takes your {1} wen as evidence and claps you in irons.", r.Name, price));
            }
        }

        /// <summary>Caught doing the deed by the law itself: everything the constable's eye can see counts.</summary>
        private void CaughtInTheAct(CrimeCase c, NPCRecord constable)
        {
            // The constable becomes the reporter, and his report counts as testimony before the
            // immediate conviction and arrest.
            Justice.MarkReported(c, Day, constable.Id);
            foreach (WitnessReport w in c.Witnesses)
                if (w.NpcId == constable.Id) w.Testified = true;
            Justice.Convict(S, c, -1, Context(Day, _rng), null, false);
            Arrest(constable.Name + " wrestles you to the ground.");
        }

        // --------------------------------------------------------------- theft from people

        /// <summary>Each purse or till can be emptied once per day.</summary>
        private bool Fleece(int key)
        {
            // The record of fleeced keys resets the first time it is checked on a new day.
            if (S.FleecedDay != Day) { S.FleecedDay = Day; S.Fleeced.Clear(); }
            // Keys are NPC Ids for purses and -100 minus the seller role for tills, so a role with
            // value 5 uses -105 and never collides with an NPC Id.
            if (S.Fleeced.Contains(key)) return false;
            S.Fleeced.Add(key);
            return true;
        }

        private int MaxWarrantSeverity()
        {
            // Starts at 1, so with no warrants the bribe is still priced at severity 1.
            int m = 1;
            foreach (int cid in S.Warrants) { CrimeCase c = S.Case(cid); if (c != null) m = Math.Max(m, c.Severity); }
            return m;
        }

        // --------------------------------------------------------------- shops

        /// <summary>What pressing F at a counter does: a quick grab while a stall is open, otherwise a break-in.</summary>
        public string TillPrompt(string shop, int open, int close)
        {
            int h = Game.Clock.Hour;
            // Outside opening hours (hour before open, or at or after close) the prompt offers the
            // slow break-in.
            return h < open || h >= close ? "F: Break into the " + shop + " (30 min)" : "F: Snatch coins from the " + shop + " till";
        }

        /// <summary>Steals from a shop's till: a quick grab while it is open, a break-in while it is closed.</summary>
        public void StealTill(string shop, NpcRole sellerRole, int open, int close, Vector3 at)
        {
            // The seller is the first living NPC with the shop's role and may be null, in which
            // case the case has no victim.
            NPCRecord seller = Game.Npcs.All.Find(r => r.Role == sellerRole && !r.Dead);
            int h = Game.Clock.Hour;
            if (h >= open && h < close)
            {
                NPCBody present = seller != null ? Game.Bubble.BodyOf(seller.Id) : null;
                // While open, a seller whose body is within 6 units of the till stops the grab 45%
                // of the time.
                if (present != null && Vector3.Distance(present.transform.position, at) < 6f && _rng.NextDouble() < 0.45)
                {
                    // A stopped grab still opens a till theft case with no loot, and the seller is
                    // an aware witness.
                    Commit(CrimeKind.TillTheft, seller, 0, at, true, 0.95f, out string watched);
                    Game.Toast(seller.Name + " slaps your hand away from the till. \"Thief!\" " + watched, 7f);
                    return;
                }
                // The first grab each day at that kind of shop takes 5 plus a roll (banker 5..94,
                // bookseller 5..44, others 5..24); later ones take 0 to 2.
                int grab = Fleece(-100 - (int)sellerRole) ? 5 + _rng.Next(sellerRole == NpcRole.Banker ? 90 : sellerRole == NpcRole.Bookseller ? 40 : 20) : _rng.Next(3);
                Game.Wallet.Earn(grab);
                Commit(CrimeKind.TillTheft, seller, grab, at, false, 0f, out string seen);
                Game.Toast(string.Format("You scoop {0} wen from the {1} till. {2}", grab, shop, seen), 7f);
                return;
            }

            // Closed: break in. Slow, loud, and marks left behind.
            Game.PassTime(30, 5f);
            // A break-in takes more: banker 60..299, bookseller 15..84, others 15..54, or 0 to 3
            // if that till was already emptied today.
            int loot = Fleece(-100 - (int)sellerRole) ? (sellerRole == NpcRole.Banker ? 60 : 15) + _rng.Next(sellerRole == NpcRole.Banker ? 240 : sellerRole == NpcRole.Bookseller ? 70 : 40) : _rng.Next(4);
            Game.Wallet.Earn(loot);
            // The shop was closed, so nobody is aware of it as a victim.
            CrimeCase c = Commit(CrimeKind.TillTheft, seller, loot, at, false, 0f, out string how);
            // The shutter always shows pry marks; footprints are left behind 35% of the time.
            Justice.AddEvidence(S, c, "prymarks", "pry marks on the shutter", c.LocationId, Ground(at), -2, 0f, false);
            if (_rng.NextDouble() < 0.35)
                Justice.AddEvidence(S, c, "footprints", "muddy footprints", c.LocationId, Ground(at - Game.PlayerTransform.forward * 1.2f), -1, 0.25f, false);
            RebuildViews();
            Game.Toast(string.Format("You prise open the shutter of the {0} and take {1} wen from the cash box. {2}", shop, loot, how), 7f);
        }

        // --------------------------------------------------------------- evidence

        public string EvidencePrompt(Evidence e)
        {
            // The hours shown match CleanUp's time cost: 1 near the river, 2 elsewhere. The label
            // is stripped back to the bare name.
            if (e.Kind == "body") return string.Format("E: Drag {0}'s body into the river ({1} h)", e.Label.Replace("the body of ", ""), NearRiver(e.Position) ? 1 : 2);
            // Struggle marks have no prompt, so they cannot be cleaned up.
            if (e.Kind == "struggle") return null;
            return "E: Get rid of " + e.Label + " (20 min)";
        }

        public string EvidenceDarkPrompt(Evidence e)
        {
            // A body can be searched only once.
            if (e.Kind != "body" || e.Searched) return null;
            return "F: Search the body";
        }

        /// <summary>
        /// Shared by the prompts, CleanUp and AtRiver, with a 35 unit radius around RiverBank.
        /// </summary>
        private static bool NearRiver(Vector3 p) { return Vector3.Distance(p, RiverBank) < 35f; }

        public void CleanUp(Evidence e)
        {
            // The case can be missing; the evidence is still removed, but then no witnesses are
            // scanned.
            CrimeCase c = S.Case(e.CaseId);
            if (e.Kind == "body")
            {
                // 60 minutes near the river, 120 elsewhere, and nothing more happens if the game
                // ends meanwhile.
                Game.PassTime(NearRiver(e.Position) ? 60 : 120, 15f);
                if (Game.State == GameState.GameOver) return;
                // Taking the body off the scene stops OnHour from finding it, and RebuildViews
                // removes it from the scene.
                e.OnScene = false;
                if (c != null) c.BodyHidden = true;
                // Dragging a body is treated as noisy at 80% certainty, so anyone in view may
                // become a new witness to the same case.
                string seen = c != null ? ScanWitnesses(c, null, true, 0.8f) : "";
                RebuildViews();
                Game.Toast("You drag the body to the river and let the current take it. " + seen, 8f);
                return;
            }
            // Other evidence takes 20 minutes and is quieter, at 60% certainty and not noisy.
            Game.PassTime(20, 3f);
            e.OnScene = false;
            string s = c != null ? ScanWitnesses(c, null, false, 0.6f) : "";
            RebuildViews();
            Game.Toast("You get rid of " + e.Label + ". " + s, 6f);
        }

        public void SearchBody(Evidence e)
        {
            // The flag is set first, so later calls return at once and the prompt disappears.
            if (e.Searched) return;
            e.Searched = true;
            CrimeCase c = S.Case(e.CaseId);
            NPCRecord victim = c != null ? Game.Npcs.Get(c.Victim) : null;
            // Pays the victim's purse, or 5 wen if the case or victim record is missing.
            int found = victim != null ? Justice.Purse(victim.Role, _rng) : 5;
            Game.Wallet.Earn(found);
            // The find counts toward the case's loot, which Sentence adds to the restitution.
            if (c != null) c.Loot += found;
            Game.Toast(string.Format("You go through the dead's clothes: +{0} wen.", found), 5f);
        }

        // --------------------------------------------------------------- fence

        public bool AtRiver { get { return NearRiver(Game.PlayerTransform.position); } }

        /// <summary>
        /// Gets rid of a stolen item: at the river it is simply gone; elsewhere it is buried, which
        /// takes time and may leave a trace.
        /// </summary>
        public string Dispose(HotItem item)
        {
            // The item leaves the player's goods in both branches.
            S.Items.Remove(item);
            if (AtRiver)
                return item.Weapon ? "You wash the blade in the river until the water runs clear. The knife is clean."
                                   : "You drop the " + item.Name + " into the river.";
            // Burying the weapon clears the knife flag.
            if (item.Weapon) S.HasKnife = false;
            CrimeCase c = S.Case(item.CaseId);
            if (c != null)
            {
                // A buried item becomes evidence for its case at the player's current spot.
                Justice.AddEvidence(S, c, "item", "a buried " + item.Name, LocationAt(Game.PlayerTransform.position),
                                    Ground(Game.PlayerTransform.position + Game.PlayerTransform.forward), -1, 0.3f, false);
                RebuildViews();
            }
            Game.PassTime(20, 3f);
            return "You bury the " + item.Name + " in a shallow hole. Not the river, but it'll have to do.";
        }

        public string Fence(HotItem item)
        {
            // The fence pays 40%, rounded down, with a minimum of 1: an item worth 65 sells for
            // 26.
            int price = Math.Max(1, item.Value * 2 / 5);
            S.Items.Remove(item);
            Game.Wallet.Earn(price);
            return string.Format("The fence turns the {0} over in the lamplight. \"{1} wen. Take it or leave it.\" (+{2} wen)", item.Name, price, price);
        }

        // --------------------------------------------------------------- grievances and bribes

        /// <summary>Beat the grievance drum at the yamen and report a crime.</summary>
        public string ReportTheft(CrimeCase c)
        {
            // Reporter -1 is the player, as the beaten drum shows.
            Justice.MarkReported(c, Day, -1);
            c.Notes.Add("You beat the grievance drum and reported it.");
            return "A clerk writes down your complaint about the " + Justice.KindLabel(c.Kind) + " at the " + c.Place +
                   ". The constables will look into it.";
        }

        /// <summary>Accuse a named NPC of a crime before the yamen, on the player's word alone.</summary>
        public string Accuse(CrimeCase c, NPCRecord who)
        {
            // The player's own entry names the accused with certainty 0.75 and is flagged as
            // testified and reported.
            var w = Justice.AddWitness(c, -1, 0.75f, who.Id);
            w.Accuses = who.Id;
            w.Testified = true;
            w.Reported = true;
            w.Silenced = false;
            // An unsolved case is reopened as reported, with its investigation reset, so
            // constables look at it again.
            if (c.Status == CaseStatus.Unsolved) Justice.MarkReported(c, Day, -1);
            if (c.Status == CaseStatus.Unsolved) { c.Status = CaseStatus.Reported; c.ReportDay = Day; c.Investigated = false; }
            c.Notes.Add("You accused " + who.Name + " before the yamen.");
            // The accused remembers it with a large loss of goodwill, whether or not the
            // accusation is true.
            Game.Social.Remember(who.Id, Day, "accused", "accused me of the " + Justice.KindLabel(c.Kind) + " at the " + c.Place,
                                 -30f, -30f, 0f, true, true);
            return "You swear before the clerks that " + who.Name + " did it. Your word alone won't hang them; the constables will look for more. (If it's a lie and it comes out, the law gives you the punishment you wanted for them: 诬告反坐.)";
        }

        /// <summary>Confess to every open crime against your name and stand trial.</summary>
        public void Confess()
        {
            // A confession covers every open crime against the player.
            foreach (CrimeCase c in S.Cases)
            {
                // Only open cases in which the player is the culprit are confessed to.
                if (c.Culprit != -1 || !c.Open) continue;
                // A self-witness is added only when the player has no entry yet, so repeated
                // confessions do not stack.
                if (c.Witnesses.Find(w => w.NpcId == -1) == null)
                {
                    var self = Justice.AddWitness(c, -1, 1f, -1);
                    self.Testified = true;
                }
                Justice.MarkReported(c, Day, -1);
                c.Status = CaseStatus.Reported;
                // The warrant is added only once per case.
                if (!S.Warrants.Contains(c.Id)) S.Warrants.Add(c.Id);
            }
            // With nothing to confess after the loop, no trial follows.
            if (!S.Wanted) { Game.Toast("The clerk looks up. \"Confess to what?\" You have no open crimes against your name.", 4f); return; }
            // The confession flag is passed along so that sentencing and a failed bribe can
            // lighten the punishment.
            Arrest("You kneel before the clerks and confess.", true);
        }

        /// <summary>
        /// Set by Arrest and read by BribeJudge when it works out the sentence.
        /// </summary>
        public bool Confessed { get; private set; }

        public void Arrest(string how, bool confessed = false)
        {
            // No-op unless a warrant is out, the game is in play and no modal is open, so repeated
            // calls during a trial do nothing.
            if (!S.Wanted || Game.State != GameState.Playing || Game.ModalOpen) return;
            Confessed = confessed;
            if (Game.Talk != null && Game.Talk.Active) Game.Talk.End();
            Game.CloseMenu();
            // Chases, recognitions and the disguise are all reset before the player is moved to
            // the yamen front.
            foreach (NPCBody b in Game.Bubble.Bodies) if (b) b.ChaseTarget = null;
            _recognisedBy.Clear();
            S.Disguised = false;
            Game.Controller.Teleport(TownBuilder.YamenFront, TownBuilder.YamenFrontYaw);
            Game.SetCarryingSack(false);
            // The trial modal's choices lead to PleadInnocent, BribeJudge, TradeRank or Sentence.
            Game.OpenModal(() => CrimeMenus.Trial(Game, how));
        }

        public List<CrimeCase> Charges()
        {
            var list = new List<CrimeCase>();
            // Warrants whose case no longer exists are skipped.
            foreach (int id in S.Warrants) { CrimeCase c = S.Case(id); if (c != null) list.Add(c); }
            // Sorted gravest first, so charges[0] is the case that sets the sentence and the
            // record line.
            list.Sort((a, b) => b.Severity.CompareTo(a.Severity));
            return list;
        }

        public Punishment SentenceFor(List<CrimeCase> charges, bool confessed)
        {
            // The gravest charge sets the punishment, several charges make it one step heavier,
            // and a confession makes it one step lighter.
            if (charges.Count == 0) return Punishment.None;
            Punishment p = Justice.PunishmentFor(charges[0].Severity);
            if (charges.Count > 1) p = Justice.Heavier(p);
            if (confessed) p = Justice.Lighter(p);
            return p;
        }

        public float CaseStrength(List<CrimeCase> charges)
        {
            float best = 0f;
            var ctx = Context(Day, _rng);
            // The trial rests on the strongest single charge, not on the sum of all charges.
            foreach (CrimeCase c in charges) best = Mathf.Max(best, Justice.CaseAgainstPlayer(c, S, ctx));
            return best;
        }

        public NPCRecord Judge
        {
            // A player who is magistrate has no judge over them; otherwise the first living
            // magistrate judges.
            get { return Game.Career.Office == Office.Magistrate ? null : Game.Npcs.All.Find(r => r.Role == NpcRole.Magistrate && !r.Dead); }
        }
        /// <summary>
        /// Greed defaults to 0.3 when there is no judge.
        /// </summary>
        public float JudgeGreed { get { return Judge != null ? Game.Social.PersonaOf(Judge).Greed : 0.3f; } }

        public void PleadInnocent()
        {
            List<CrimeCase> charges = Charges();
            float strength = CaseStrength(charges);
            // Interrogation always costs 12 health before the verdict, and a fatal beating closes
            // the modal.
            Game.Needs.Hurt(12f, "beaten to death under interrogation");
            if (Game.State == GameState.GameOver) { Game.CloseModal(); return; }
            // Acquittal drops all charges to Unsolved and clears the warrants.
            if (_rng.NextDouble() < Justice.AcquitChance(strength))
            {
                foreach (CrimeCase c in charges) { c.Status = CaseStatus.Unsolved; c.Notes.Add("You denied everything and were released for want of proof."); }
                S.Warrants.Clear();
                Game.CloseModal();
                Game.Toast("They beat you to make you talk, but you hold your tongue. For want of proof the magistrate lets you go.", 9f);
            }
            else Sentence(charges, SentenceFor(charges, false), "You deny it all. They beat you, and the magistrate finds the proof enough.");
        }

        public void BribeJudge()
        {
            List<CrimeCase> charges = Charges();
            // The bribe is priced from the gravest charge, or severity 1 if there is none.
            int severity = charges.Count > 0 ? charges[0].Severity : 1;
            int offer = Justice.TrialBribe(severity);
            // Without the money the modal stays open for another choice.
            if (!Game.Wallet.TrySpend(offer)) { Game.Toast(string.Format("You don't have {0} wen.", offer), 4f); return; }
            if (_rng.NextDouble() < Justice.BribeChance(JudgeGreed, severity))
            {
                foreach (CrimeCase c in charges) { c.Status = CaseStatus.Unsolved; c.BoughtOff = true; c.Notes.Add("The magistrate was paid. The file was lost."); }
                S.Warrants.Clear();
                Game.CloseModal();
                Game.Toast(string.Format("A purse of {0} wen changes hands behind the screen. The magistrate finds the evidence 'unconvincing'. You walk free.", offer), 9f);
            }
            else
            {
                // The rejected bribe is kept, and the sentence, with any confession allowance, is
                // made one step heavier.
                Punishment p = Justice.Heavier(SentenceFor(charges, Confessed));
                Sentence(charges, p, string.Format("The magistrate weighs your {0} wen in his hand, then adds it to the evidence. \"Bribing the court, too.\"", offer));
            }
        }

        public void TradeRank()
        {
            List<CrimeCase> charges = Charges();
            // Every charge closes with no punishment, and the gravest one is named in the records.
            foreach (CrimeCase c in charges) { c.Status = CaseStatus.Closed; c.Accused = -1; c.Sentence = Punishment.None; }
            S.Warrants.Clear();
            // Days are shown counting from 1.
            Game.Career.Record.Add(string.Format("Stripped of office in lieu of punishment (官当), day {0}.", Day + 1));
            Game.Career.Office = Office.None;
            S.Record.Add(string.Format("Day {0}: {1} — your rank was taken in place of punishment (官当).", Day + 1, Justice.KindLabel(charges[0].Kind)));
            PublicShame(charges[0], "were stripped of office for");
            Game.CloseModal();
            Game.Toast("Under the law of 官当 your official rank pays for your crime. You walk out of the yamen a commoner again.", 10f);
        }

        public void Sentence(List<CrimeCase> charges, Punishment p, string opening)
        {
            // The gravest charge names the crime in the record and the public shame.
            CrimeCase c = charges[0];
            int loot = 0;
            // All charges close with the same punishment, and their loot is summed for
            // restitution.
            foreach (CrimeCase k in charges) { k.Status = CaseStatus.Closed; k.Accused = -1; k.Sentence = p; loot += k.Loot; }
            S.Warrants.Clear();
            Game.CloseModal();

            // Restitution is the loot, doubled for a fine and capped at the coins on hand: loot 30
            // on a fine with 50 coins takes 50.
            int taken = Math.Min(Game.Wallet.Coins, loot * (p == Punishment.Fine ? 2 : 1));
            Game.Wallet.TrySpend(taken);
            S.Record.Add(string.Format("Day {0}: convicted of {1}, sentenced to {2}.", Day + 1, Justice.KindLabel(c.Kind), Justice.PunishmentLabel(p)));
            PublicShame(c, "were convicted of");

            string paid = taken > 0 ? string.Format(" You pay {0} wen in restitution.", taken) : "";
            // Office is lost for any punishment that compares at or above HeavyStick in enum
            // order.
            bool dismissed = Game.Career.Office != Office.None && p >= Punishment.HeavyStick;
            if (dismissed) { Game.Career.Office = Office.None; Game.Career.Record.Add(string.Format("Dismissed from office after a criminal conviction, day {0}.", Day + 1)); }
            string also = dismissed ? " You are dismissed from office." : "";

            switch (p)
            {
                case Punishment.Fine:
                    Game.Toast(opening + " Sentence: " + Justice.PunishmentLabel(p) + "." + paid, 10f);
                    break;
                // Canings and beatings hurt after the sentence is shown; the heavy stick's 35 can
                // kill.
                case Punishment.LightCane:
                    Game.Toast(opening + " Sentence: twenty strokes of the light cane." + paid, 10f);
                    Game.Needs.Hurt(10f, "a caning at the yamen");
                    break;
                case Punishment.HeavyStick:
                    Game.Toast(opening + " Sentence: sixty blows of the heavy stick." + paid + also, 10f);
                    Game.Needs.Hurt(35f, "beaten to death with the heavy stick");
                    break;
                case Punishment.PenalLabour:
                    // Penal labour sends the player away for the set number of days.
                    Game.SendAway(Balance.PenalLabourDays, string.Format("{0} Sentence: penal labour (徒). You haul stone on the prefecture's walls for {1} days.{2}{3}", opening, Balance.PenalLabourDays, paid, also), 45f);
                    break;
                case Punishment.Exile:
                    // Exile strips the estate and bank before sending the player away.
                    Confiscate();
                    Game.SendAway(Balance.ExileDays, string.Format("{0} Sentence: exile (流) to Lingnan. Your land, your houses and your savings at the counting house are confiscated. After {1} days of fever and hard labour in the south, an amnesty lets you come home with nothing.{2}",
                        opening, Balance.ExileDays, also), 35f);
                    break;
                case Punishment.Death:
                    // A death sentence ends the game.
                    Game.Kill("executed in the market square for " + Justice.KindLabel(c.Kind));
                    break;
            }
        }

        private void Confiscate()
        {
            // All land and property tenure is cleared, workers are dismissed and the bank balance
            // is confiscated.
            Estate e = Game.Estate;
            foreach (FieldPlot f in e.Plots) f.Tenure = Tenure.None;
            foreach (Property p in e.Properties) p.Tenure = Tenure.None;
            e.Workers.Clear();
            Bank.Confiscate(e.Bank);
        }

        /// <summary>Fame spreads: the victim, their kin and a few strangers hear what the player's name now means.</summary>
        private void PublicShame(CrimeCase c, string verb)
        {
            // A murder costs -30 of standing with each listener, anything else -10.
            float blow = c.Kind == CrimeKind.Murder ? -30 : -10;
            string what = verb + " " + Justice.KindLabel(c.Kind) + " at the " + c.Place;
            Justice.AddNews(S, Day, "The yamen dealt with the " + Justice.KindLabel(c.Kind) + " at the " + c.Place + ": the culprit was the player.");
            var audience = new HashSet<int>();
            // The victim and all their kin always hear of it.
            if (c.Victim >= 0) { audience.Add(c.Victim); foreach (int f in Game.Social.KinOf(c.Victim)) audience.Add(f); }
            // Twelve random numbers below the NPC count are used as ids; the set removes
            // duplicates, so fewer than twelve strangers may hear.
            for (int k = 0; k < 12; k++) audience.Add(_rng.Next(Game.Npcs.All.Count));
            foreach (int id in audience)
            {
                // Ids with no record, and dead NPCs, are skipped.
                NPCRecord r = Game.Npcs.Get(id);
                if (r == null || r.Dead) continue;
                Game.Social.Remember(id, Day, "convicted", what, blow, -10f, c.Kind == CrimeKind.Murder ? 15 : 0, false, false);
            }
        }

        // --------------------------------------------------------------- magistrate's desk

        /// <summary>Decides one pending case as the county magistrate. Returns the outcome line shown to the player.</summary>
        public string JudgeCase(CrimeCase c, int who)
        {
            // who is the NPC to convict, or -2 to close the file as unsolved.
            var ctx = Context(Day, _rng);
            var heard = new List<string>();
            if (who == -2) { Justice.Close(S, c, CaseStatus.Unsolved, ctx); return "You close the file on the " + Justice.KindLabel(c.Kind) + " for want of proof."; }

            // Recorded before Convict, so the outcome line can tell a framed innocent from an
            // honest verdict.
            bool playerDid = c.Culprit == -1;
            Justice.Convict(S, c, who, ctx, heard, true);
            // The convicted NPC's status and hourly placement are updated at once.
            Justice.ApplyNpcStatus(S, Game.Npcs, Day);
            Game.Npcs.TickHour(Day, Game.Clock.Hour);
            NPCRecord convicted = Game.Npcs.Get(who);
            bool rightOne = who == c.Culprit;
            // Merit rises by 4 for the right culprit, stays the same when the player framed
            // someone for their own crime, and falls by 1 for any other wrong verdict.
            Game.Career.Merit += rightOne ? 4 : playerDid ? 0 : -1;
            if (convicted != null)
            {
                // A wrongly convicted NPC remembers it far more bitterly (-40 and -30) than a
                // guilty one.
                Game.Social.Remember(who, Day, "sentenced", rightOne ? "sentenced me to " + Justice.PunishmentLabel(c.Sentence)
                                                                     : "sentenced me to " + Justice.PunishmentLabel(c.Sentence) + " for something I never did", rightOne ? -15 : -40, rightOne ? 0 : -30, 10f, true, true);
            }
            if (c.Victim >= 0)
            {
                // A living victim is pleased to see someone found guilty, right or wrong.
                NPCRecord victim = Game.Npcs.Get(c.Victim);
                if (victim != null && !victim.Dead)
                    Game.Social.Remember(victim.Id, Day, "judged", "found someone guilty of the " + Justice.KindLabel(c.Kind) + " against me", 8f, 6f, 0f, false, false);
            }
            return "You sentence " + (convicted != null ? convicted.Name : null) + " to " + Justice.PunishmentLabel(c.Sentence) + "." +
                   (rightOne ? " The clerks murmur approval." : playerDid ? " Your secret is safe, and an innocent pays for it." : "");
        }

        /// <summary>Files a case away as unsolved, at a cost in corruption.</summary>
        public string BuryCase(CrimeCase c)
        {
            // Burying the case adds 3 corruption, and a living victim remembers it badly.
            c.Buried = true;
            Justice.Close(S, c, CaseStatus.Unsolved, Context(Day, _rng));
            Game.Career.Corruption += 3;
            if (c.Victim >= 0)
            {
                NPCRecord victim = Game.Npcs.Get(c.Victim);
                if (victim != null && !victim.Dead)
                    Game.Social.Remember(victim.Id, Day, "buried", "buried my case and let the culprit go", -20f, -25f, 0f, true, true);
            }
            return "You file the case under 'unsolved' and lose the witness statements in the archive.";
        }

        // --------------------------------------------------------------- scene rendering

        private static Vector3 Ground(Vector3 p) { return new Vector3(p.x, 0.03f, p.z); }

        /// <summary>Only evidence still on the scene is rendered; everything else exists only in the yamen's files.</summary>
        public void RebuildViews()
        {
            // Ids of evidence that is on the scene and not virtual; anything else loses its object
            // below.
            var keep = new HashSet<int>();
            foreach (Evidence e in S.Evidence)
            {
                if (!e.OnScene || e.Virtual) continue;
                keep.Add(e.Id);
                // An object is made when none exists or the old one was destroyed, so calling this
                // again does not duplicate objects.
                if (!_views.ContainsKey(e.Id) || !_views[e.Id]) _views[e.Id] = EvidenceView.Create(e, this, transform);
            }
            // The keys are copied so that entries can be removed while looping.
            foreach (int id in new List<int>(_views.Keys))
            {
                if (!keep.Contains(id)) { if (_views[id]) Destroy(_views[id]); _views.Remove(id); }
            }
        }

        public void ClearViews()
        {
            // Destroys every evidence object and empties the map; RebuildViews can recreate them
            // from the crime state.
            foreach (GameObject g in _views.Values) if (g) Destroy(g);
            _views.Clear();
        }
    }
}
