using System;
using System.Linq;
using Ancient.Career;
using Ancient.Core;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.UI;
using Ancient.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>Crime and law (jobs.md §1 group F, jobs 33-39), played through the world and the menus.</summary>
    public class CrimeTests
    {
        /// <summary>Rolls that always come up lowest, for a sure outcome of the day's justice.</summary>
        private sealed class LowRolls : System.Random
        {
            public override double NextDouble() => 0.0;
        }

        /// <summary>A body in the street for someone who fits: the player goes where they are and waits for them.</summary>
        private static NPCBody Body(Rig rig, Func<NPCRecord, bool> fits)
        {
            var gm = rig.Gm;
            var near = gm.Bubble.Bodies.FirstOrDefault(b => b && fits(b.Record));
            if (near) return near;
            var r = gm.Npcs.All.Find(x => fits(x) && gm.Locations.Get(x.CurrentLocation) != null);
            gm.Controller.Teleport(gm.Locations.Get(r.CurrentLocation).Center, 0f);
            Assert.True(rig.Until(() => gm.Bubble.BodyOf(r.Id) != null), r.Name);
            return gm.Bubble.BodyOf(r.Id);
        }

        /// <summary>Waits to the given hour (the clock's hours run: people walk to work, the law's hour passes).</summary>
        private static void WaitTill(Rig rig, int hour)
        {
            rig.Gm.Clock.Advance(rig.Gm.Clock.MinutesUntil(hour));
            rig.Frames(2);
        }

        /// <summary>
        /// F on a person until their own menu opens. The player waits for them to stand still:
        /// a walker steps out of the line of sight, and the stand-in's walkers cut through walls.
        /// </summary>
        private static void DarkOn(Rig rig, NPCBody b)
        {
            string title = b.Record.Name + " (" + b.Record.Title + ")";
            for (int i = 0; i < 6; i++)
            {
                for (int f = 0; f < 600; f++)
                {
                    Vector3 at = b.transform.position;
                    rig.Frames(1);
                    if (b.transform.position == at) break;
                }
                if (!rig.Aim(b)) continue;
                rig.Key(Key.F);
                if (Host.GuiText.Contains(title)) return;
                if (rig.Gm.MenuOpen) rig.Key(Key.Escape);
            }
            Assert.Fail("no dark deeds for " + title + "\n" + rig.Screen);
        }

        private static EvidenceView[] Views() => UnityEngine.Object.FindObjectsByType<EvidenceView>(FindObjectsSortMode.None);

        private static bool Townsfolk(NPCRecord r) => r.Role == NpcRole.Townsfolk && r.EmployedAs == null && !r.Dead;

        private static CrimeCase Last(Rig rig) => rig.Gm.Crimes.Cases[rig.Gm.Crimes.Cases.Count - 1];

        /// <summary>An open case against the player, as a past deed would leave it.</summary>
        internal static CrimeCase MyCase(Rig rig, CrimeKind kind, int victim = -2, int loot = 0) =>
            Justice.Open(rig.Gm.Crimes, kind, -1, victim, rig.Gm.Clock.DayIndex, 600, "market_street", "market street", loot, false);

        /// <summary>F on a townsperson opens the dark deeds; rob, beat, plant and kill each do their deed.</summary>
        [Fact]
        public void DarkDeeds_RobBeatPlantKill()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            WaitTill(rig, 10);
            var b = Body(rig, Townsfolk);
            var rec = b.Record;

            DarkOn(rig, b);
            Assert.Contains("[Pick their pocket]", rig.Screen);
            int coins = gm.Wallet.Coins; double t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Rob them (beat and take the purse)"), rig.Screen);
            var rob = Last(rig);
            // Won, it is a robbery with the purse in hand; lost, an assault with nothing.
            Assert.True(rob.Culprit == -1 && rob.Victim == rec.Id && (rob.Kind == CrimeKind.Robbery) == (rob.Loot > 0));
            Assert.Equal(coins + rob.Loot, gm.Wallet.Coins);
            Assert.True(gm.Clock.TotalMinutes >= t + 10 && !gm.MenuOpen);
            Assert.Contains(s.Evidence, e => e.CaseId == rob.Id && e.Kind == "struggle");

            gm.Needs.Health = 100f;
            coins = gm.Wallet.Coins;
            DarkOn(rig, b);
            Assert.True(rig.Click("Beat them"), rig.Screen);
            var beat = Last(rig);
            Assert.True(beat != rob && beat.Kind == CrimeKind.Assault && beat.Loot == 0 && gm.Wallet.Coins == coins);

            var pendant = new HotItem { Id = s.NextId++, Name = "jade pendant", Value = 50 };
            s.Items.Add(pendant);
            DarkOn(rig, b);
            Assert.True(rig.Click("Plant the jade pendant"), rig.Screen);
            // Slipped in, it travels with them; caught, they remember the hand in their bag.
            Assert.True(pendant.CarriedBy == rec.Id
                || (pendant.CarriedBy == -1 && gm.Social.MindOf(rec.Id).Memories.Exists(m => m.Kind == "caught")));

            gm.Needs.Health = 100f;
            s.HasKnife = true;
            int before = s.Cases.Count;
            DarkOn(rig, b);
            Assert.Contains("With your knife, it will be quick.", rig.Screen);
            Assert.True(rig.Click("Kill " + rec.Name), rig.Screen);
            var kill = Last(rig);
            Assert.Equal(before + 1, s.Cases.Count);
            // Dead: gone from the street, a body and a bloody knife; or an attempted murder.
            if (rec.Dead) Assert.True(kill.Kind == CrimeKind.Murder && gm.Bubble.BodyOf(rec.Id) == null
                && Views().Any(v => v.Data.Kind == "body" && v.Data.CaseId == kill.Id) && s.ItemsOn(-1).Exists(i => i.Weapon));
            else Assert.True(kill.Kind == CrimeKind.Assault && kill.Severity == 4);
        }

        /// <summary>To a witness "Threaten them" and "Pay them to forget" (not while broke); to a constable when wanted "Bribe him".</summary>
        [Fact]
        public void Witness_HushThreaten_ConstableBribe()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            WaitTill(rig, 10);
            var b = Body(rig, Townsfolk);
            int id = b.Record.Id;
            var scared = MyCase(rig, CrimeKind.Assault);
            var sawIt = Justice.AddWitness(scared, id, 0.9f, -1);
            var paid = MyCase(rig, CrimeKind.Assault);
            var sawThat = Justice.AddWitness(paid, id, 0.9f, -1);
            // A timid, meek witness who fears the player gives way to a threat for certain.
            var p = gm.Social.PersonaOf(b.Record);
            p.Pride = p.Temper = 0f;
            gm.Social.MindOf(id).Fear = 100f;

            DarkOn(rig, b);
            Assert.True(rig.Click("Threaten them"), rig.Screen);
            Assert.True(sawIt.Silenced && scared.Status == CaseStatus.Unreported && !gm.MenuOpen);

            int price = Justice.HushPrice(paid.Severity, p);
            DarkOn(rig, b);
            // The witness now stands for the second case; the purse of 10 wen cannot buy them.
            Assert.Contains("[Pay them to forget (" + price + " wen)]*", rig.Screen);
            gm.Wallet.Earn(100);
            rig.Frames(1);
            int coins = gm.Wallet.Coins;
            Assert.True(rig.Click("Pay them to forget (" + price + " wen)"), rig.Screen);
            // Bought, the coins are gone; refused, they come back and the witness goes to the yamen.
            if (sawThat.Silenced) Assert.Equal(coins - price, gm.Wallet.Coins);
            else Assert.True(gm.Wallet.Coins == coins && sawThat.Reported && paid.Status == CaseStatus.Reported);

            // A constable: no warrant, no bribe; with one, the bribe shows while his menu is open.
            var cb = Body(rig, r => r.Role == NpcRole.Constable);
            DarkOn(rig, cb);
            Assert.DoesNotContain("Bribe him", rig.Screen);
            var warrant = MyCase(rig, CrimeKind.Pickpocket);
            s.Warrants.Add(warrant.Id);
            rig.Frames(1);
            int fee = Justice.ConstableBribe(1);
            Assert.Contains("[Bribe him (" + fee + " wen)]" + (gm.Wallet.Coins < fee ? "*" : ""), rig.Screen);
            gm.Wallet.Earn(fee);
            rig.Frames(1);
            coins = gm.Wallet.Coins;
            Assert.True(rig.Click("Bribe him (" + fee + " wen)"), rig.Screen);
            Assert.Equal(coins - fee, gm.Wallet.Coins);
            // Taken, the warrant is lost; refused, it is bribery on top and the trial opens.
            if (!s.Wanted) Assert.True(warrant.BoughtOff && warrant.Status == CaseStatus.Unsolved && !gm.ModalOpen);
            else Assert.True(gm.ModalOpen && s.Cases.Exists(c => c.Kind == CrimeKind.Bribery && s.Warrants.Contains(c.Id)));
        }

        /// <summary>F at an open stall snatches from the till; F at a shut shop breaks in (30 min, pry marks); a till gives once a day.</summary>
        [Fact]
        public void TillTheft_SnatchWhileOpen_BreakInWhileShut()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            var stalls = UnityEngine.Object.FindObjectsByType<FoodVendor>(FindObjectsSortMode.None);
            FoodVendor bun = stalls.First(v => v.Price == 2), noodles = stalls.First(v => v.Price == 6);
            WaitTill(rig, 20);
            // At eight the bun stall has shut and the noodle shop (open to nine) has not.
            Assert.True(rig.Aim(bun));
            Assert.Contains("F: Break into the bun stall (30 min)", rig.Screen);
            int coins = gm.Wallet.Coins;
            var snatch = Till(rig, noodles, "F: Snatch coins from the noodle shop till");
            // Caught, nothing is taken; got away, the grab is in the purse.
            Assert.True(snatch.Kind == CrimeKind.TillTheft && snatch.Culprit == -1 && gm.Wallet.Coins == coins + snatch.Loot);

            WaitTill(rig, 22);
            var bank = Rig.Find<BankCounter>();
            coins = gm.Wallet.Coins;
            double t = gm.Clock.TotalMinutes;
            var burglary = Till(rig, bank, "F: Break into the counting house (30 min)");
            Assert.True(burglary.Loot >= 60 && gm.Wallet.Coins == coins + burglary.Loot && gm.Clock.TotalMinutes >= t + 30);
            Assert.Contains(Views(), v => v.Data.Kind == "prymarks" && v.Data.CaseId == burglary.Id);
            // The same cash box the same night holds only a few stray coins.
            Assert.True(Till(rig, bank, "F: Break into").Loot < 4);
            Assert.True(Till(rig, Rig.Find<BookshopCounter>(), "F: Break into the bookshop (30 min)").Loot >= 15);
        }

        /// <summary>F at a counter showing the prompt, until the theft is done: a passer-by can step into the line of sight.</summary>
        private static CrimeCase Till(Rig rig, Component counter, string prompt)
        {
            int n = rig.Gm.Crimes.Cases.Count;
            for (int i = 0; i < 5 && rig.Gm.Crimes.Cases.Count == n; i++)
            {
                Assert.True(rig.Aim(counter));
                Assert.Contains(prompt, rig.Screen);
                rig.Key(Key.F);
                if (rig.Gm.MenuOpen) rig.Key(Key.Escape);
            }
            var c = Last(rig);
            Assert.True(c.Kind == CrimeKind.TillTheft && rig.Gm.Crimes.Cases.Count == n + 1);
            return c;
        }

        /// <summary>The sampan, shut by day, after dark sells a disguise and a knife, buys hot goods at 40% and tells the word on the street; G wears the disguise.</summary>
        [Fact]
        public void Fence_BuySellWord_AndTheGKey()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            var boat = Rig.Find<FenceBoat>();
            Assert.True(rig.Aim(boat));
            Assert.Contains("A covered sampan (nobody aboard by day)", rig.Screen);
            rig.Key(Key.E);
            Assert.False(gm.MenuOpen);
            rig.Key(Key.G);
            Assert.False(s.Disguised);
            Assert.Contains("You have no disguise.", rig.Screen);

            s.Items.Add(new HotItem { Id = s.NextId++, Name = "silver hairpin", Value = 52 });
            s.Items.Add(new HotItem { Id = s.NextId++, Name = "bloody knife", Weapon = true });
            var seen = MyCase(rig, CrimeKind.Pickpocket);
            Justice.AddWitness(seen, gm.Npcs.All.First(Townsfolk).Id, 0.9f, -1);
            WaitTill(rig, 21);
            rig.Use(boat);
            Assert.Contains("The fence's sampan (销赃)", rig.Screen);
            Assert.Contains("[Buy (20 wen)]*", rig.Screen);
            Assert.Contains("· The theft from the person at the market street: nobody's gone to the yamen yet, but 1 person knows your face.", rig.Screen);
            // The hairpin fetches 52 × 2 / 5 = 20 wen; the knife is not for sale.
            Assert.Single(Host.GuiText.Where(x => x.StartsWith("[Sell (")));
            gm.Wallet.Earn(90);
            rig.Frames(1);
            Assert.True(rig.Click("Buy (20 wen)") && rig.Click("Buy (25 wen)") && s.HasDisguise && s.HasKnife && gm.Wallet.Coins == 55);
            Assert.True(rig.Click("Sell (20 wen)") && gm.Wallet.Coins == 75 && !s.Items.Exists(i => i.Name == "silver hairpin"));

            // G does nothing while a page is open, then puts the hat on and takes it off.
            rig.Key(Key.G);
            Assert.False(s.Disguised);
            Assert.True(rig.Click("Leave"));
            rig.Key(Key.G);
            Assert.True(s.Disguised);
            rig.Key(Key.G);
            Assert.False(s.Disguised);
        }

        /// <summary>F on a body searches it once, E drags it to the river, E on other evidence gets rid of it; the ledger buries loot and washes the knife.</summary>
        [Fact]
        public void CoverTracks_SearchDragDisposeBuryWash()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            var victim = gm.Npcs.All.First(r => r.Role == NpcRole.Shopkeeper);
            var murder = MyCase(rig, CrimeKind.Murder, victim.Id);
            // Six paces from where the player wakes, far from the river.
            Vector3 at = TownBuilder.PlayerStart + new Vector3(-6f, -0.07f, 0f);
            var body = Justice.AddEvidence(s, murder, "body", "the body of " + victim.Name, "market_street", at, -2, 0f);
            var sandal = Justice.AddEvidence(s, murder, "cloth", "a straw sandal", "market_street", at + new Vector3(0f, 0f, 3f), -1, 0.4f);
            gm.Law.RebuildViews();
            var views = Views();
            var bodyView = views.First(v => v.Data == body);

            Assert.True(rig.Aim(bodyView));
            Assert.Contains("E: Drag " + victim.Name + "'s body into the river (2 h)    ·    F: Search the body", rig.Screen);
            int coins = gm.Wallet.Coins;
            rig.Key(Key.F);
            // A shopkeeper's purse holds 20 wen or more; it goes on the case's loot.
            Assert.True(body.Searched && gm.Wallet.Coins - coins >= 20 && murder.Loot == gm.Wallet.Coins - coins);
            Assert.DoesNotContain("F: Search the body", rig.Screen);
            double t = gm.Clock.TotalMinutes;
            rig.Key(Key.E);
            Assert.True(!body.OnScene && murder.BodyHidden && gm.Clock.TotalMinutes >= t + 120);
            rig.Frames(1);
            Assert.False(bodyView);

            t = gm.Clock.TotalMinutes;
            rig.Use(views.First(v => v.Data == sandal));
            Assert.True(!sandal.OnScene && gm.Clock.TotalMinutes >= t + 20);

            var hairpin = new HotItem { Id = s.NextId++, Name = "silver hairpin", CaseId = murder.Id, Value = 50 };
            var knife = new HotItem { Id = s.NextId++, Name = "bloody knife", CaseId = murder.Id, Weapon = true };
            s.Items.Add(hairpin); s.Items.Add(knife); s.HasKnife = true;
            GrowMenus.Page = GrowMenus.LedgerPage.Overview;
            rig.Key(Key.Tab);
            Assert.True(rig.Click("Crimes"), rig.Screen);
            // Away from the river, the first of the two goes into a shallow hole that may yet be found.
            Assert.True(rig.Click("Bury it here"), rig.Screen);
            Assert.True(!s.Items.Contains(hairpin) && s.Items.Contains(knife));
            Assert.Contains(s.Evidence, e => e.CaseId == murder.Id && e.Label == "a buried silver hairpin");
            gm.Controller.Teleport(LawDirector.RiverBank, 0f);
            rig.Frames(1);
            Assert.True(rig.Click("Wash it in the river"), rig.Screen);
            Assert.True(!s.Items.Contains(knife) && s.HasKnife);
            GrowMenus.Page = GrowMenus.LedgerPage.Overview;
        }

        /// <summary>At the drum, confess to nothing (turned away); accuse an innocent, the lie rebounds (诬告反坐); confess it, stand trial.</summary>
        [Fact]
        public void Drum_AccuseRebounds_Confess()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes; int day = gm.Clock.DayIndex;
            var folk = gm.Npcs.All.FindAll(Townsfolk);
            NPCRecord thief = folk[0], victim = folk[1], innocent = folk[2], stranger = folk.Skip(3).First(r => !gm.Social.Knows(r.Id));
            var theft = Justice.Open(s, CrimeKind.Pickpocket, thief.Id, victim.Id, day, 600, "market_street", "market street", 12, false);
            theft.Status = CaseStatus.Unsolved;
            // The player has spoken with the innocent one, not with the stranger.
            gm.Social.MindOf(innocent.Id).LastTalkDay = day;

            rig.Use(Rig.Find<GrievanceDrum>());
            Assert.True(rig.Click("Confess"), rig.Screen);
            Assert.True(!gm.ModalOpen && rig.Screen.Contains("\"Confess to what?\""));
            Assert.True(rig.Click("Accuse someone"), rig.Screen);
            Assert.Contains("Whom do you accuse of the theft from the person?", rig.Screen);
            Assert.DoesNotContain("[" + stranger.Name + "]", rig.Screen);
            Assert.True(rig.Click(innocent.Name), rig.Screen);
            Assert.True(theft.Status == CaseStatus.Reported && theft.Witnesses.Exists(w => w.NpcId == -1 && w.Accuses == innocent.Id));
            Assert.Contains(gm.Social.MindOf(innocent.Id).Memories, m => m.Kind == "accused");

            // The constables look into it next morning, and the innocent one proves an alibi.
            var ctx = gm.Law.Context(day + 1, new LowRolls());
            ctx.NpcCrime = false;
            Justice.ProcessDay(s, ctx);
            var lie = s.Cases.Find(c => c.Kind == CrimeKind.FalseAccusation);
            Assert.True(lie != null && lie.Culprit == -1 && lie.Victim == innocent.Id && lie.Severity == theft.Severity);
            Assert.True(s.Wanted && s.Warrants.Contains(lie.Id));

            Assert.True(rig.Click("Confess"), rig.Screen);
            Assert.True(gm.ModalOpen && rig.Screen.Contains("You kneel before the clerks and confess."));
            // The light cane for a petty charge; confessed, a fine.
            int record = s.Record.Count;
            Assert.True(rig.Click("Accept a fine and restitution"), rig.Screen);
            Assert.True(!gm.ModalOpen && !s.Wanted && lie.Status == CaseStatus.Closed && lie.Sentence == Punishment.Fine && s.Record.Count == record + 1);

            // A theft done to the player is reported, not accused.
            Justice.Open(s, CrimeKind.Pickpocket, thief.Id, -1, day, 700, "market_street", "market street", 8, false);
            rig.Use(Rig.Find<GrievanceDrum>());
            Assert.Contains($"theft from the person at the market street, day {day + 1} (8 wen)", Host.GuiText);
            Assert.DoesNotContain($"theft from the person at the market street, day {day + 1}", Host.GuiText);
        }

        /// <summary>Makes the player wanted for a fresh petty theft (no loot), as a conviction in absentia does.</summary>
        private static CrimeCase Warrant(Rig rig)
        {
            var c = MyCase(rig, CrimeKind.Pickpocket, rig.Gm.Npcs.All.First(Townsfolk).Id);
            c.Status = CaseStatus.Reported;
            Justice.Convict(rig.Gm.Crimes, c, -1, rig.Gm.Law.Context(rig.Gm.Clock.DayIndex, new System.Random(1)), null);
            return c;
        }

        /// <summary>Wanted, a constable chases and seizes you, or the yamen gate by day; the trial cannot be left; plead, bribe or surrender office.</summary>
        [Fact]
        public void Trial_PleadBribeSurrender()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            WaitTill(rig, 10);
            var cb = Body(rig, r => r.Role == NpcRole.Constable);
            var first = Warrant(rig);
            // A constable five paces off, in plain sight, knows the face, runs and seizes him.
            Vector3 eye = cb.transform.position + Vector3.up * 1.6f;
            Vector3 dir = new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back }.First(d =>
                Physics.RaycastAll(eye, d, 6f, ~0, QueryTriggerInteraction.Ignore).All(h => h.collider.GetComponentInParent<NPCBody>()));
            Vector3 off = cb.transform.position + dir * 5f;
            gm.Controller.Teleport(new Vector3(off.x, 0.1f, off.z), -90f);
            Assert.True(rig.Until(() => cb.ChaseTarget == gm.PlayerTransform || gm.ModalOpen, 30), rig.Screen);
            Assert.True(rig.Until(() => gm.ModalOpen, 300), rig.Screen);
            rig.Frames(1);
            Assert.Contains(" seizes you by the collar.", rig.Screen);
            rig.Key(Key.Escape);
            Assert.True(gm.ModalOpen);
            Assert.Contains("[Bribe the judge (60 wen)]*", rig.Screen);
            Assert.DoesNotContain("Surrender your office", rig.Screen);
            // Denied, they beat him for the truth; then he walks free for want of proof or is caned.
            float health = gm.Needs.Health;
            Assert.True(rig.Click("Plead innocent"), rig.Screen);
            Assert.True(gm.Needs.Health < health - 11.9f && !gm.ModalOpen && !s.Wanted, rig.Screen);
            Assert.True(first.Status == CaseStatus.Unsolved || first.Sentence == Punishment.LightCane);

            // Wanted again by the gate: the purse passes behind the screen, taken or not.
            gm.Needs.Health = 100f;
            gm.Wallet.Earn(60);
            var second = Warrant(rig);
            gm.Controller.Teleport(TownBuilder.YamenFront, 0f);
            Assert.True(rig.Until(() => gm.ModalOpen, 30));
            rig.Frames(1);
            Assert.Contains("The yamen runners recognise you at the gate.", rig.Screen);
            int coins = gm.Wallet.Coins;
            Assert.True(rig.Click("Bribe the judge (60 wen)"), rig.Screen);
            Assert.True(gm.Wallet.Coins == coins - 60 && !gm.ModalOpen && !s.Wanted);
            // A refused bribe makes the sentence one step heavier.
            Assert.True(second.BoughtOff || second.Sentence == Punishment.HeavyStick);

            gm.Career.Office = Office.Registrar;
            var third = Warrant(rig);
            Assert.True(rig.Until(() => gm.ModalOpen, 30));
            health = gm.Needs.Health;
            Assert.True(rig.Click("Surrender your office"), rig.Screen);
            Assert.True(gm.Career.Office == Office.None && third.Status == CaseStatus.Closed && third.Sentence == Punishment.None);
            Assert.True(!gm.ModalOpen && !s.Wanted && gm.Needs.Health > health - 1f);
        }

        /// <summary>A body is found by the first person there by day, not in the dark; a town crime with a sure witness ends in jail.</summary>
        [Fact]
        public void TownCrime_BodyFound_WitnessConvicts()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            var folk = gm.Npcs.All.FindAll(Townsfolk);
            NPCRecord dead = folk[0], culprit = folk[1], victim = folk[2], witness = folk[3];
            WaitTill(rig, 22);
            int day = gm.Clock.DayIndex;
            var brawl = Justice.Open(s, CrimeKind.Assault, culprit.Id, victim.Id, day, 600, "market_street", "market street", 0, false);
            Justice.MarkReported(brawl, day, victim.Id);
            Justice.AddWitness(brawl, witness.Id, 1f, culprit.Id).Testified = true;
            WaitTill(rig, 23);
            // Reported today, the brawl is looked into from the next morning.
            Assert.Equal(CaseStatus.Reported, brawl.Status);
            // A body left after midnight lies unfound in the dark.
            WaitTill(rig, 1);
            s.Gone.Add(new GoneNpc { NpcId = dead.Id, Reason = "murdered", Day = day + 1 });
            var murder = Justice.Open(s, CrimeKind.Murder, -1, dead.Id, day + 1, 60, "bun_stall", "bun stall", 0, false);
            Justice.AddEvidence(s, murder, "body", "the body of " + dead.Name, "bun_stall", gm.Locations.Get("bun_stall").Center, -2, 0f);
            gm.Law.RebuildViews();
            WaitTill(rig, 4);
            Assert.Equal(CaseStatus.Unreported, murder.Status);
            // The bun seller comes to her stall at five.
            WaitTill(rig, 6);
            var seller = gm.Npcs.All.First(r => r.Role == NpcRole.BunSeller);
            Assert.Equal(new[] { seller.Name + " found the body and ran for the constables." }, murder.Notes);
            Assert.Contains(s.News, n => n.Text == seller.Name + " found " + dead.Name + " murdered at the bun stall.");
            Assert.True(brawl.Status == CaseStatus.Closed && brawl.Accused == culprit.Id && brawl.Sentence == Punishment.HeavyStick);
            Assert.True(culprit.Away(gm.Clock.DayIndex) && culprit.CurrentLocation == null);
            GrowMenus.Page = GrowMenus.LedgerPage.Crimes;
            rig.Key(Key.Tab);
            Assert.Contains(culprit.Name + " was convicted of assault at the market street and sentenced to the heavy stick (杖).", rig.Screen);
            GrowMenus.Page = GrowMenus.LedgerPage.Overview;
        }
    }
}
