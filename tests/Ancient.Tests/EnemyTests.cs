using System;
using System.Linq;
using Ancient.Core;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.Enemies;
using Ancient.NPC;
using Ancient.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>Feuds, the bodyguard and the attacks (jobs.md §1, group G).</summary>
    public class EnemyTests
    {
        /// <summary>A hostile memory becomes hatred at dawn, the Enemies page shows the
        /// grudge and the warning, and a go-between can be sent once a day.</summary>
        [Fact]
        public void Feud_GrudgeOnEnemiesPage_GoBetweenOncePerDay()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            gm.Foes.Ambushes = false;
            var foe = Townsman(rig);
            gm.Social.Remember(foe.Id, gm.Clock.DayIndex, "crime", "beat me and left me in the gutter", -85f, -40f, 0f, false, false);

            // The game's own midnight turns the memory into hatred.
            Sleep(rig);
            var enemy = gm.Enemies.EnemyOf(foe.Id);
            Assert.NotNull(enemy);
            Assert.True(enemy.Hatred >= Feuds.EnemyAt, "hatred " + enemy.Hatred);

            OpenEnemies(rig);
            int price = Feuds.PeacePrice(enemy);
            string peace = $"Send a go-between with {price} wen";
            Assert.Contains(foe.Name + " (" + foe.Title + ")", rig.Screen);
            Assert.Contains("beat me and left me in the gutter", rig.Screen);
            Assert.Contains(foe.Name + " (" + foe.Title + ") now hates you", rig.Screen);
            // Ten wen will not pay a go-between.
            Assert.Contains("[" + peace + "]*", rig.Screen);

            gm.Wallet.Earn(400);
            rig.Frames(1);
            int coins = gm.Wallet.Coins;
            Assert.True(rig.Click(peace), rig.Screen);
            bool made = gm.Enemies.EnemyOf(foe.Id) == null;
            // Accepted, he keeps it all and calls off his plots; refused, half comes back.
            Assert.Equal(coins - (made ? price : price - price / 2), gm.Wallet.Coins);
            Assert.Contains(made ? "accepts your" : "throws half your money back", rig.Screen);
            if (made) Assert.DoesNotContain(gm.Enemies.Plots, p => p.Enemy == foe.Id && gm.Enemies.Active(p));
            // Either way the go-between is not sent twice in a day.
            Assert.DoesNotContain("[Send a go-between", rig.Screen);
        }

        /// <summary>Slander, a lawsuit and sabotage each act at the dawn they are due.</summary>
        [Fact]
        public void Plots_SlanderLawsuitSabotageActAtDawn()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            gm.Foes.Ambushes = false;
            // No pickpocket in the night: the purse must answer to the suit alone.
            gm.Law.TownCrime = false;
            var enemy = MakeEnemy(rig, Townsman(rig));
            int day = gm.Clock.DayIndex;
            var ctx = gm.Foes.Context(day, new System.Random(7));
            var slander = Feuds.Hatch(gm.Enemies, enemy, PlotKind.Slander, ctx);
            var suit = Feuds.Hatch(gm.Enemies, enemy, PlotKind.Lawsuit, ctx);
            var sabotage = Feuds.Hatch(gm.Enemies, enemy, PlotKind.Sabotage, ctx);
            foreach (var p in new[] { slander, suit, sabotage }) p.Due = day + 1;
            gm.Estate.Goods.Rice = 6;
            gm.Estate.Goods.Tea = 4;
            gm.Wallet.Earn(200);
            int coins = gm.Wallet.Coins;
            int heard = gm.Social.State.Minds.Sum(m => m.Memories.Count(x => x.Kind == "heard" && x.Origin == enemy.NpcId));

            Sleep(rig);

            Assert.Equal(PlotStage.Done, slander.Stage);
            Assert.StartsWith("slander reached", slander.Outcome);
            Assert.True(gm.Social.State.Minds.Sum(m => m.Memories.Count(x => x.Kind == "heard" && x.Origin == enemy.NpcId)) > heard);

            Assert.Equal(PlotStage.Done, suit.Stage);
            Assert.True(suit.Exposed);
            // The magistrate throws the suit out, or the player pays what he holds up to the damages.
            int paid = suit.Outcome == "lawsuit thrown out" ? 0 : int.Parse(suit.Outcome.Split(' ')[4]);
            Assert.Equal(coins - paid, gm.Wallet.Coins);

            Assert.Equal(PlotStage.Done, sabotage.Stage);
            Assert.Equal(3, gm.Estate.Goods.Rice);
            Assert.Equal(2, gm.Estate.Goods.Tea);

            // A theft of yours that he saw and nobody has reported: his suit takes it to the yamen.
            day = gm.Clock.DayIndex;
            var seen = CrimeTests.MyCase(rig, CrimeKind.Pickpocket);
            Justice.AddWitness(seen, enemy.NpcId, 0.9f, -1);
            var report = Feuds.Hatch(gm.Enemies, enemy, PlotKind.Lawsuit, gm.Foes.Context(day, new System.Random(7)));
            report.Due = day;
            gm.Foes.OnDayPassed(day);
            Assert.Equal("reported your crime", report.Outcome);
            Assert.Equal(CaseStatus.Reported, seen.Status);
        }

        /// <summary>Hired on the Enemies page he follows you and is paid each dawn after the
        /// first paid day; dismissed he stops; hired at the broker and left unpaid he walks off.</summary>
        [Fact]
        public void Bodyguard_HiredFollowsPaidDismissedAndWalksOffUnpaid()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            gm.Foes.Ambushes = false;
            gm.Law.TownCrime = false;
            OpenEnemies(rig);
            // Ten wen will not pay the first day.
            Assert.Contains("[Hire a bodyguard (12 wen/day)]*", rig.Screen);
            gm.Wallet.Earn(30);
            rig.Frames(1);
            Assert.True(rig.Click("Hire a bodyguard (12 wen/day)"), rig.Screen);
            Assert.Equal(28, gm.Wallet.Coins);
            int guard = gm.Enemies.Guard;
            Assert.True(guard >= 0);
            Assert.Contains("Dismiss him", rig.Screen);
            rig.Key(Key.Escape);
            Assert.True(rig.Until(() => gm.Bubble.BodyOf(guard)?.FollowTarget == gm.PlayerTransform, 300));

            Sleep(rig);     // the first day was paid in advance
            Assert.Equal(28, gm.Wallet.Coins);
            Sleep(rig);
            Assert.Equal(16, gm.Wallet.Coins);
            Assert.Equal(guard, gm.Enemies.Guard);

            OpenEnemies(rig);
            Assert.True(rig.Click("Dismiss him"), rig.Screen);
            Assert.True(gm.Enemies.Guard < 0);
            Assert.Null(gm.Npcs.Get(guard).EmployedAs);
            rig.Key(Key.Escape);
            rig.Frames(12);
            Assert.NotEqual(gm.PlayerTransform, gm.Bubble.BodyOf(guard)?.FollowTarget);

            // The broker's desk hires one too.
            rig.SetHour(10);
            rig.Use(Rig.Find<BrokerDesk>());
            Assert.True(rig.Click("Hire a bodyguard (12 wen/day)"), rig.Screen);
            Assert.Equal(4, gm.Wallet.Coins);
            int second = gm.Enemies.Guard;
            Assert.True(second >= 0);
            Assert.Contains("Your bodyguard " + gm.Npcs.Get(second).Name + " is on your books", rig.Screen);
            rig.Key(Key.Escape);

            Sleep(rig);
            Assert.Equal(second, gm.Enemies.Guard);
            Sleep(rig);     // four wen cannot pay him
            Assert.True(gm.Enemies.Guard < 0);
            Assert.Equal(4, gm.Wallet.Coins);
            Assert.Contains(gm.Social.MindOf(second).Memories, m => m.Kind == "unpaid");
        }

        /// <summary>A hired blade at your sleeping place, your bodyguard fighting beside you; you
        /// can't walk away; you fight him off, ask who sent him, let him go, and file the
        /// confession at the yamen in office hours.</summary>
        [Fact]
        public void BladeAtSleepingPlace_FightConfessLetGoAndFileAtYamen()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            gm.Foes.Ambushes = false;
            var foe = Townsman(rig);
            var plot = Plan(rig, MakeEnemy(rig, foe), PlotKind.HiredBlade);
            var blade = gm.Npcs.Get(plot.Hired);

            Sleep(rig);
            var fight = gm.Foes.Fight;
            Assert.NotNull(fight);
            Assert.True(fight.InBed);
            Assert.Contains("In the dark", rig.Screen);
            Assert.Contains("[Fight back]", rig.Screen);
            Assert.Contains("[Shout \"Murder!\"]", rig.Screen);
            // A purse of ten wen can't buy him off; in bed there is no running, and a paid blade
            // is not moved by begging.
            Assert.Contains($"[Offer {gm.Foes.BuyOffPrice(fight)} wen]*", rig.Screen);
            Assert.DoesNotContain("[Run]", rig.Screen);
            Assert.DoesNotContain("[Beg for your life]", rig.Screen);
            rig.Key(Key.Escape);
            Assert.True(gm.ModalOpen);

            Subdue(rig);
            Assert.Contains("He's beaten", rig.Screen);
            Assert.True(rig.Click("\"Who sent you?\""), rig.Screen);
            Assert.Contains(plot.Id, gm.Enemies.Confessions);
            Assert.Contains(foe.Name + "! The " + foe.Title + " paid me", rig.Screen);
            Assert.DoesNotContain("Who sent you", rig.Screen);
            Assert.True(rig.Click("Let him go"), rig.Screen);
            Assert.Null(gm.Foes.Fight);
            Assert.False(gm.ModalOpen);
            Assert.Equal(PlotStage.Foiled, plot.Stage);
            Assert.Contains(gm.Social.MindOf(blade.Id).Memories, m => m.Kind == "mercy");

            // Away from the yamen the confession can't be filed.
            rig.SetHour(10);
            OpenEnemies(rig);
            Assert.Contains(blade.Name + " named " + foe.Name, rig.Screen);
            Assert.Contains("[File at the yamen (go there, 08:00-17:00)]*", rig.Screen);
            rig.Key(Key.Escape);

            gm.Controller.Teleport(TownBuilder.YamenFront, 0f);
            int cases = gm.Crimes.Cases.Count;
            OpenEnemies(rig);
            Assert.True(rig.Click("Lay it before the yamen"), rig.Screen);
            Assert.Equal(cases + 2, gm.Crimes.Cases.Count);
            Assert.Contains(gm.Crimes.Cases, c => c.Kind == CrimeKind.Conspiracy && c.Culprit == foe.Id);
            Assert.Contains(gm.Crimes.Cases, c => c.Kind == CrimeKind.Assault && c.Culprit == blade.Id);
            Assert.Empty(gm.Enemies.Confessions);
        }

        /// <summary>"Offer N wen" to a hired blade, "Shout Murder!", and "Beg for your
        /// life" to a man out for revenge each end the attack or cost a wound.</summary>
        [Fact]
        public void AttackInBed_OfferShoutBeg_EndItOrCostAWound()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            gm.Foes.Ambushes = false;
            var foe = Townsman(rig);
            var enemy = MakeEnemy(rig, foe);
            gm.Wallet.Earn(500);

            // The hired blade takes more money than he was paid, and names his employer.
            var plot = Plan(rig, enemy, PlotKind.HiredBlade);
            Sleep(rig);
            int price = gm.Foes.BuyOffPrice(gm.Foes.Fight);
            int coins = gm.Wallet.Coins;
            gm.Needs.Health = 100f;
            Assert.True(rig.Click($"Offer {price} wen"), rig.Screen);
            if (gm.Foes.Fight == null)
            {
                Assert.Equal(coins - price, gm.Wallet.Coins);
                Assert.Equal(PlotStage.Foiled, plot.Stage);
                Assert.Contains(plot.Id, gm.Enemies.Confessions);
                Assert.True(enemy.Known);
            }
            else
            {
                Assert.Equal(coins, gm.Wallet.Coins);
                Assert.True(gm.Needs.Health < 100f);
                Assert.Contains("A deal's a deal", rig.Screen);
                WinAndLetGo(rig);
            }

            // A shout brings help - the watch, or the house that scares him off for two nights -
            // or nobody, and a wound.
            plot = Plan(rig, enemy, PlotKind.HiredBlade);
            Sleep(rig);
            gm.Needs.Health = 100f;
            Assert.True(rig.Click("Shout \"Murder!\""), rig.Screen);
            if (gm.Foes.Fight == null)
                Assert.True(plot.Stage == PlotStage.Foiled && plot.Outcome == "caught by the watch"
                    || plot.Stage == PlotStage.Ready && plot.Due == gm.Clock.DayIndex + 2, plot.Stage + " " + plot.Outcome);
            else
            {
                Assert.True(gm.Needs.Health < 100f);
                Assert.Contains("Nobody comes", rig.Screen);
                WinAndLetGo(rig);
            }

            // A man out for his own revenge may be moved by begging; a paid one is not offered money.
            // Another man: a blade caught by the watch named the first, who is tried tonight.
            foe = Townsman(rig, foe);
            plot = Plan(rig, MakeEnemy(rig, foe), PlotKind.Revenge);
            Sleep(rig);
            Assert.Equal(foe.Id, gm.Foes.Fight.Attacker.Id);
            Assert.DoesNotContain("[Offer", rig.Screen);
            gm.Needs.Health = 100f;
            Assert.True(rig.Click("Beg for your life"), rig.Screen);
            if (gm.Foes.Fight == null)
            {
                Assert.Equal(PlotStage.Abandoned, plot.Stage);
                Assert.Contains(gm.Social.MindOf(foe.Id).Memories, m => m.Kind == "mercy");
            }
            else
            {
                Assert.True(gm.Needs.Health < 100f);
                Assert.Contains("Beg all you like", rig.Screen);
            }
        }

        /// <summary>On a dark street, with your bodyguard at your side: the man who hates
        /// you closes in, you can run or beg, and once he is beaten you drag him to the yamen.</summary>
        [Fact]
        public void AmbushOnDarkStreet_GuardAtYourSide_DragRevengerToYamen()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            gm.Foes.Ambushes = false;
            var foe = Townsman(rig);
            var plot = Plan(rig, MakeEnemy(rig, foe), PlotKind.Revenge);
            gm.Wallet.Earn(30);
            OpenEnemies(rig);
            Assert.True(rig.Click("Hire a bodyguard (12 wen/day)"), rig.Screen);
            rig.Key(Key.Escape);

            // Alone on the field path after dark; a stalk is rolled every 0.3 s at 1 in 25.
            var path = new Vector3(0f, 0.1f, -32f);
            gm.Controller.Teleport(path, 180f);
            rig.SetHour(21.98f);
            gm.Foes.Ambushes = true;
            Assert.True(rig.Until(() => { gm.Controller.Teleport(path, 180f); return gm.Foes.Fight != null; }, 4000), rig.Screen);
            rig.Frames(2);
            var fight = gm.Foes.Fight;
            Assert.False(fight.InBed);
            Assert.Equal(foe.Id, fight.Attacker.Id);
            Assert.Contains("Ambush!", rig.Screen);
            Assert.Contains("your bodyguard, is on his feet beside you", rig.Screen);
            Assert.Contains("your bodyguard is with you", rig.Screen);
            Assert.Contains("[Run]", rig.Screen);
            Assert.Contains("[Beg for your life]", rig.Screen);

            Subdue(rig);
            // A man out for his own revenge has nobody to name.
            Assert.DoesNotContain("Who sent you", rig.Screen);
            int cases = gm.Crimes.Cases.Count;
            int day = gm.Clock.DayIndex;
            Assert.True(rig.Click("Drag him to the yamen"), rig.Screen);
            Assert.Null(gm.Foes.Fight);
            Assert.Equal(PlotStage.Foiled, plot.Stage);
            Assert.Equal(cases + 1, gm.Crimes.Cases.Count);
            Assert.Contains(gm.Crimes.Cases, c => c.Kind == CrimeKind.Assault && c.Culprit == foe.Id);
            Assert.Equal(day + 1, foe.JailedUntil);
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>A townsperson, other than <paramref name="except"/>, who is about today and works for nobody.</summary>
        private static NPCRecord Townsman(Rig rig, NPCRecord except = null)
        {
            var gm = rig.Gm;
            return gm.Npcs.All.First(r => r.Role == NpcRole.Townsfolk && r != except
                && !r.Away(gm.Clock.DayIndex) && gm.Estate.WorkerFor(r.Id) == null);
        }

        /// <summary>As the smoke test does: a bitter memory, and the feud rules' pass makes him an
        /// enemy (his kin are left out of it, so no other grudges or plots muddy the test).</summary>
        private static Enemy MakeEnemy(Rig rig, NPCRecord foe)
        {
            var gm = rig.Gm;
            int day = gm.Clock.DayIndex;
            gm.Social.Remember(foe.Id, day, "crime", "beat me and left me in the gutter", -85f, -40f, 0f, false, false);
            Feuds.ProcessDay(gm.Enemies, gm.Foes.Context(day, new System.Random(1)));
            // Whatever the pass hatched on its own is set aside; each test lays its own plot.
            gm.Enemies.Plots.Clear();
            var e = gm.Enemies.EnemyOf(foe.Id);
            Assert.NotNull(e);
            return e;
        }

        /// <summary>A violent plot, ready tonight, aimed at the temple porch where the player sleeps.</summary>
        private static Plot Plan(Rig rig, Enemy enemy, PlotKind kind)
        {
            var gm = rig.Gm;
            foreach (var old in gm.Enemies.Plots)
                if (gm.Enemies.Active(old)) Feuds.Abandon(gm.Enemies, old, gm.Clock.DayIndex, "test");
            var p = Feuds.Hatch(gm.Enemies, enemy, kind, gm.Foes.Context(gm.Clock.DayIndex, new System.Random(3)));
            if (kind == PlotKind.HiredBlade) Assert.True(p.Hired >= 0);
            p.Stage = PlotStage.Ready;
            p.TargetSleep = "temple";
            return p;
        }

        /// <summary>Sleeps on the temple porch at ten at night and waits for the morning (or a blade).</summary>
        private static void Sleep(Rig rig)
        {
            var gm = rig.Gm;
            int day = gm.Clock.DayIndex;
            rig.SetHour(22);
            var porch = UnityEngine.Object.FindObjectsByType<SleepSpot>(FindObjectsSortMode.None).First(s => s.Price == 0);
            // Someone may step into the crosshair as E goes down: leave the talk and try again.
            for (int i = 0; i < 3 && gm.State == GameState.Playing && gm.Fade <= 0f; i++)
            {
                if (i > 0) rig.Key(Key.Escape);
                rig.Use(porch);
            }
            Assert.True(rig.Until(() => gm.State == GameState.Playing && gm.Fade <= 0f && gm.Clock.DayIndex > day), rig.Screen);
            rig.Frames(2);
        }

        private static void OpenEnemies(Rig rig)
        {
            rig.Key(Key.Tab);
            // The ledger remembers its last page; "[Enemies]*" is the tab already shown.
            if (!rig.Screen.Contains("[Enemies]*")) Assert.True(rig.Click("Enemies"), rig.Screen);
        }

        /// <summary>Fights with a knife and fresh health until he is down.</summary>
        private static void Subdue(Rig rig)
        {
            var gm = rig.Gm;
            gm.Crimes.HasKnife = true;
            for (int i = 0; i < 30 && gm.Foes.Fight != null && !gm.Foes.Fight.Subdued; i++)
            {
                gm.Needs.Health = 100f;
                Assert.True(rig.Click("Fight back"), rig.Screen);
            }
            Assert.True(gm.Foes.Fight?.Subdued == true, rig.Screen);
        }

        private static void WinAndLetGo(Rig rig)
        {
            Subdue(rig);
            Assert.True(rig.Click("Let him go"), rig.Screen);
            Assert.Null(rig.Gm.Foes.Fight);
        }
    }
}
