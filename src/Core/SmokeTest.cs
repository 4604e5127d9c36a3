/*
 * Runs a scripted end-to-end pass over one game life when the game is launched with a command-line
 * flag. A static hook creates the test object after the first scene loads, and its Start coroutine
 * drives the shared GameManager step by step. It sets the clock directly, clicks menu buttons by
 * their labels through Press and records each outcome with Check. The check groups run in a fixed
 * order and share all game state: the hand hired in GrowChecks is reused by OddJobChecks, and the
 * office won in SocietyChecks is what DocketChecks needs. The run ends by starving the player,
 * writes the buffered log in one entry and quits with exit code 0 only if nothing failed.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Ancient.Career;
using Ancient.Crime;
using Ancient.Dialogue;
using Ancient.Economy;
using Ancient.Enemies;
using Ancient.NPC;
using Ancient.Player;
using Ancient.UI;
using UnityEngine;

namespace Ancient.Core
{
    /// <summary>
    /// Optional headless smoke test: launching the game with the argument
    /// <c>-smoketest</c> runs an abbreviated life, prints PASS/FAIL lines to
    /// the player log, then quits. Off by default.
    /// </summary>
    public class SmokeTest : MonoBehaviour
    {
        /// <summary>
        /// Buffers every PASS, FAIL and NOTE line so the whole report reaches the player log as one
        /// entry at the end of Start.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Counts failed checks; it sets the summary line and the process exit code when the run
        /// finishes.
        /// </summary>
        private int _fails;

        /// <summary>Starts the test object if the launch argument is present.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Runs once, after the first scene has loaded; without the flag nothing is created and
            // the game starts normally.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-smoketest") >= 0)
            {
                // The save path is redirected before the test object exists, so every save and
                // load made during the run goes to this scratch file in the temp folder.
                SaveSystem.OverridePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "ancient_test_life.json");
                // The component's Start coroutine begins on the next frame and drives the whole
                // run.
                new GameObject("SmokeTest").AddComponent<SmokeTest>();
            }

            // This check is independent of the one above; if both flags are given, both objects
            // are created and the later assignment leaves the talk demo's path in effect.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-talkdemo") >= 0)
            {
                // Interactive talk demo, with its own scratch save.
                SaveSystem.OverridePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "ancient_talkdemo.json");
                // Assumes the TalkDemo component does its own work once it is added; nothing here
                // waits for it.
                new GameObject("TalkDemo").AddComponent<TalkDemo>();
            }
        }

        /// <summary>
        /// Records one outcome. A false result raises the failure count and is also logged at once,
        /// so a failure still shows if the coroutine never reaches the final log dump.
        /// </summary>
        private void Check(bool ok, string what)
        {
            // Only failures are counted; passes just add a line.
            if (!ok) _fails++;
            _log.AppendLine((ok ? "SMOKE PASS: " : "SMOKE FAIL: ") + what);
            if (!ok) Debug.Log("SMOKE FAIL (live): " + what);
        }

        /// <summary>
        /// A coroutine that plays the whole test life; each check group is yielded in turn, so the
        /// next one starts only when the previous has finished.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null; // wait for GameManager.Awake
            // After that first frame the singleton is assumed to exist; a missing GameManager
            // would throw here and stop the run before anything is logged.
            var gm = GameManager.Instance;
            gm.StartNewLife();
            // These switches are turned off right after the new life starts, because random
            // crimes, plots or ambushes would change the exact coin totals the checks compare
            // against.
            gm.Law.TownCrime = false; // the test decides when crimes happen
            gm.Foes.Plots = false;
            gm.Foes.Ambushes = false;
            // One frame lets the fresh life settle before its starting values are read.
            yield return null;

            // The starting purse must equal the balance constant exactly; any early income or
            // charge would break this check.
            Check(gm.Wallet.Coins == Balance.StartCoins, $"start with {Balance.StartCoins} wen (got {gm.Wallet.Coins})");
            // More than 40 named records must exist before anything else is tested.
            Check(gm.Npcs.All.Count > 40, $"named NPC population exists ({gm.Npcs.All.Count})");
            yield return new WaitForSeconds(1.0f); // NPC bodies spawn over a few frames
            // BodyCount counts only the bodies spawned near the player, not every record.
            Check(gm.Bubble.BodyCount > 0, $"NPC bodies spawned near the player ({gm.Bubble.BodyCount})");

            // --- porter job: sacks at the docks, paid at the counter ---
            var sacks = FindFirstObjectByType<SackPile>();
            // Both interactables are assumed to be in the scene; a missing one would throw on
            // first use below.
            var drop = FindFirstObjectByType<SackDropoff>();
            // Prompt is called twice: once to guard against null and once to read its prefix.
            Check(sacks.Prompt(gm) != null && sacks.Prompt(gm).StartsWith("E:"),
                "sack pile offers work at dawn");
            // Each pass picks up a sack and delivers it to the counter, so three passes carry
            // three sacks.
            for (int i = 0; i < 3; i++) { sacks.Interact(gm); drop.Interact(gm); }
            // 19 is the purse expected after three paid deliveries from the starting amount; any
            // change to sack pay or starting coins means updating this number.
            Check(gm.Wallet.Coins == 19, $"paid for 3 sacks (coins {gm.Wallet.Coins})");
            Check(gm.Stats.SacksCarried == 3, "sacks counted");

            // --- food ---
            var bun = Array.Find(FindObjectsByType<FoodVendor>(FindObjectsSortMode.None),
                v => v.Price == 2);
            // Both values are taken just before the purchase so the check can compare before and
            // after.
            float hungerBefore = gm.Needs.Satiety;
            int coinsBefore = gm.Wallet.Coins;
            bun.Interact(gm);
            // The vendor priced at 2 must take exactly 2 wen and raise satiety.
            Check(gm.Wallet.Coins == coinsBefore - 2 && gm.Needs.Satiety > hungerBefore,
                "bought and ate a bun");

            // porterage stops at night
            gm.Clock.TotalMinutes = 1200; // 20:00 day 0
            // At 20:00 the pile's prompt must contain "no work" instead of the E: offer.
            Check(sacks.Prompt(gm).Contains("no work"), "no porter work at night");

            // --- sleeping: energy refills, new day, save written ---
            var inn = Array.Find(FindObjectsByType<SleepSpot>(FindObjectsSortMode.None),
                s => s.Price > 0);
            // The purse is read again before the inn, so the 5-wen room charge can be checked on
            // its own.
            coinsBefore = gm.Wallet.Coins;
            // Energy is lowered first so the "rested" check can only pass if sleep really refilled
            // it.
            gm.Needs.Energy = 20f;
            inn.Interact(gm);
            // Sleeping runs a fade; the checks wait until play has resumed and the fade has fully
            // cleared.
            yield return new WaitUntil(() => gm.State == GameState.Playing && gm.Fade <= 0f);
            // Waking is expected at 06:00 no matter when the player went to bed.
            Check(gm.Clock.Hour == 6, $"woke at dawn (hour {gm.Clock.Hour})");
            Check(gm.Wallet.Coins == coinsBefore - 5, "paid the inn");
            Check(gm.Needs.Energy > 90f, $"rested (energy {gm.Needs.Energy:0})");
            // Waking up must have written a save to the redirected path.
            Check(SaveSystem.HasSave, "autosaved on waking");

            // --- save/load: save, change, restore ---
            gm.Wallet.Earn(100);
            // The argument false is passed on every save in this run; the 100 wen earned just
            // before is part of what gets saved.
            gm.SaveGame(false);
            // Spending after the save means a correct load must undo this spend.
            gm.Wallet.TrySpend(50);
            gm.ContinueLife();
            yield return null;
            // Worked trace: if the purse held 17 before the inn, it is 12 after paying, 112 once
            // 100 is earned and saved, and 62 after the spend; reloading must bring it back to
            // 112, which is coinsBefore - 5 + 100.
            Check(gm.Wallet.Coins == coinsBefore - 5 + 100,
                $"load restores coins ({gm.Wallet.Coins})");

            // --- new life in slot 2, back to the title screen ---
            int coinsSlot1 = gm.Wallet.Coins;
            // The second slot is cleared first so the new life starts in an empty slot.
            SaveSystem.Delete(1);
            gm.StartNewLife(1);
            yield return null;
            // The new life must sit in index 1 and start with the standard starting purse.
            Check(SaveSystem.CurrentSlot == 1 && gm.Wallet.Coins == Balance.StartCoins,
                "new life in slot 2 starts with 10 wen");
            gm.SaveGame(false);
            // Both indices must hold a save at once; this is what the title screen lists.
            Check(SaveSystem.HasSaveIn(0) && SaveSystem.HasSaveIn(1), "slot 1 and slot 2 both hold a life");
            gm.ReturnToTitle();
            yield return null;
            Check(gm.State == GameState.Title, "can go back to the title screen");
            // Peek reads a slot's saved purse without loading it; the first slot must still show
            // the coins it had before the second life began.
            Check(SaveSystem.Peek(0).Coins == coinsSlot1 && SaveSystem.Peek(1).Coins == Balance.StartCoins,
                "title screen shows each slot's purse");
            // Picking index 0 from the title must return to the earlier life with its purse
            // intact.
            gm.ContinueLife(0);
            yield return null;
            Check(SaveSystem.CurrentSlot == 0 && gm.Wallet.Coins == coinsSlot1 && gm.State == GameState.Playing,
                $"slot 1 continues where it was ({gm.Wallet.Coins})");
            // The second life is removed again, so only index 0 holds a save for the rest of the
            // run.
            SaveSystem.Delete(1);

            // --- NPC schedules: dockworkers at the docks by day ---
            gm.Npcs.TickHour(gm.Clock.DayIndex, 10);
            // The first porter record is assumed to exist; the check reads its location without a
            // null guard.
            var porter = gm.Npcs.All.Find(r => r.Role == NpcRole.Porter);
            Check(porter.CurrentLocation == "docks",
                $"porters go to the docks by day");

            // --- estate: leasing, buildings, workers, wages, a shop ---
            yield return GrowChecks(gm);
            // --- counting house: deposits, loans, pawns, collections ---
            yield return BankChecks(gm);
            // --- the hours between jobs: the watch, the night market, fishing ---
            yield return OddJobChecks(gm);
            // --- crime: your hands, their witnesses, the trial ---
            yield return CrimeChecks(gm);
            // --- enemies: feuds, hired blades and ambushes ---
            yield return EnemyChecks(gm);
            // --- society, careers, dialogue ---
            yield return SocietyChecks(gm);
            // --- the docket: a case heard from the bench ---
            yield return DocketChecks(gm);

            // --- end a life forever ---
            gm.Needs.Satiety = 0f;
            // Health is left at 1 so starvation finishes the player quickly once time is
            // processed.
            gm.Needs.Health = 1f;
            // Advancing by zero minutes asks the clock to process without moving time forward.
            gm.Clock.Advance(0);
            // Caps the wait at 120 frames so the run still reaches its summary if death never
            // comes.
            int guard = 0;
            while (guard++ < 120 && gm.State != GameState.GameOver) yield return null;
            // One more needs tick is a final push in case the frame loop ended before death was
            // registered.
            gm.Needs.Tick(1f, Exertion.Idle);
            yield return null;
            Check(gm.State == GameState.GameOver, "starving kills the player");
            // The recorded cause must be the exact string "starvation".
            Check(gm.DeathCause == "starvation", "cause recorded (" + gm.DeathCause + ")");
            // Dying must delete the save, so HasSave is expected to be false afterwards.
            Check(!SaveSystem.HasSave, "save deleted on death (permadeath)");

            // The summary line is added last, after every check group has run.
            _log.AppendLine(_fails == 0
                ? "SMOKE RESULT: ALL PASSED"
                : $"SMOKE RESULT: {_fails} FAILED");
            // Writes the whole buffered report as a single log entry.
            Debug.Log(_log.ToString());
            // The exit code tells an outside runner the result: 0 when every check passed, 1
            // otherwise.
            Application.Quit(_fails == 0 ? 0 : 1);
        }

        /// <summary>Moves the clock to a clean time on a day.</summary>
        private void SetHour(GameManager gm, int day, int hour) =>
            gm.Clock.TotalMinutes = day * (double)GameClock.MinutesPerDay + hour * 60;

        /// <summary>The first spawned townsperson, porter or farmer who is alive and not in your pay.</summary>
        private static NPCBody NearbyTownsperson(GameManager gm)
        {
            // Walks only the bodies currently spawned around the player, in list order, so the
            // result depends on where the player stands.
            foreach (var b in gm.Bubble.Bodies)
            {
                // Uses Unity's overloaded bool check, which also skips bodies that have been
                // destroyed but are still in the list.
                if (!b) continue;
                var role = b.Record.Role;
                // Accepts only the three listed roles, excludes anyone hired by the estate and
                // anyone already dead.
                if ((role == NpcRole.Townsfolk || role == NpcRole.Porter || role == NpcRole.Farmer)
                    && gm.Estate.WorkerFor(b.Record.Id) == null
                    && !b.Record.Dead)
                    return b;
            }
            // Null means no suitable body is spawned nearby; callers either stop or move the
            // player and try again.
            return null;
        }

        /// <summary>
        /// Commits crimes as the player and follows them through witnesses, evidence, a trial and
        /// reporting, then lets the town commit its own crimes and confirms that all of this
        /// survives a save and load.
        /// </summary>
        private IEnumerator CrimeChecks(GameManager gm)
        {
            // Throughout this method, -1 in a culprit, victim, accused or item-owner field stands
            // for the player, as the calls below use it.
            var law = gm.Law;
            var crimes = gm.Crimes;
            int dayC = gm.Clock.DayIndex;
            // The extra 500 wen covers the fence's prices and any fines later in this method.
            gm.Wallet.Earn(500);
            SetHour(gm, dayC, 12);
            // Puts the player at the world origin at noon, then moves NPCs to their noon places
            // and respawns bodies so someone is nearby.
            gm.Controller.Teleport(new Vector3(0f, 0.1f, 0f), 0f);
            gm.Npcs.TickHour(dayC, 12);
            gm.Bubble.Refresh();
            // Gives the refreshed bodies half a second to appear before searching.
            yield return new WaitForSeconds(0.5f);

            NPCBody witness = NearbyTownsperson(gm);
            Check(witness != null, "a townsperson is near the market");
            // Without a witness the rest of this method cannot run, so it stops after logging the
            // failure.
            if (witness == null) yield break;
            // Stands the player 1.2 units behind the witness, facing the same way, so the
            // person-targeted F prompt is offered.
            gm.Controller.Teleport(witness.transform.position - witness.transform.forward * 1.2f,
                witness.transform.eulerAngles.y);
            yield return null;

            // --- dark deeds from the menu: a pickpocketing ---
            Check(witness.DarkPrompt(gm) == "F: Dark deeds",
                $"F offers dark deeds on a person ({witness.DarkPrompt(gm)})");
            law.OpenDarkMenu(witness);
            // The menu is built by calling MenuBuilder; a null at either step makes this check
            // fail instead of throwing.
            Check(gm.MenuBuilder?.Invoke()?.Find("Pick their pocket") != null, "dark deeds menu lists crimes");
            int caseCountBefore = crimes.Cases.Count;
            Check(Press(gm, "Pick their pocket"), "tried to pick a pocket");
            // The newest case is assumed to be the one just opened; the check below confirms that
            // the count rose by exactly one.
            var robbery = crimes.Cases[crimes.Cases.Count - 1];
            Check(crimes.Cases.Count == caseCountBefore + 1 && robbery.Culprit == -1
                && robbery.Kind == CrimeKind.Pickpocket,
                $"a pickpocketing opens a case (seen: {robbery.Witnesses.Count})");

            // --- the fence: after dark, buy a disguise and a knife ---
            SetHour(gm, dayC, 21);
            var boat = FindFirstObjectByType<FenceBoat>();
            // The fence is only open after dark, which is why the clock was moved to 21:00 first.
            Check(boat != null && boat.Prompt(gm).StartsWith("E:"), "the fence's sampan opens after dark");
            boat.Interact(gm);
            // Only the start of the button label is given, up to the price, and the flag check
            // proves the purchase went through.
            Check(Press(gm, "Buy (" + Balance.DisguisePrice) && crimes.HasDisguise, "bought a disguise");
            Check(Press(gm, "Buy (" + Balance.KnifePrice) && crimes.HasKnife, "bought a knife");
            gm.CloseMenu();

            // --- disguise lowers a witness's certainty ---
            law.ToggleDisguise();
            Check(crimes.Disguised, "disguise on (G)");
            // The certainty is computed directly with fixed inputs, and a disguised sighting must
            // come out below 0.45.
            float seen = Justice.Certainty(3f, Justice.SightRange(12), 1f, true, true);
            Check(seen < 0.45f, $"a disguise blurs a witness's certainty ({seen:0.00})");
            // Replays the 21:00 schedule so the night-time bodies spawn before the murder attempt.
            gm.Npcs.TickHour(dayC, 21);
            gm.Bubble.Refresh();
            yield return new WaitForSeconds(0.3f);

            // --- a murder: find someone, and kill them ---
            NPCRecord dead = null;
            // Up to six attempts. When nobody is nearby the player is moved to a second fixed spot
            // and the loop waits for bodies there.
            for (int t = 0; t < 6 && dead == null; t++)
            {
                var victim = NearbyTownsperson(gm);
                if (victim == null)
                {
                    gm.Controller.Teleport(new Vector3(-62f, 0.1f, 0f), 0f);
                    gm.Bubble.Refresh();
                    yield return new WaitForSeconds(0.3f);
                    continue;
                }
                gm.Controller.Teleport(victim.transform.position - victim.transform.forward * 1.2f,
                    victim.transform.eulerAngles.y);
                yield return null;
                // The record is kept because the body may be removed once the kill succeeds.
                var record = victim.Record;
                law.Kill(victim);
                // Kill can leave the victim alive, so success is read from the record rather than
                // assumed.
                if (record.Dead) dead = record;
                yield return null;
            }
            Check(dead != null, "a murder: " + dead?.Name + " is dead");
            // Every later step here needs a corpse, so the method ends if none was made.
            if (dead == null) yield break;

            // FindLast takes the newest murder case, which is the one just opened.
            var murder = crimes.Cases.FindLast(c => c.Kind == CrimeKind.Murder);
            // A dead person must be listed as gone, have no spawned body and have no current
            // location.
            Check(crimes.IsGone(dead.Id) && gm.Bubble.BodyOf(dead.Id) == null && dead.CurrentLocation == null,
                "the dead leave the living world");
            // Finds the corpse among the evidence objects by their data kind "body".
            var body = Array.Find(FindObjectsByType<EvidenceView>(FindObjectsSortMode.None),
                x => x.Data.Kind == "body");
            Check(body != null, "the body lies in the street");
            // Items held by -1 are the player's; a weapon among them is the bloody knife.
            Check(crimes.ItemsOn(-1).Exists(item => item.Weapon), "the knife is bloody (incriminating)");
            body.Interact(gm);
            yield return null;
            // Interacting with the body hides it, so the case must mark the body as hidden and the
            // evidence as no longer on the scene.
            Check(murder.BodyHidden && !body.Data.OnScene, "dragged the body into the river");

            // Disposal is done from the river bank position the law director exposes.
            gm.Controller.Teleport(LawDirector.RiverBank, 0f);
            var knife = crimes.ItemsOn(-1).Find(item => item.Weapon);
            gm.Toast(law.Dispose(knife), 4);
            // Washing removes the knife as an evidence item, but the player keeps the knife
            // itself.
            Check(!crimes.Items.Contains(knife) && crimes.HasKnife, "washed the knife in the river");
            // The second toggle takes the disguise off again before the witness checks.
            law.ToggleDisguise();

            // --- witnesses know what they saw ---
            var onlooker = gm.Npcs.All.Find(r =>
                !r.Away(gm.Clock.DayIndex) && r.Role == NpcRole.Townsfolk && r.Id != dead.Id);
            // Plants an assault by the player on the dead person, with one witness at 0.9
            // certainty, only so the onlooker has something to remember in dialogue.
            var assault = Justice.Open(crimes, CrimeKind.Assault, -1, dead.Id,
                gm.Clock.DayIndex, 600, "market_street", "market street", 0, false);
            Justice.AddWitness(assault, onlooker.Id, 0.9f, -1);
            var context = gm.Talk.BuildContext(onlooker);
            // The dialogue context is expected to include a fact beginning with this exact text.
            Check(context.Facts.Exists(f => f.StartsWith("You saw the person in front of you")),
                "witnesses know what they saw (dialogue facts)");
            // Once read, the planted case is set to NeverReported so it takes no further part.
            assault.Status = CaseStatus.NeverReported;

            // Three whole days pass at once; the murder case's outcome is logged as a note rather
            // than checked.
            gm.Clock.Advance(3 * (double)GameClock.MinutesPerDay);
            _log.AppendLine($"SMOKE NOTE: three days after the murder the case is {murder.Status}: " +
                string.Join(" | ", murder.Notes));

            // --- a warrant, an arrest and a trial for the pickpocketing ---
            foreach (var other in crimes.Cases)
                if (other.Culprit == -1 && other != robbery && other.Open)
                    other.Status = CaseStatus.Unsolved;
            crimes.Warrants.Clear();
            robbery.Status = CaseStatus.Reported;
            // A fixed seed makes the conviction context repeat the same way on every run.
            Justice.Convict(crimes, robbery, -1,
                law.Context(gm.Clock.DayIndex, new System.Random(1)), null, false);
            Check(crimes.Wanted, "a warrant is issued");
            // The arrest is made at 10:00 of the current day.
            SetHour(gm, gm.Clock.DayIndex, 10);
            law.Arrest("Smoke test arrest.", false);
            Check(gm.ModalOpen, "arrested and put on trial");
            gm.CloseMenu();
            // Closing the menu must leave the trial modal open, which is what this second check
            // confirms.
            Check(gm.ModalOpen, "the trial can't be walked out of");
            int recordBefore = crimes.Record.Count;
            Check(Press(gm, "Confess"), "confessed at trial");
            // Confessing must clear the warrant, close the menu, add one sentence to the record
            // and leave the player as the accused.
            Check(!crimes.Wanted && !gm.MenuOpen && crimes.Record.Count == recordBefore + 1
                  && robbery.Accused == -1,
                "sentenced (" + crimes.Record[crimes.Record.Count - 1] + ")");

            // --- the grievance drum ---
            var theft = Justice.Open(crimes, CrimeKind.Pickpocket, onlooker.Id, -1,
                gm.Clock.DayIndex, 600, "market_street", "market street", 15, false);
            // The victim is marked as aware of the theft before the drum is used to report it.
            theft.VictimAware = true;
            FindFirstObjectByType<GrievanceDrum>().Interact(gm);
            Check(Press(gm, "Report it") && theft.Status == CaseStatus.Reported,
                "reported a theft at the grievance drum");
            gm.CloseMenu();

            // The ledger page is a static setting; it is set before building the menu and reset to
            // Overview afterwards so later ledger opens start on the overview.
            GrowMenus.Page = GrowMenus.LedgerPage.Crimes;
            gm.OpenMenu(() => GrowMenus.Ledger(gm));
            var ledger = gm.MenuBuilder.Invoke();
            // More than five rows is taken to mean the Crimes page rendered with real content.
            Check(ledger.Rows.Count > 5, $"Crimes ledger page renders ({ledger.Rows.Count} rows)");
            gm.CloseMenu();
            GrowMenus.Page = GrowMenus.LedgerPage.Overview;

            // --- the town's own crimes ---
            int npcCases = crimes.Cases.FindAll(c => c.Culprit >= 0).Count;
            for (int i = 0; i < 40; i++)
            {
                // Forty simulated days, each with its own fixed seed (5, 16, 27, …), so the run
                // repeats exactly. NPC crime is switched on and every request to take coins
                // answers false.
                var ctx = law.Context(gm.Clock.DayIndex + i, new System.Random(i * 11 + 5));
                ctx.NpcCrime = true;
                ctx.TakeCoins = _ => false;
                Justice.ProcessDay(crimes, ctx);
            }
            // Cases with a culprit of zero or more are NPC crimes; the count must rise above what
            // existed before.
            Check(crimes.Cases.FindAll(c => c.Culprit >= 0).Count > npcCases,
                "townspeople commit their own crimes");
            // Applies the case outcomes to NPC records, such as jailing or exile, before the state
            // is saved.
            Justice.ApplyNpcStatus(crimes, gm.Npcs, gm.Clock.DayIndex);

            int cases = crimes.Cases.Count;
            // The case count is taken before saving so the reload can be compared against it.
            gm.SaveGame(false);
            gm.ContinueLife();
            // Town crime is switched off again right after the reload, as at the start of the run.
            gm.Law.TownCrime = false;
            yield return null;
            // After loading, the cases, the murder victim's death and the player's knife must all
            // match what was saved.
            Check(gm.Crimes.Cases.Count == cases && gm.Npcs.Get(dead.Id).Dead && gm.Crimes.HasKnife,
                "load restores cases, the dead and your knife");
        }

        /// <summary>
        /// Uses the counting house by day through its menu, then forces an overdue loan and lets
        /// night-time collection take money, checking the ledger log and the Bank ledger page.
        /// </summary>
        private IEnumerator BankChecks(GameManager gm)
        {
            // Closes any menu left open, so the counter's screen becomes the current menu.
            gm.CloseMenu();
            var bank = gm.Estate.Bank;
            int day = gm.Clock.DayIndex;
            // The banker's presence is checked at 10:00 after his schedule has been run for that
            // hour.
            SetHour(gm, day, 10);
            gm.Npcs.TickHour(day, 10);
            var banker = gm.Banker;
            Check(banker != null && banker.CurrentLocation == "bank",
                "the counting-house master is at his counter by day (" + banker?.Name + ", " +
                banker?.CurrentLocation + ")");
            // The map must list a place whose Chinese name is this string.
            Check(MapView.Places.Exists(p => p.Chinese == "柜坊"), "the counting house is marked on the map");

            var counter = FindFirstObjectByType<BankCounter>();
            Check(counter != null && counter.Prompt(gm).StartsWith("E:"),
                "the counting house counter is open by day");
            // Tops up the purse so the deposit and the pawn steps cannot fail for lack of coins.
            if (gm.Wallet.Coins < 300) gm.Wallet.Earn(300);
            counter.Interact(gm);
            // The counter's screen title must start with "Fang's".
            Check(gm.MenuOpen && gm.MenuBuilder.Invoke().Title.StartsWith("Fang's"),
                "the counting house opens its screen");
            int coins = gm.Wallet.Coins;
            // Worked trace from purse C: deposit 100 leaves C−100 and an account of 100; withdraw
            // 10 gives C−90 and 90; borrowing 20 gives C−70.
            Check(Press(gm, "Deposit 100") && bank.Deposit == 100 && gm.Wallet.Coins == coins - 100,
                $"deposited 100 wen (account {bank.Deposit})");
            Check(Press(gm, "Withdraw 10") && bank.Deposit == 90 && gm.Wallet.Coins == coins - 90,
                "withdrew 10 wen");
            // A loan taken from this menu is unsecured, so Secured must be false.
            Check(Press(gm, "Borrow 20") && bank.Loans.Count == 1 && !bank.Loans[0].Secured
                  && gm.Wallet.Coins == coins - 70,
                "borrowed 20 wen on your word");
            // Repaying all must remove the loan and count one repaid loan; the purse is not
            // checked here.
            Check(Press(gm, "Repay all") && bank.Loans.Count == 0 && bank.LoansRepaid == 1,
                "repaid the loan in full");
            EnsureCloth(gm);
            // EnsureCloth guarantees the pawn has at least one bolt of cloth to take.
            Check(Press(gm, "Pawn 1") && bank.Pawns.Count == 1, "pawned goods at the pawn counter");
            Check(Press(gm, "Redeem") && bank.Pawns.Count == 0, "redeemed the pawn ticket");
            // The menu is closed so that the overdue-loan setup below works on the bank directly.
            gm.CloseMenu();

            // --- an overdue loan is collected at night ---
            Bank.Borrow(bank, gm.Estate, gm.Wallet, day, 30, "", 40);
            // The loan is made five days overdue and put at stage 1, so it is ready for
            // collection.
            bank.Loans[0].DueDay = day - 5;
            bank.Loans[0].Stage = 1;
            // "before" adds purse, deposit and every property till, meaning all the money
            // collectors could reach.
            int before = gm.Wallet.Coins + bank.Deposit;
            SetHour(gm, day, 23);
            foreach (var prop in gm.Estate.Properties) before += prop.Till;
            // From 23:00, ninety minutes carries the clock past midnight into the next day, where
            // the overdue loan is collected.
            gm.Clock.Advance(90);
            yield return null;
            // The loan must be gone and the reachable money must have fallen by more than 25.
            Check(bank.Loans.Count == 0 && gm.Wallet.Coins + bank.Deposit < before - 25,
                $"collectors take an overdue debt from your money ({before} -> {gm.Wallet.Coins + bank.Deposit})");
            Check(gm.Estate.Log.Exists(l => l.Text.Contains("counting house's men")),
                "the collection is written in the ledger log");

            // Builds the ledger directly, without opening a menu, to check the Bank page content.
            GrowMenus.Page = GrowMenus.LedgerPage.Bank;
            var ledger = GrowMenus.Ledger(gm);
            Check(ledger.Rows.Exists(r => r.Text != null && r.Text.StartsWith("On account")),
                "ledger has a Bank page");
            // Resets the shared static page to Overview.
            GrowMenus.Page = GrowMenus.LedgerPage.Overview;
        }

        /// <summary>Makes sure there is a bolt of cloth to pawn.</summary>
        private static void EnsureCloth(GameManager gm)
        {
            // Adds exactly one bolt only when there is none, so an existing stock is left as it
            // is.
            if (gm.Estate.Goods.Cloth < 1) gm.Estate.Goods.Add(Good.Cloth, 1);
        }

        /// <summary>
        /// Works through the small paid jobs across three game days, each at the hour it is open:
        /// watch, night market, fishing, inn kitchen, tofu mill, waiting tables and the dice den,
        /// and checks that a hired porter earns while time passes.
        /// </summary>
        private IEnumerator OddJobChecks(GameManager gm)
        {
            gm.CloseMenu();
            var jobs = gm.Estate.Jobs;
            // The jobs run from the next day on, so the clock moves forward from wherever the
            // earlier checks left it.
            int day = gm.Clock.DayIndex + 1;
            if (gm.Wallet.Coins < 200) gm.Wallet.Earn(200);
            // Energy and satiety are raised so tiredness or hunger cannot block any job.
            gm.Needs.Energy = 95f;
            gm.Needs.Satiety = 90f;

            // --- the night watch: strike every gong ---
            SetHour(gm, day, 20);
            var hut = FindFirstObjectByType<WatchHut>();
            var gongs = FindObjectsByType<GongPost>(FindObjectsSortMode.None);
            // The town is expected to have exactly four gong posts.
            Check(hut != null && gongs.Length == 4, $"watch hut and {gongs.Length} gong posts are in the town");
            Check(hut.Prompt(gm).StartsWith("E:"), "the watch hut takes on watchmen at night");
            hut.Interact(gm);
            int coins = gm.Wallet.Coins;
            // Strikes every gong in array order; one full round must pay 6 wen at once and count
            // one round.
            foreach (var gong in gongs) gong.Interact(gm);
            Check(gm.Wallet.Coins == coins + 6 && jobs.RoundsTonight == 1,
                $"a full round of the watch pays at once (+{gm.Wallet.Coins - coins} wen)");
            Check(gongs[0].Prompt(gm).Contains("struck"), "a struck gong says so until the next watch");

            // --- the night market ---
            FindFirstObjectByType<NightMarketPitch>().Interact(gm);
            Check(gm.MenuOpen && gm.MenuBuilder.Invoke().Title.StartsWith("Night market"),
                "the night market pitch opens its screen at 20:00");
            coins = gm.Wallet.Coins;
            // Renting costs 3 and baking costs 10, so the purse must fall by 13 while ten cakes
            // are made.
            Check(Press(gm, "Rent a pitch") && Press(gm, "Bake") && jobs.Cakes == 10
                  && gm.Wallet.Coins == coins - 3 - 10,
                "rented a pitch and baked sesame cakes");
            coins = gm.Wallet.Coins;
            double minutes = gm.Clock.TotalMinutes;
            // One hour of crying wares must sell at least one cake, earn money and move the clock
            // by at least 59 minutes, which allows for floating-point rounding.
            Check(Press(gm, "Cry your wares") && jobs.Cakes < 10 && gm.Wallet.Coins > coins
                  && gm.Clock.TotalMinutes - minutes >= 59,
                $"an hour at the night market sells cakes ({10 - jobs.Cakes} sold, +{gm.Wallet.Coins - coins} wen)");
            gm.CloseMenu();

            // --- fishing at the jetty ---
            SetHour(gm, day + 1, 6);
            FindFirstObjectByType<FishingSpot>().Interact(gm);
            // A rod must be cut before fishing; from 06:00, three hours of fishing bring the clock
            // to at least 09:00.
            Check(Press(gm, "Cut a rod") && jobs.HasRod, "cut a bamboo rod at the jetty");
            for (int i = 0; i < 3; i++) Press(gm, "Fish for an hour");
            Check(gm.Clock.Hour >= 9, "fishing passes the hours");

            // hired porters keep working while you pass the time
            var porter = gm.Estate.Workers.Find(w => w.Job == WorkerJob.Porter);
            if (porter == null && gm.Estate.Workers.Count > 0)
            {
                porter = gm.Estate.Workers[0];
                gm.Estate.Assign(porter, WorkerJob.Porter, null);
            }
            if (porter != null)
            {
                // Full diligence keeps the hired porter working in every passed hour.
                porter.Diligence = 1f;
                int before = gm.Wallet.Coins;
                // One more fishing hour; the pass-time note must mention the porters' carrying.
                Press(gm, "Fish for an hour");
                Check(gm.Wallet.Coins > before && gm.LastPassNote != null
                      && gm.LastPassNote.Contains("porters carried"),
                    $"porters earn while you fish, and you're told (+{gm.Wallet.Coins - before} wen: {gm.LastPassNote})");
            }
            // If the fishing hours caught nothing, one fish is planted for today so the kitchen
            // sale can still be tested.
            if (jobs.Fish == 0)
            {
                jobs.Fish = 1;
                jobs.FishDay = gm.Clock.DayIndex;
            }
            int fish = jobs.Fish;
            gm.CloseMenu();

            // --- the inn kitchen buys the catch ---
            var kitchen = FindFirstObjectByType<InnKitchen>();
            kitchen.Interact(gm);
            coins = gm.Wallet.Coins;
            // The kitchen is expected to pay 3 wen a fish; for example, 2 fish must add 6 wen.
            Check(Press(gm, "Sell") && jobs.Fish == 0 && gm.Wallet.Coins == coins + fish * 3,
                $"sold {fish} fish at the inn kitchen (+{gm.Wallet.Coins - coins} wen)");
            gm.CloseMenu();

            // --- the tofu workshop before dawn ---
            SetHour(gm, day + 2, 3);
            gm.Needs.Energy = 95f;
            var mill = FindFirstObjectByType<TofuMill>();
            coins = gm.Wallet.Coins;
            Check(mill.Prompt(gm).StartsWith("E:"), "the tofu workshop wants hands at 03:00");
            mill.Interact(gm);
            // The shift must pay 8 wen and end at 05:00.
            Check(gm.Wallet.Coins == coins + 8 && gm.Clock.Hour == 5,
                $"ground soybeans before dawn (+{gm.Wallet.Coins - coins} wen, now {gm.Clock.Hour}:00)");

            // --- waiting tables in the evening ---
            SetHour(gm, day + 2, 19);
            gm.Needs.Energy = 95f;
            kitchen.Interact(gm);
            coins = gm.Wallet.Coins;
            // From 19:00 the shift must end at 21:00 and pay at least 5 wen.
            Check(Press(gm, "Wait tables") && gm.Wallet.Coins >= coins + 5 && gm.Clock.Hour == 21,
                $"waited tables in the evening rush (+{gm.Wallet.Coins - coins} wen)");
            gm.CloseMenu();

            // --- the gambling den ---
            SetHour(gm, day + 2, 23);
            FindFirstObjectByType<GamblingDen>().Interact(gm);
            coins = gm.Wallet.Coins;
            // The "Big (5)" stake either wins or loses 5 wen, so the purse must change by exactly
            // 5 either way.
            Check(gm.MenuOpen && Press(gm, "Big (5)") && Math.Abs(gm.Wallet.Coins - coins) == 5,
                $"threw dice at the den at 23:00 ({gm.Wallet.Coins - coins:+0;-0} wen)");
            gm.CloseMenu();

            // Each of these Chinese place names must be on the map.
            Check(new[] { "更铺", "夜市", "豆腐坊", "钓台", "赌坊" }
                    .All(name => MapView.Places.Exists(p => p.Chinese == name)),
                "the new work spots are marked on the map");
            // EarnedTotal adds up the pay from every odd job taken so far.
            Check(jobs.EarnedTotal > 0, $"odd jobs have paid {jobs.EarnedTotal} wen in all");
            // Needs are restored so the later check groups start from a comfortable state.
            gm.Needs.Energy = 90f;
            gm.Needs.Satiety = 90f;
            yield return null;
        }

        /// <summary>Presses a button in the current menu.</summary>
        private bool Press(GameManager gm, string label)
        {
            // Builds the current menu afresh and looks the button up by label; with no menu, or no
            // button with that label, nothing is clicked.
            var b = gm.MenuBuilder?.Invoke()?.Find(label);
            // A disabled button is treated like a missing one, so a check that relies on Press
            // fails rather than clicking a blocked action.
            if (b == null || !b.Enabled) return false;
            b.OnClick.Invoke();
            // True only means the click ran; callers confirm its effect by reading game state.
            return true;
        }

        /// <summary>
        /// Sets up enemies and plots by hand and plays them through: the map, a feud, a bodyguard,
        /// a hired killer at the inn, a trial of the employer, an ambush, a peace offer and a
        /// reload, then clears every enemy so later checks are not disturbed.
        /// </summary>
        private IEnumerator EnemyChecks(GameManager gm)
        {
            var state = gm.Enemies;
            var foes = gm.Foes;
            // Warrants left from the crime checks are cleared so an arrest cannot cut into the
            // fights.
            gm.Crimes.Warrants.Clear();
            gm.Wallet.Earn(800);
            gm.Needs.Health = 100f;
            gm.Needs.Satiety = 90f;
            gm.Needs.Energy = 90f;

            int day = gm.Clock.DayIndex;
            SetHour(gm, day, 12);
            gm.Controller.Teleport(new Vector3(0f, 0.1f, 0f), 0f);
            yield return null;

            // Exactly three ruffian records are expected.
            Check(gm.Npcs.All.FindAll(r => r.Role == NpcRole.Ruffian).Count == 3,
                "three dockside toughs live in town");

            // The map view: open it, check it marks the places, close it
            gm.OpenMap();
            yield return null;
            // Opening the map must also count as an open menu and must have rendered a picture.
            Check(gm.MapOpen && gm.MenuOpen && gm.Map.Picture != null,
                "M opens the map with a rendered picture of the town");
            Check(MapView.Places.Count >= 20 &&
                  MapView.Places.TrueForAll(pl => !string.IsNullOrEmpty(pl.What)),
                $"the map marks {MapView.Places.Count} places, " +
                "each saying what you can do there");
            // Converts the world origin onto a 1000 × 1000 map rectangle; its x must land between
            // 450 and 550, that is, near the middle.
            var here = MapView.ToMap(new Vector3(0f, 0f, 0f),
                new Rect(0f, 0f, 1000f, 1000f));
            Check(here.x > 450f && here.x < 550f, $"map coordinates line up with the world ({here.x:0},{here.y:0})");
            gm.CloseMenu();
            Check(!gm.MapOpen && !gm.MenuOpen, "the map closes");

            // pick a townsperson to fall out with
            var foe = gm.Npcs.All.Find(r => r.Role == NpcRole.Townsfolk &&
                !r.Away(day) && gm.Estate.WorkerFor(r.Id) == null);
            // A strongly negative memory is planted, then one feud day turns it into an enemy with
            // hatred of at least 40.
            gm.Social.Remember(foe.Id, day, "crime", "beat me and left me in the gutter",
                -85f, -40f, 0f, false, true);
            Feuds.ProcessDay(state, foes.Context(day, new System.Random(1)));
            var enemy = state.EnemyOf(foe.Id);
            Check(enemy != null && enemy.Hatred >= 40f,
                $"{foe.Name} becomes your enemy (hatred {enemy?.Hatred:0})");
            // Marking the enemy as known lets the Enemies ledger page list them.
            enemy.Known = true;

            // ledger page shows them
            GrowMenus.Page = GrowMenus.LedgerPage.Enemies;
            gm.OpenMenu(() => GrowMenus.Ledger(gm));
            var led = gm.MenuBuilder.Invoke();
            Check(led.Rows.Exists(r => r.Text != null && r.Text.Contains(foe.Name)),
                "the Enemies ledger page lists them");
            gm.CloseMenu();
            GrowMenus.Page = GrowMenus.LedgerPage.Overview;

            // --- a bodyguard ---
            if (foes.GuardCandidate() == null)
            {
                // make sure someone is free to hire: clear a ruffian's record
                var pick = gm.Npcs.All.Find(r =>
                    r.Role == NpcRole.Ruffian && r.Male && r.Age <= 45 &&
                    !r.Dead && gm.Estate.WorkerFor(r.Id) == null);
                if (pick != null)
                {
                    pick.JailedUntil = 0;
                    gm.Social.MindOf(pick.Id).Affinity = 0f;
                    gm.Crimes.Gone.RemoveAll(g => g.NpcId == pick.Id);
                    gm.Crimes.Jail.RemoveAll(j => j.NpcId == pick.Id);
                    var tough = state.EnemyOf(pick.Id);
                    if (tough != null) state.Enemies.Remove(tough);
                    state.Plots.RemoveAll(p => p.Hired == pick.Id);
                }
            }
            int coinsBeforeGuard = gm.Wallet.Coins;
            // Hiring must cost exactly 12 wen and set the guard id.
            string hire = foes.HireGuard();
            gm.Toast(hire, 4);
            int guard = state.Guard;
            Check(guard >= 0 && gm.Wallet.Coins == coinsBeforeGuard - 12,
                $"hired a bodyguard ({gm.Npcs.Get(guard)?.Name}, " +
                $"{gm.Npcs.Get(guard)?.Title}): {hire}");
            NPCBody guardBody = null;
            // Polls every 0.4 seconds for up to 4 seconds until the guard's body exists and is
            // following the player.
            for (float t = 0f; t < 4f && (guardBody == null || guardBody.FollowTarget != gm.PlayerTransform); t += 0.4f)
            {
                yield return new WaitForSeconds(0.4f);
                guardBody = gm.Bubble.BodyOf(guard);
            }
            Check(guardBody != null && guardBody.FollowTarget == gm.PlayerTransform,
                "the bodyguard's body walks at your shoulder");

            // --- a hired blade ---
            foreach (var tough in gm.Npcs.All)
            {
                // The remaining ruffians are cleared the same way, apart from the bodyguard and
                // the dead, so one is free to be hired as a blade.
                if (tough.Role == NpcRole.Ruffian && tough.Id != state.Guard && !tough.Dead)
                {
                    // clear the other toughs' records the same way
                    tough.JailedUntil = 0;
                    gm.Social.MindOf(tough.Id).Affinity = 0f;
                    gm.Crimes.Gone.RemoveAll(g => g.NpcId == tough.Id);
                    gm.Crimes.Jail.RemoveAll(j => j.NpcId == tough.Id);
                    state.Plots.RemoveAll(p => p.Hired == tough.Id);
                }
            }
            // Asks with seed 3 whether a ruffian can be hired; when none can, one is brought back
            // to life and released.
            if (Feuds.Ruffian(foes.Context(day, new System.Random(3)), enemy.NpcId, state) == null)
            {
                // bring one back so there is a blade to hire
                var ruffian = gm.Npcs.All.Find(r =>
                    r.Role == NpcRole.Ruffian && r.Id != state.Guard && r.Id != enemy.NpcId);
                if (ruffian != null)
                {
                    ruffian.Dead = false;
                    ruffian.JailedUntil = 0;
                    gm.Crimes.Gone.RemoveAll(g => g.NpcId == ruffian.Id);
                }
            }
            // Uses the same seed 3 as the probe above, so Hatch gets the same random draws.
            var plot = Feuds.Hatch(state, enemy, PlotKind.HiredBlade,
                foes.Context(day, new System.Random(3)));
            Check(plot.Hired >= 0 && gm.Npcs.Get(plot.Hired).Role == NpcRole.Ruffian,
                $"{foe.Name} hires {gm.Npcs.Get(plot.Hired)?.Name} to kill you for {plot.Fee} wen");
            // The plot is pushed straight to Ready and aimed at the inn.
            plot.Stage = PlotStage.Ready;
            plot.TargetSleep = "inn";

            // sleep somewhere else: the killer comes to the inn for nothing
            var spots = FindObjectsByType<SleepSpot>(FindObjectsSortMode.None);
            // The free sleeping spot is the temple and the paid one is the inn.
            var temple = Array.Find(spots, x => x.Price == 0);
            var inn = Array.Find(spots, x => x.Price > 0);
            gm.Controller.Teleport(temple.transform.position + new Vector3(-1.5f, 0f, 0f), 90f);
            SetHour(gm, gm.Clock.DayIndex, 22);
            temple.Interact(gm);
            yield return new WaitUntil(() => gm.State == GameState.Playing && gm.Fade <= 0f);
            // Sleeping at the temple must count a miss, clear the plot's target and start no
            // fight.
            Check(foes.Fight == null && plot.Misses == 1 && plot.TargetSleep == null,
                "slept somewhere new, and the killer came to the inn for nothing");
            Check(state.SleepLoc == "temple", "where you sleep is remembered (" + state.SleepLoc + ")");

            // sleep at the inn: he comes in the night
            plot.TargetSleep = "inn";
            gm.Controller.Teleport(inn.transform.position + new Vector3(0f, 0f, 1.5f), 180f);
            SetHour(gm, gm.Clock.DayIndex, 22);
            inn.Interact(gm);
            // The attack may kill the player, so game over also ends the wait.
            yield return new WaitUntil(() =>
                gm.Fade <= 0f && (gm.State == GameState.Playing || gm.State == GameState.GameOver));
            yield return null;
            Check(foes.Fight != null && gm.ModalOpen && foes.Fight.InBed,
                "a hired blade comes for you in the night");
            Check(gm.MenuBuilder != null && gm.MenuBuilder.Invoke().Title.Contains("In the dark")
                  && gm.MenuBuilder.Invoke().Find("Fight back") != null,
                "the night-attack screen offers a fight");
            gm.CloseMenu();
            Check(gm.ModalOpen, "you can't walk away from a knife (Esc does nothing)");
            // The player is given a knife, and health is reset before each of up to 25 "Fight
            // back" presses so the fight ends with him subdued rather than with the player dead.
            gm.Crimes.HasKnife = true;
            for (int i = 0; i < 25 && foes.Fight != null && !foes.Fight.Subdued; i++)
            {
                gm.Needs.Health = 100f;
                Press(gm, "Fight back");
            }
            Check(foes.Fight != null && foes.Fight.Subdued, "fought him off (knife and bodyguard)");
            // The button label includes the quotation marks.
            Press(gm, "\"Who sent you?\"");
            Check(state.Confessions.Contains(plot.Id) && plot.Exposed,
                "he names " + foe.Name + " as his employer");
            int casesBefore = gm.Crimes.Cases.Count;
            // Dragging him in must close the fight and the menu and open two cases: one against
            // the blade and a conspiracy case against his employer.
            Press(gm, "Drag him to the yamen");
            var conspiracy = gm.Crimes.Cases.Find(c => c.Kind == CrimeKind.Conspiracy && c.Culprit == foe.Id);
            Check(foes.Fight == null && !gm.MenuOpen && conspiracy != null
                  && gm.Crimes.Cases.Count == casesBefore + 2,
                "dragged him to the yamen: cases against him and his employer");
            // Three seeded justice days give the conspiracy case time to close with the employer
            // exiled.
            for (int i = 1; i <= 3; i++)
                Justice.ProcessDay(gm.Crimes, gm.Law.Context(gm.Clock.DayIndex + i, new System.Random(i)));
            Check(conspiracy != null && conspiracy.Status == CaseStatus.Closed
                  && conspiracy.Accused == foe.Id && gm.Crimes.IsGone(foe.Id),
                "the yamen exiles " + foe.Name + " for plotting murder");
            // Writes the exile onto the NPC records.
            Justice.ApplyNpcStatus(gm.Crimes, gm.Npcs, gm.Clock.DayIndex);

            // --- a second enemy, and an ambush on the dark field path ---
            var foe2 = gm.Npcs.All.Find(r =>
                (r.Role == NpcRole.Porter || r.Role == NpcRole.Townsfolk) && r.Male && r.Age < 50 &&
                !r.Away(gm.Clock.DayIndex) && r.Id != guard && r.Id != foe.Id &&
                gm.Estate.WorkerFor(r.Id) == null);
            gm.Social.Remember(foe2.Id, gm.Clock.DayIndex, "crime", "robbed me",
                -90f, -40f, 0f, false, true);
            Feuds.ProcessDay(state, foes.Context(gm.Clock.DayIndex, new System.Random(2)));
            var enemy2 = state.EnemyOf(foe2.Id);
            Check(enemy2 != null, foe2.Name + " becomes an enemy too");
            // Without the second enemy the ambush cannot be staged, so the method stops here.
            if (enemy2 == null) yield break;

            var plot2 = Feuds.Hatch(state, enemy2, PlotKind.Revenge,
                    foes.Context(gm.Clock.DayIndex, new System.Random(4)));
            // A revenge plot set to Ready, with the player sent to a fixed spot at 22:00 and
            // nearby bodies refreshed.
            plot2.Stage = PlotStage.Ready;
            SetHour(gm, gm.Clock.DayIndex, 22);
            gm.Npcs.TickHour(gm.Clock.DayIndex, 22);
            gm.Controller.Teleport(new Vector3(0f, 0.1f, -32f), 180f);
            gm.Bubble.Refresh();
            // Ambushes are switched on only for this wait and off again right after it.
            foes.Ambushes = true; // verify the dark attack itself here
            float waited = 0f;
            // Holds the player on the spot every frame for up to 45 seconds of scaled game time
            // while waiting for the attack.
            while (foes.Fight == null && waited < 45f)
            {
                waited += Time.deltaTime;
                gm.Controller.Teleport(new Vector3(0f, 0.1f, -32f), 180f);
                yield return null;
            }
            foes.Ambushes = false;
            Check(foes.Fight != null && !foes.Fight.InBed && foes.Fight.Attacker.Id == foe2.Id,
                $"ambushed on the dark field path by {foe2.Name} ({waited:0.0}s)");
            Check(gm.MenuBuilder != null &&
                  gm.MenuBuilder.Invoke().Find("Run") != null &&
                  gm.MenuBuilder.Invoke().Find("Beg for your life") != null,
                "an ambush lets you run or beg");
            // Running away, with health reset each time, may take several presses; at most 25 are
            // made.
            for (int i = 0; i < 25 && foes.Fight != null; i++)
            {
                gm.Needs.Health = 100f;
                Press(gm, "Run");
            }
            // Escaping ends the fight but leaves the plot Ready.
            Check(foes.Fight == null && plot2.Stage == PlotStage.Ready,
                "ran for it; they'll try again another night");
            int coins = gm.Wallet.Coins;
            string msg = foes.MakePeace(enemy2);
            // The comparison reads as (EnemyOf is null) == (plot abandoned): the peace must cost
            // coins, and the enemy must be gone exactly when the plot is abandoned.
            Check(gm.Wallet.Coins < coins && state.EnemyOf(foe2.Id) == null == (plot2.Stage == PlotStage.Abandoned),
                "sent a go-between: " + msg);
            // The plot count is taken before saving so it can be compared after the reload.
            int plots = state.Plots.Count;
            gm.SaveGame(false);
            gm.ContinueLife();
            gm.Law.TownCrime = false;
            yield return null;
            // The last night was spent at the inn, so the reloaded sleep location must be "inn".
            Check(gm.Enemies.Guard == guard && gm.Enemies.Plots.Count == plots &&
                  gm.Enemies.SleepLoc == "inn",
                "load restores the bodyguard, plots and where you sleep");
            gm.Toast(gm.Foes.DismissGuard(), 4);
            Check(gm.Enemies.Guard < 0, "dismissed the bodyguard");
            // Every active plot is abandoned and the enemy list emptied, so no attack can
            // interrupt the later checks.
            foreach (var p in gm.Enemies.Plots)
                if (gm.Enemies.Active(p)) Feuds.Abandon(gm.Enemies, p, gm.Clock.DayIndex, "test over");
            gm.Enemies.Enemies.Clear();
        }

        /// <summary>
        /// Files a reported assault between townspeople, lets a day pass so it reaches the docket,
        /// and convicts from the yamen screen; this needs the player to hold office, which
        /// SocietyChecks granted earlier.
        /// </summary>
        private IEnumerator DocketChecks(GameManager gm)
        {
            CrimeState cst = gm.Crimes;
            Check(gm.Career.Office != Ancient.Career.Office.None, "an official for the docket check");

            // a reported assault with two witnesses
            int day = gm.Clock.DayIndex;
            SetHour(gm, day, 9);
            // docket[0] is the culprit, docket[1] the victim and first witness, docket[2] the
            // second witness; at least three present townsfolk are assumed.
            var docket = gm.Npcs.All.FindAll(r =>
                !r.Away(day) && r.Role == NpcRole.Townsfolk);
            CrimeCase cFile = Justice.Open(cst, CrimeKind.Assault,
                docket[0].Id, docket[1].Id, day - 1, 600,
                "market_street", "market street", 0, false);
            cFile.VictimAware = true;
            // AddWitness returns the witness entry, which is marked reported at once.
            Justice.AddWitness(cFile, docket[1].Id, 0.95f, docket[0].Id)
                .Reported = true;
            Justice.AddWitness(cFile, docket[2].Id, 0.8f, docket[0].Id)
                .Reported = true;
            // The report is dated the day before so the day that passes next puts the case on the
            // docket.
            Justice.MarkReported(cFile, day - 1, docket[1].Id);

            // a day later the case is on the official's docket
            gm.Clock.Advance(GameClock.MinutesPerDay);
            Check(cFile.OnDocket, "a criminal case lands on the official's desk");

            // hear it from the bench
            SetHour(gm, gm.Clock.DayIndex, 9);
            gm.CloseMenu();
            gm.OpenMenu(() => SocietyMenus.Yamen(gm));
            // The button label is "Convict " followed by the accused's name.
            Check(Press(gm, "Convict " + docket[0].Name), "convicted from the bench");
            // Conviction must close the case, name docket[0] as accused and take that person away.
            Check(cFile.Status == CaseStatus.Closed && cFile.Accused == docket[0].Id
                  && gm.Npcs.Get(docket[0].Id).Away(gm.Clock.DayIndex),
                "the guilty are punished");
            gm.CloseMenu();
            yield return null;
        }

        /// <summary>
        /// Covers conversation in offline rules: hiring by talk, being remembered, dismissal and
        /// gossip. It then tries a live model reply, and takes a career from primer through exams
        /// to office, a petition and a salary, checking that the ledger pages render and that a
        /// reload keeps it all.
        /// </summary>
        private IEnumerator SocietyChecks(GameManager gm)
        {
            var estate = gm.Estate;
            var talk = gm.Talk;
            int day = gm.Clock.DayIndex;
            SetHour(gm, day, 10);
            // A large sum so the primer, lessons and any wages cannot fail for lack of money.
            gm.Wallet.Earn(2000);
            Check(gm.Social != null && gm.Career != null, "society and career exist");
            Check(gm.Npcs.All.Exists(r => r.Role == NpcRole.Magistrate) &&
                  gm.Locations.Has("yamen"),
                "the yamen and its magistrate exist");

            // --- conversation: talk a porter into a job (offline rules) ---
            Talk.ForceOffline = true;
            NPCRecord porter = gm.Npcs.All.Find(r => r.Role == NpcRole.Porter
                && estate.WorkerFor(r.Id) == null && !r.Away(day));
            _log.AppendLine($"SMOKE NOTE: after the crime checks {porter.Name} feels " +
                $"{gm.Social.MindOf(porter.Id).Affinity:0} toward you; reset to neutral for the hiring check");
            // Affinity is raised to at least 5 only, so an already higher value is kept.
            gm.Social.MindOf(porter.Id).Affinity = Mathf.Max(5f, gm.Social.MindOf(porter.Id).Affinity);
            talk.Begin(porter);
            // A greeting is expected to leave exactly two turns, with no reply pending.
            Check(talk.Active && talk.Turns.Count == 2 && !talk.Waiting,
                "conversation opens with a greeting");
            Check(gm.MenuOpen, "talking locks the player like a menu");
            talk.PlayerSays("I need a strong back. Will you work for me?");
            Check(estate.WorkerFor(porter.Id) != null,
                "talked " + porter.Name + " into a job without the broker");
            talk.End();
            // After talking, the menu lock must lift and the porter must count as known.
            Check(!gm.MenuOpen && gm.Social.Knows(porter.Id),
                "conversation ends and is remembered");
            Check(gm.Social.MindOf(porter.Id).Affinity > 5f,
                $"being hired made them like you ({gm.Social.MindOf(porter.Id).Affinity:0})");

            var worker = estate.WorkerFor(porter.Id);
            // Dismissing the new hand must leave a "dismissed" memory for this porter.
            estate.Dismiss(worker, gm.Clock.DayIndex);
            Check(gm.Social.MindOf(porter.Id).Memories.Exists(m => m.Kind == "dismissed"),
                "they remember being dismissed");

            // ...and the gossip spreads to others over a few days
            gm.Clock.Advance(4 * (double)GameClock.MinutesPerDay);
            // Gossip counts when another person holds a "heard" memory whose origin is this
            // porter.
            bool heard = gm.Social.State.Minds.Exists(m =>
                m.NpcId != porter.Id && m.Memories.Exists(x => x.Origin == porter.Id && x.Kind == "heard"));
            Check(heard, "gossip about the dismissal spread to others");

            // --- LLM conversation, if Ollama is up: a reply may take minutes
            // on modest hardware, so this check has its own time budget ---
            Talk.ForceOffline = false;
            // WarmUp is called before the talk begins, and the waits below use real time so they
            // are not affected by game speed.
            talk.WarmUp();
            var cook = gm.Npcs.All.Find(r => r.Role == NpcRole.NoodleCook);
            talk.Begin(cook);
            float t0 = Time.realtimeSinceStartup;
            while (talk.Waiting && Time.realtimeSinceStartup - t0 < 150f) yield return null;
            talk.PlayerSays("Good day! What does a bowl of noodles cost here?");
            while (talk.Waiting && Time.realtimeSinceStartup - t0 < 180f) yield return null;
            var turns = talk.Turns;
            var answer = turns[turns.Count - 1];
            // When the model is offline only a note is logged, so the run does not fail on a
            // machine without Ollama.
            if (Talk.Llm == LlmState.Offline)
                _log.AppendLine("SMOKE NOTE: Ollama offline, LLM check skipped");
            else
            {
                // The last turn must come from the NPC and have been produced by the model.
                Check(!answer.FromPlayer && answer.FromModel,
                    $"Llama answered in character ({Time.realtimeSinceStartup - t0:0.0}s)");
                _log.AppendLine($"SMOKE NOTE: {cook.Name} (llama): \"{answer.Text}\"");
                foreach (var t in talk.Turns)
                    if (!t.FromPlayer) _log.AppendLine($"SMOKE NOTE:   npc turn: {t.Text} [model={t.FromModel}]");
            }
            talk.End();
            // Offline rules are switched back on for the rest of the run.
            Talk.ForceOffline = true;

            // --- career: buy a primer, study, find a guarantor, sit the exams ---
            day = gm.Clock.DayIndex;
            SetHour(gm, day, 10);
            var c = gm.Career;
            FindFirstObjectByType<BookshopCounter>().Interact(gm);
            // The label is matched only up to the price.
            Check(Press(gm, "Buy (25") && c.HasPrimer, "bought a primer");
            gm.CloseMenu();
            gm.Needs.Energy = 90f;
            gm.Needs.Satiety = 90f;
            FindFirstObjectByType<StudyDesk>().Interact(gm);
            // A study session at the temple desk must raise learning above zero.
            Check(c.Learning > 0f, $"studied at the temple desk (learning {c.Learning:0.0})");
            // The clock is put back to 10:00 so the school is open for a lesson.
            SetHour(gm, gm.Clock.DayIndex, 10);
            float learned = c.Learning;
            FindFirstObjectByType<SchoolDesk>().Interact(gm);
            Check(Press(gm, "Take a lesson") && c.Learning > learned,
                $"took a lesson (learning {c.Learning:0.0})");
            gm.CloseMenu();

            var teacher = gm.Npcs.All.Find(r => r.Role == NpcRole.Teacher);
            talk.Begin(teacher);
            talk.PlayerSays("Will you vouch for me at the exams?");
            // At base standing the teacher must refuse, leaving GuarantorId negative.
            Check(c.GuarantorId < 0, "a stranger won't vouch for you");
            talk.End();
            var mind = gm.Social.MindOf(teacher.Id);
            // After affinity 45 and trust 50 are set, the same request must make him the
            // guarantor.
            mind.Affinity = 45f;
            mind.Trust = 50f;
            talk.Begin(teacher);
            talk.PlayerSays("Will you vouch for me at the exams?");
            Check(c.GuarantorId == teacher.Id, "the schoolmaster agrees to vouch once he likes you");
            talk.End();

            // Registration is aimed at day 32 of the current year, or of the next year if that day
            // has passed; for example, on day 40 of year 0, day 32 has passed, so the next year's
            // day 32 is used.
            int registerDay = Scholar.YearOf(gm.Clock.DayIndex) * GameClock.DaysPerYear + 30 + 2;
            if (registerDay <= gm.Clock.DayIndex) registerDay += GameClock.DaysPerYear;
            gm.Clock.Advance((registerDay - gm.Clock.DayIndex) * (double)GameClock.MinutesPerDay);
            SetHour(gm, gm.Clock.DayIndex, 10);
            var board = FindFirstObjectByType<ExamBoard>();
            board.Interact(gm);
            Check(Press(gm, "Register") && c.RegisteredYear == Scholar.YearOf(gm.Clock.DayIndex),
                "registered for the prefectural exam");
            gm.CloseMenu();

            // Learning is set high enough to pass, and all needs are reset so illness or tiredness
            // cannot block entering the hall.
            c.Learning = 96f;
            int examDay = Scholar.YearOf(gm.Clock.DayIndex) * GameClock.DaysPerYear + Scholar.PrefecturalDayOfYear;
            gm.Clock.Advance((examDay - gm.Clock.DayIndex) * (double)GameClock.MinutesPerDay);
            SetHour(gm, examDay, 7);
            gm.Needs.Energy = 90f;
            gm.Needs.Satiety = 90f;
            gm.Needs.Health = 100f;
            gm.Needs.Sick = false;
            board.Interact(gm);
            // Passing the prefectural exam must grant the Recommended degree.
            bool passed = Press(gm, "Enter the hall") && c.Degree == Degree.Recommended;
            Check(passed, "passed the prefectural exam (" +
                (c.Record.Count > 0 ? c.Record[c.Record.Count - 1] : "") + ")");

            // Day 1 of the following year, when the trip to the capital is made.
            int spring = (Scholar.YearOf(gm.Clock.DayIndex) + 1) * GameClock.DaysPerYear + 1;
            gm.Clock.Advance((spring - gm.Clock.DayIndex) * (double)GameClock.MinutesPerDay);
            SetHour(gm, spring, 8);
            gm.Needs.Energy = 90f;
            gm.Needs.Satiety = 90f;
            gm.Needs.Health = 100f;
            gm.Needs.Sick = false;
            board.Interact(gm);
            Check(Press(gm, "Set out"), "set out for the capital");
            // The journey runs behind a fade, so the checks wait until play resumes.
            yield return new WaitUntil(() => gm.State == GameState.Playing && gm.Fade <= 0f);
            Check(c.Degree == Degree.Jinshi && c.Office == Ancient.Career.Office.Registrar,
                $"became jinshi and county Registrar ({c.Office})");
            // At least 25 days must have passed since setting out.
            Check(gm.Clock.DayIndex >= spring + 25, "the journey took weeks");

            // --- office: a petition, and a salary ---
            int dutyDay = gm.Clock.DayIndex;
            // A rest day is skipped, since petitions are heard on working days.
            if (Scholar.RestDay(dutyDay))
            {
                gm.Clock.Advance(GameClock.MinutesPerDay);
                dutyDay++;
            }
            SetHour(gm, dutyDay, 9);
            FindFirstObjectByType<YamenDesk>().Interact(gm);
            // Ruling on a petition must record that day as the last duty day.
            Check(Press(gm, "Rule for") && c.LastDutyDay == dutyDay, "heard and judged a petition");
            gm.CloseMenu();
            int coins = gm.Wallet.Coins;
            gm.Clock.Advance(GameClock.MinutesPerDay);
            // Salary is at least 40 wen a day, less the estate wages paid over the same day.
            Check(gm.Wallet.Coins >= coins + 40 - estate.DailyWages(), "an official's salary is paid");

            bool pagesOk = true;
            foreach (var page in new[] { GrowMenus.LedgerPage.People, GrowMenus.LedgerPage.Career })
            {
                GrowMenus.Page = page;
                // An exception thrown while building a page would stop the coroutine and skip the
                // final summary, so it is caught, logged and counted as a failure instead.
                try
                {
                    pagesOk &= GrowMenus.Ledger(gm).Rows.Count > 3;
                }
                catch (Exception ex)
                {
                    pagesOk = false;
                    Debug.LogException(ex);
                }
            }
            Check(pagesOk, "People and Career ledger pages render");

            // The porter's affinity is taken just before saving and must match after the reload
            // within 0.01.
            float affinity = gm.Social.MindOf(porter.Id).Affinity;
            gm.SaveGame(false);
            gm.ContinueLife();
            yield return null;
            Check(gm.Career.Office == Ancient.Career.Office.Registrar && gm.Career.GuarantorId == teacher.Id,
                "load restores degree, office and guarantor");
            Check(Mathf.Abs(gm.Social.MindOf(porter.Id).Affinity - affinity) < 0.01f
                  && gm.Social.MindOf(porter.Id).Memories.Count > 0,
                "load restores what people think of you");
        }

        /// <summary>
        /// Builds up the estate: hires a hand and watches their body haul sacks and get paid,
        /// leases and farms a paddy, sells the rice, buys and builds a cottage and moves in, trades
        /// with the visiting trader, and runs a shop with a clerk, a fisher and a curio tray, then
        /// checks all ledger pages and a reload.
        /// </summary>
        private IEnumerator GrowChecks(GameManager gm)
        {
            var estate = gm.Estate;
            // The estate must start with 15 paddies and 4 properties.
            Check(estate != null && estate.Plots.Count == 15 && estate.Properties.Count == 4,
                "estate exists: 15 paddies, 4 buildings");

            // --- broker: hire a hand and send them to the docks ---
            gm.Wallet.Earn(3000); // beyond wages and food
            int day = gm.Clock.DayIndex;
            SetHour(gm, day, 10);
            FindFirstObjectByType<BrokerDesk>().Interact(gm);
            Check(gm.MenuOpen, "broker opens a menu");
            // Hiring must leave exactly one worker, who is the hand reused in later check groups.
            Check(Press(gm, "Hire") && estate.Workers.Count == 1,
                $"hired a worker at the broker ({estate.Workers.Count})");
            var hand = estate.Workers[0];
            Check(gm.MenuBuilder != null && gm.MenuBuilder.Invoke().Title.StartsWith("Work for"),
                "hiring opens the job screen");
            // Sending the hand to deliver sacks must make them a porter working at "docks".
            Check(Press(gm, "Deliver sacks") && hand.Job == WorkerJob.Porter
                  && gm.Npcs.Get(hand.NpcId).WorkLocation == "docks",
                "sent the new hand to carry sacks at the docks");
            Check(gm.MenuBuilder != null && gm.MenuBuilder.Invoke().Title.StartsWith("Broker"),
                "job screen returns to the broker");
            gm.CloseMenu();
            // Full diligence keeps the hand working steadily during the timed waits below.
            hand.Diligence = 1f;

            // A hired hand is their own body: it goes to the docks,
            // shoulders a sack, and carries it to the counter on its own.
            gm.Controller.Teleport(new Vector3(-2f, 0.1f, 36f), 0f);
            int coinsBeforeShift = gm.Wallet.Coins;
            gm.Clock.Advance(60);
            gm.Bubble.Refresh();
            var haulBody = gm.Bubble.BodyOf(hand.NpcId);
            // Polls every 0.25 seconds for up to 4 seconds until the body appears.
            for (float w = 0; !haulBody && w < 4f; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                gm.Bubble.Refresh();
                haulBody = gm.Bubble.BodyOf(hand.NpcId);
            }
            if (!haulBody)
            {
                // If there is still no body, the player position, the place the hand should be,
                // the body count and the death flag are logged.
                var place = gm.Locations.Get(gm.Npcs.Get(hand.NpcId).CurrentLocation);
                if (place != null)
                    _log.AppendLine($"SMOKE NOTE: no porter body: player {gm.PlayerTransform.position}, " +
                        $"loc {place.Center}, bodies {gm.Bubble.BodyCount}, dead {gm.Npcs.Get(hand.NpcId).Dead}");
            }
            float waited = 0f;
            bool carried = false;
            // After each half-second wait the loop reads CarryingSack, and stops once a sack is
            // carried, after 25 seconds, or if the body is gone.
            for (; haulBody && waited < 25f && !carried; carried = haulBody.CarryingSack)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            var hired = gm.Npcs.Get(hand.NpcId);
            // The body check is skipped only when there is no body and the hand is also off duty
            // today.
            if (!haulBody && !gm.PorterOnDuty(hand.NpcId, gm.Clock.DayIndex))
            {
                _log.AppendLine($"SMOKE NOTE: hired porter {hand.Name} is off duty today " +
                    $"(away {hired?.Away(gm.Clock.DayIndex)}, unavailable {hired?.Unavailable}); " +
                    "body check skipped");
            }
            else Check(haulBody && haulBody.Hauling && carried,
                $"the hired porter shoulders a sack at the dock " +
                $"(body {(haulBody ? "yes" : "no")}, {waited:0.0}s, at {hired?.CurrentLocation})");
            // The purse's gain since the shift began must equal the pay the hand has earned today,
            // and that pay must be above zero.
            Check(hand.SacksToday > 0 && gm.Wallet.Coins - coinsBeforeShift == hand.PayToday
                  && hand.PayToday > 0,
                $"porter's sacks are paid into your purse as they work " +
                $"({hand.SacksToday} sacks, +{gm.Wallet.Coins - coinsBeforeShift} wen)");

            // wait for the next sack and check it is paid as soon as it is put down
            int bodySacks = hand.SacksToday;
            waited = 0f;
            // Waits up to 40 seconds for the sack count to rise, so payment on a single delivery
            // can be seen.
            while (waited < 40f && hand.SacksToday == bodySacks)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            Check(hand.SacksToday > bodySacks
                  && gm.Wallet.Coins - coinsBeforeShift == hand.PayToday,
                $"the sack you watch him put down is paid at once " +
                $"({waited:0.0}s, +{gm.Wallet.Coins - coinsBeforeShift} wen)");

            // the working day ends at 18:00
            gm.Clock.Advance((Balance.WorkEndHour - gm.Clock.Hour) * 60 + 5);
            // A full day must have earned at least 16 wen in all.
            Check(gm.Wallet.Coins - coinsBeforeShift >= 16,
                $"a day at the docks earns you money (+{gm.Wallet.Coins - coinsBeforeShift} wen)");
            Check(estate.Log.Exists(l => l.Text.Contains("sacks at the docks")),
                "the day's sacks are written in the ledger log");

            // --- farming: lease a paddy, plant it, put the hand in the fields ---
            SetHour(gm, day, 10);
            var field = Array.Find(FindObjectsByType<PaddyField>(FindObjectsSortMode.None), f => f.Index == 0);
            field.Interact(gm);
            // The first interaction leases the paddy; a second interaction below plants it.
            Check(Press(gm, "Lease") && estate.Plots[0].Tenure == Tenure.Leased,
                "leased a paddy from its landlord");
            gm.CloseMenu();
            field.Interact(gm);
            Check(estate.Plots[0].Stage == CropStage.Growing, "planted rice");

            estate.Assign(hand, WorkerJob.Farmhand, null);
            // Refreshing the workers copies the new assignment onto the hand's NPC record.
            gm.RefreshWorkers();
            var handRecord = gm.Npcs.Get(hand.NpcId);
            Check(handRecord.WorkLocation == "fields" && handRecord.EmployedAs == "farmhand",
                $"hired NPC works in the fields ({handRecord.WorkLocation})");

            // a season passes; wages paid; the farmhand brings the rice home
            int coins = gm.Wallet.Coins;
            // Twenty-six days pass in one advance, during which wages are paid and the crop is
            // expected to be harvested.
            gm.Clock.Advance(26 * (double)GameClock.MinutesPerDay);
            Check(gm.Wallet.Coins < coins, $"wages were paid ({coins - gm.Wallet.Coins} wen)");
            // With no rice, the worker count, purse, whether the hand is away and the last 15 log
            // lines are logged.
            if (estate.Goods.Rice == 0)
            {
                _log.AppendLine($"SMOKE NOTE: workers {estate.Workers.Count}, coins {gm.Wallet.Coins}, " +
                    $"away {gm.Npcs.Get(hand.NpcId).Away(gm.Clock.DayIndex)}");
                for (int i = Math.Max(0, estate.Log.Count - 15); i < estate.Log.Count; i++)
                    _log.AppendLine($"SMOKE NOTE: log {estate.Log[i].Text}");
            }
            Check(estate.Goods.Rice > 0, $"farmhand harvested the rice ({estate.Goods.Rice} dan)");

            // --- market: sell goods at the granary ---
            day = gm.Clock.DayIndex;
            SetHour(gm, day, 10);
            int riceBefore = estate.Goods.Rice;
            coins = gm.Wallet.Coins;
            FindFirstObjectByType<MarketCounter>().Interact(gm);
            // Selling all must leave no rice and add coins.
            Check(Press(gm, "Sell all") && estate.Goods.Rice == 0 && gm.Wallet.Coins > coins,
                $"sold {riceBefore} dan at the granary (+{gm.Wallet.Coins - coins} wen)");
            gm.CloseMenu();

            // --- building land: buy, order materials, a hired hand builds it ---
            var lot = Array.Find(FindObjectsByType<PropertyBoard>(FindObjectsSortMode.None),
                b => b.PropertyId == "lot_east");
            lot.Interact(gm);
            // Buying the lot and ordering materials must leave it owned and under construction.
            Check(Press(gm, "Buy") && estate.Prop("lot_east").Tenure == Tenure.Owned, "bought the building lot");
            Check(Press(gm, "Order materials") && estate.Prop("lot_east").UnderConstruction, "construction started");
            gm.CloseMenu();
            Check(estate.Assign(hand, WorkerJob.Builder, null) != null && hand.Job == WorkerJob.Builder,
                "hand reassigned as builder");
            gm.RefreshWorkers();
            // Advances one day at a time, for at most 20 days, until the cottage is built.
            for (int d = 0; d < 20 && !estate.Prop("lot_east").Built; d++)
                gm.Clock.Advance(GameClock.MinutesPerDay);
            if (!estate.Prop("lot_east").Built)
            {
                _log.AppendLine($"SMOKE NOTE: workers {estate.Workers.Count}, hand job {hand.Job}, coins {gm.Wallet.Coins}");
                for (int i = Math.Max(0, estate.Log.Count - 12); i < estate.Log.Count; i++)
                    _log.AppendLine($"SMOKE NOTE: log {estate.Log[i].Text}");
            }
            Check(estate.Prop("lot_east").Built, "cottage finished");
            yield return new WaitForSeconds(0.7f); // scaffold -> built model, a beat later
            // The cottage object must be active in the scene.
            Check(lot.Cottage.activeSelf, "the cottage appears in the world");

            // --- move in, sleep at home ---
            lot.Interact(gm);
            // Choosing "Home" makes the property the home, and a "Sleep" button must then be
            // offered.
            Check(Press(gm, "Home") && estate.Prop("lot_east").Use == PropertyUse.Home, "moved into the cottage");
            Check(gm.MenuBuilder.Invoke().Find("Sleep") != null, "can sleep at home");
            gm.CloseMenu();

            // --- the trader's day at the docks ---
            day = gm.Clock.DayIndex + Market.DaysUntilTrader(gm.Clock.DayIndex);
            SetHour(gm, day, 10);
            var trader = FindFirstObjectByType<TraderTable>();
            Check(trader.Prompt(gm).StartsWith("E:"), "trader is at the docks on trader day");
            trader.Interact(gm);
            int teaBefore = estate.Goods.Tea;
            Check(Press(gm, "Buy 1") && estate.Goods.Tea == teaBefore + 1, "bought tea from the trader");
            gm.CloseMenu();

            // --- a shophouse: stock, prices, minding the counter, a clerk ---
            SetHour(gm, gm.Clock.DayIndex, 9);
            gm.Wallet.Earn(2000);
            var shopBoard = Array.Find(FindObjectsByType<PropertyBoard>(FindObjectsSortMode.None),
                b => b.PropertyId == "shop_west");
            shopBoard.Interact(gm);
            var shop = estate.Prop("shop_west");
            Check(Press(gm, "Lease") && shop.Use == PropertyUse.Shop
                  && gm.MenuBuilder.Invoke().Find("Order 5") != null,
                "a leased shophouse opens as a shop with a stock screen");
            // Five rice must reach the shelf, priced at the estate's fair price for the current
            // season.
            Check(Press(gm, "Order 5") && shop.Shelf.Rice == 5
                  && shop.PriceOf(Good.Rice) == estate.FairPrice(Good.Rice, gm.Clock.Season),
                $"ordered rice onto the shelves at a fair price ({shop.PriceOf(Good.Rice)} wen)");
            int fairPrice = shop.PriceOf(Good.Rice);
            // "+5" raises the price by 5 and "Fair" puts it back.
            Check(Press(gm, "+5") && shop.PriceOf(Good.Rice) == fairPrice + 5
                  && Press(gm, "Fair") && shop.PriceOf(Good.Rice) == fairPrice,
                "set and reset the rice price");
            // Tea and cloth are ordered directly on the estate so the shelves hold more than one
            // kind of good.
            estate.OrderStock(shop, Good.Tea, 5, gm.Clock.Season, gm.Wallet);
            estate.OrderStock(shop, Good.Cloth, 5, gm.Clock.Season, gm.Wallet);
            coins = gm.Wallet.Coins;
            double minutes = gm.Clock.TotalMinutes;
            // Minding the counter must take at least 119 minutes, which allows for rounding.
            Check(Press(gm, "Mind it yourself") && gm.Clock.TotalMinutes - minutes >= 119,
                $"minded the counter for two hours: {shop.ShopLog.Count} customers came in " +
                $"(+{gm.Wallet.Coins - coins} wen)");
            // Making a clerk must set the hand's job to ShopClerk assigned to "shop_west".
            Check(Press(gm, "Choose a clerk") && Press(gm, "Make clerk")
                  && hand.Job == WorkerJob.ShopClerk && hand.AssignedTo == "shop_west",
                "made the hand the shop clerk");
            hand.Diligence = 1f;
            int visitsBefore = shop.ShopLog.Count;
            int shelfBefore = shop.Shelf.Total;
            gm.Clock.Advance(GameClock.MinutesPerDay);
            bool visited = false;
            // A visit counts only if some NPC's visit location is the shop's location.
            foreach (var npc in gm.Npcs.All)
                if (npc.VisitLocation == shop.LocationId) visited = true;
            Check(shop.ShopLog.Count > visitsBefore && visited,
                $"customers walked into the shop under the clerk " +
                $"({shop.ShopLog.Count - visitsBefore} visits, shelf {shelfBefore}->{shop.Shelf.Total})");
            gm.CloseMenu();

            // --- a fisher for the shop ---
            var fisherRecord = gm.Npcs.All.Find(r =>
                !r.Dead && !r.Unavailable && !r.Away(gm.Clock.DayIndex)
                && estate.WorkerFor(r.Id) == null && r.Role == NpcRole.Townsfolk
                && r.Id != gm.Enemies?.Guard);
            var fisher = new Worker
            {
                NpcId = fisherRecord.Id, Name = fisherRecord.Name, Wage = 6,
                Skill = 1f, Diligence = 1f, Honesty = 1f, Loyalty = 1f,
            };
            estate.HireDirect(fisher, gm.Clock.DayIndex);
            gm.OpenMenu(() => GrowMenus.JobPicker(gm, fisher, null));
            // Fishing for the shop must set the job and assignment and point the NPC's work
            // location at "jetty".
            Check(Press(gm, "Fish for the West") && fisher.Job == WorkerJob.Fisher
                  && fisher.AssignedTo == "shop_west"
                  && gm.Npcs.Get(fisher.NpcId).WorkLocation == "jetty",
                "sent a hired hand to fish for the shop (works at the jetty)");
            int fishDay = gm.Clock.DayIndex + 1;
            SetHour(gm, fishDay, 5);
            // Advancing by zero minutes first processes 05:00 itself; 485 minutes then bring the
            // clock to 13:05.
            gm.Clock.Advance(0);
            gm.Clock.Advance(485);
            // The day's fish tally must belong to that day and be above zero.
            Check(fisher.FishTallyDay == fishDay && fisher.FishToday > 0 && estate.FishDay == fishDay,
                $"the fisher landed {fisher.FishToday} carp by 13:00 and hung them in the shop " +
                $"({shop.Shelf.Fish} on the string now)");

            // your own basket goes on the string too
            estate.Jobs.Fish = 3;
            estate.Jobs.FishDay = gm.Clock.DayIndex;
            int fishBefore = shop.Shelf.Fish;
            shopBoard.Interact(gm);
            Check(Press(gm, "Shelve basket") && estate.Jobs.Fish == 0 && shop.Shelf.Fish == fishBefore + 3,
                "hung the carp from your own basket in the shop");

            // --- the curio tray ---
            var pendant = new HotItem
            {
                Id = gm.Crimes.NextId++, Name = "test jade pendant", CaseId = -1, Value = 60,
            };
            gm.Crimes.Items.Add(pendant);
            shopBoard.Interact(gm);
            // In the tray the pendant's shelf price must equal its value of 60, and a "+10" button
            // must be offered.
            Check(Press(gm, "Put in the tray") && Curios.OnShelf(pendant) && pendant.ShelfPrice == 60
                  && gm.MenuBuilder.Invoke().Find("+10") != null,
                "put a keepsake in the shop's curio tray");
            // The test pendant and the fisher are removed again after the tray check.
            gm.Crimes.Items.Remove(pendant);
            gm.OpenMenu(() => GrowMenus.JobPicker(gm, fisher, null));
            Press(gm, "Dismiss");
            gm.CloseMenu();

            bool pagesOk = true;
            // Builds every ledger page in turn; a page must have more than one row.
            foreach (GrowMenus.LedgerPage page in Enum.GetValues(typeof(GrowMenus.LedgerPage)))
            {
                GrowMenus.Page = page;
                try
                {
                    pagesOk &= GrowMenus.Ledger(gm).Rows.Count > 1;
                }
                catch (Exception ex)
                {
                    pagesOk = false;
                    Debug.LogException(ex);
                }
            }
            Check(pagesOk, "all ledger pages render");

            gm.SaveGame(false);
            int workers = estate.Workers.Count;
            // The workers are cleared in memory after saving, so the reload must bring them back
            // from the save and not from leftover state.
            estate.Workers.Clear();
            gm.ContinueLife();
            yield return null;
            // After loading, the cottage must be built, the worker count must match and the first
            // paddy must still be leased.
            Check(gm.Estate.Prop("lot_east").Built && gm.Estate.Workers.Count == workers
                  && gm.Estate.Plots[0].Tenure == Tenure.Leased,
                "load restores fields, cottage and workers");
        }
    }
}
