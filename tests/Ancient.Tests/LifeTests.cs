using System;
using System.IO;
using System.Linq;
using Ancient.Core;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>
    /// Group A of jobs.md: lives and slots, saves, food, sleep, death, the clock, the HUD, the
    /// map and the ledger, played through the title screen, the keys and the world's objects.
    /// </summary>
    public class LifeTests
    {
        private static T FindWhere<T>(Func<T, bool> pred) where T : UnityEngine.Object =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(pred);

        /// <summary>Clicks the first enabled button whose label starts with the prefix (prices vary).</summary>
        private static bool ClickStarting(Rig rig, string prefix)
        {
            string label = Host.GuiText.FirstOrDefault(t => t.StartsWith("[" + prefix) && t.EndsWith("]"));
            return label != null && rig.Click(label.Substring(1, label.Length - 2));
        }

        /// <summary>Waits out a black-out (sleep) until the screen is clear again.</summary>
        private static void AwaitDawn(Rig rig) =>
            Assert.True(rig.Until(() => rig.Gm.State == GameState.Playing && rig.Gm.Fade <= 0f), rig.Screen);

        /// <summary>A townsman taken on by the estate as a porter who always turns up and never pockets the pay.</summary>
        private static Worker HirePorter(Rig rig)
        {
            var gm = rig.Gm;
            var who = gm.Npcs.All.First(r => HiringBoard.LooksForWork(r));
            var wk = HiringBoard.MakeOffer(who, gm.WorldSeed);
            gm.Estate.HireDirect(wk, gm.Clock.DayIndex);
            gm.Estate.Assign(wk, WorkerJob.Porter);
            wk.Diligence = 1f;
            wk.Honesty = 1f;
            wk.Loyalty = 1f;
            return wk;
        }

        /// <summary>The title screen begins lives in free slots, continues, abandons (with
        /// its confirmation), returns from the ledger, and offers only Abandon for an unreadable save.</summary>
        [Fact]
        public void TitleScreen_BeginContinueAbandonSlots()
        {
            using var rig = new Rig(newLife: false);
            var gm = rig.Gm;
            Assert.Equal(GameState.Title, gm.State);
            Assert.Contains("Slot 1 · empty", rig.Screen);
            Assert.True(rig.Click("Begin a new life"));
            Assert.True(gm.IsPlaying && SaveSystem.CurrentSlot == 0 && gm.Wallet.Coins == 10);

            // The ledger's way out writes the life and shows it on the title screen.
            rig.Key(Key.Tab);
            rig.Click("Overview");
            Assert.True(rig.Click("Save and return to the title screen"), rig.Screen);
            Assert.Equal(GameState.Title, gm.State);
            Assert.True(SaveSystem.HasSaveIn(0));
            Assert.Contains("Slot 1 · Yuanfeng 1, Spring day 1 · day 1 of this life\n10 wen in purse", rig.Screen);

            // Slot 1 is taken, so the first "Begin" now starts slot 2.
            Assert.True(rig.Click("Begin a new life"));
            Assert.Equal(1, SaveSystem.CurrentSlot);
            gm.Wallet.Earn(5);
            rig.Key(Key.Tab);
            rig.Click("Overview");
            Assert.True(rig.Click("Save and return to the title screen"));
            Assert.Contains("15 wen in purse", rig.Screen);

            Assert.True(rig.Click("Continue"));
            Assert.True(gm.IsPlaying && SaveSystem.CurrentSlot == 0 && gm.Wallet.Coins == 10);
            gm.ReturnToTitle();
            rig.Frames(2);

            // Abandon asks first; "Keep it" keeps it, "Yes, end this life" deletes it.
            Assert.True(rig.Click("Abandon"));
            Assert.True(rig.Click("Keep it"));
            Assert.True(SaveSystem.HasSaveIn(0));
            Assert.True(rig.Click("Abandon"));
            Assert.True(rig.Click("Yes, end this life"));
            Assert.False(SaveSystem.HasSaveIn(0));
            Assert.True(SaveSystem.HasSaveIn(1));
            Assert.Contains("Slot 1 · empty", rig.Screen);

            // A slot that cannot be read can be abandoned but never continued.
            File.WriteAllText(SaveSystem.PathFor(2), "{ not a life");
            rig.Frames(2);
            Assert.Contains("Slot 3 · this save cannot be read", rig.Screen);
            Assert.Single(Host.GuiText, t => t == "[Continue]");
            Assert.Equal(2, Host.GuiText.Count(t => t == "[Abandon]"));
        }

        /// <summary>F5 saves the life, F9 brings back what was saved after a change;
        /// F9 with nothing saved only says so.</summary>
        [Fact]
        public void SaveAndReload_F5SavesF9Restores()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            rig.Key(Key.F9);
            Assert.Contains("There is no saved life in this slot yet.", rig.Screen);
            Assert.True(gm.IsPlaying);

            gm.Wallet.Earn(40);
            gm.Needs.Satiety = 33f;
            gm.Needs.FallSick(20f);
            var wk = HirePorter(rig);
            rig.SetHour(9);
            double saved = gm.Clock.TotalMinutes;
            rig.Key(Key.F5);
            Assert.Contains("Saved in slot 1.", rig.Screen);
            Assert.True(SaveSystem.HasSave);
            Assert.False(File.Exists(SaveSystem.SlotPath + ".tmp"));

            gm.Wallet.TrySpend(30);
            gm.Needs.Satiety = 90f;
            gm.Needs.Sick = false;
            gm.Estate.Dismiss(wk, gm.Clock.DayIndex);
            rig.SetHour(15);
            rig.Key(Key.F9);
            Assert.Equal(50, gm.Wallet.Coins);
            Assert.InRange(gm.Needs.Satiety, 32.5f, 33f);
            Assert.True(gm.Needs.Sick);
            Assert.Contains(gm.Estate.Workers, w => w.NpcId == wk.NpcId && w.Job == WorkerJob.Porter);
            Assert.Equal("docks", gm.Npcs.Get(wk.NpcId).WorkLocation);
            Assert.InRange(gm.Clock.TotalMinutes, saved, saved + 1);
            Assert.Contains("Coins: 50 wen", rig.Screen);
        }

        /// <summary>A bun and a bowl of noodles through E at the stalls; refused when
        /// full, when broke, and when shut (each stall at its own hours).</summary>
        [Fact]
        public void Eat_BunAndNoodles_RefusedWhenFullBrokeOrClosed()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var bun = FindWhere<FoodVendor>(v => v.Price == 2);
            var noodles = FindWhere<FoodVendor>(v => v.Price == 6);
            gm.Needs.Satiety = 40f;
            rig.SetHour(7);
            rig.Use(bun);
            Assert.Equal(8, gm.Wallet.Coins);
            Assert.InRange(gm.Needs.Satiety, 64f, 65f);
            Assert.Contains("You eat the steamed bun. (-2 wen)", rig.Screen);
            rig.Use(noodles);
            Assert.True(gm.Wallet.Coins == 2 && gm.Needs.Satiety >= 99f, rig.Screen);

            // Full: no charge.
            rig.Use(bun);
            Assert.Equal(2, gm.Wallet.Coins);
            Assert.Contains("You're too full to eat another bite.", rig.Screen);

            // Broke: 2 wen will not buy 6 wen of noodles.
            gm.Needs.Satiety = 50f;
            rig.Use(noodles);
            Assert.Equal(2, gm.Wallet.Coins);
            Assert.True(gm.Needs.Satiety <= 50f);
            Assert.Contains("\"6 wen. You don't have it? Then move along.\"", rig.Screen);

            // At 20:00 the bun stall has shut and the noodle shop has not.
            gm.Wallet.Earn(10);
            rig.SetHour(20);
            Assert.Equal("Bun stall (closed, opens at 05:00)", bun.Prompt(gm));
            rig.Use(bun);
            Assert.Equal(12, gm.Wallet.Coins);
            Assert.Contains("The bun stall is shuttered for the night.", rig.Screen);
            rig.Use(noodles);
            Assert.Equal(6, gm.Wallet.Coins);
        }

        /// <summary>A paid inn mat and the free temple porch sleep to dawn with energy back
        /// and an autosave; no coin, no mat; the home bed sleeps to dawn, or naps 8 hours by day.</summary>
        [Fact]
        public void Sleep_InnPorchAndHome_WakeAtDawnWithAutosave()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var inn = FindWhere<SleepSpot>(s => s.Price > 0);
            var porch = FindWhere<SleepSpot>(s => s.Price <= 0);
            Assert.False(SaveSystem.HasSave);
            rig.SetHour(20);
            gm.Needs.Energy = 20f;
            rig.Use(inn);
            AwaitDawn(rig);
            Assert.Equal(1, gm.Clock.DayIndex);
            Assert.Equal(6, gm.Clock.Hour);
            Assert.Equal(5, gm.Wallet.Coins);
            Assert.True(gm.Needs.Energy > 90f);
            Assert.True(SaveSystem.HasSave);
            Assert.Equal(2, SaveSystem.Peek(0).DaysLived);

            // No coin, no mat: the night does not pass.
            gm.Wallet.TrySpend(5);
            rig.SetHour(21);
            rig.Use(inn);
            rig.Frames(30);
            Assert.Equal(21, gm.Clock.Hour);
            Assert.Contains("\"Five wen, friend. No coin, no mat.\"", rig.Screen);

            // The porch is free, and a chill taken there is a sickness with its hours.
            gm.Needs.Energy = 20f;
            rig.Use(porch);
            AwaitDawn(rig);
            Assert.True(gm.Clock.DayIndex == 2 && gm.Clock.Hour == 6 && gm.Wallet.Coins == 0);
            Assert.True(gm.Needs.Energy > 90f);
            Assert.Equal(gm.Needs.Sick, gm.Needs.SickHoursLeft > 0f);

            // A leased shophouse used as home: its bed from the property board.
            gm.Wallet.Earn(500);
            var board = FindWhere<PropertyBoard>(b => b.PropertyId == "shop_west");
            rig.Use(board);
            Assert.True(ClickStarting(rig, "Lease ("), rig.Screen);
            Assert.True(rig.Click("Home"), rig.Screen);
            rig.SetHour(22);
            Assert.True(rig.Click("Sleep"), rig.Screen);
            AwaitDawn(rig);
            Assert.True(gm.Clock.DayIndex == 3 && gm.Clock.Hour == 6);
            // By day the same bed gives a nap of eight hours.
            rig.SetHour(10);
            rig.Use(board);
            Assert.True(rig.Click("Sleep"));
            AwaitDawn(rig);
            Assert.True(gm.Clock.DayIndex == 3 && gm.Clock.Hour == 18, gm.Clock.TimeLabel);
        }

        /// <summary>Starving shows its tag, then kills; the
        /// death screen names the cause and the save is gone; a new life begins from it, and
        /// exhaustion is named as such before "Back to the title".</summary>
        [Fact]
        public void Starvation_KillsNamesCauseAndDeletesSave()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            rig.Key(Key.F5);
            Assert.True(SaveSystem.HasSave);
            gm.Needs.Satiety = 0f;
            gm.Needs.Health = 2f;
            rig.Frames(2);
            Assert.Contains("Starving!", rig.Screen);
            Assert.True(rig.Until(() => gm.State == GameState.GameOver, 3000));
            rig.Frames(2);
            Assert.Equal("starvation", gm.DeathCause);
            Assert.Contains("You died of starvation on Yuanfeng 1, Spring day 1.", rig.Screen);
            Assert.False(SaveSystem.HasSave);
            // Nothing writes a dead life back.
            rig.Key(Key.F5);
            Assert.False(SaveSystem.HasSave);

            Assert.True(rig.Click("Begin a new life here"));
            Assert.True(gm.IsPlaying && gm.Wallet.Coins == 10 && gm.Needs.Health == 100f && gm.DeathCause == null);

            gm.Needs.Energy = 0f;
            gm.Needs.Health = 1f;
            Assert.True(rig.Until(() => gm.State == GameState.GameOver, 3000));
            rig.Frames(2);
            Assert.Contains("You died of exhaustion", rig.Screen);
            Assert.True(rig.Click("Back to the title"));
            Assert.Equal(GameState.Title, gm.State);
            Assert.Contains("Slot 1 · empty", rig.Screen);
        }

        /// <summary>The clock runs with the frames and stops under a page; at midnight the
        /// day's work runs (an unpaid wage is logged and told), and day 30 opens summer.</summary>
        [Fact]
        public void Clock_MidnightRunsTheDaysWork()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            double t0 = gm.Clock.TotalMinutes;
            rig.Frames(60);
            Assert.InRange(gm.Clock.TotalMinutes - t0, 1.9, 2.1);
            rig.Key(Key.Tab);
            t0 = gm.Clock.TotalMinutes;
            rig.Frames(60);
            Assert.Equal(t0, gm.Clock.TotalMinutes);
            rig.Key(Key.Escape);

            var wk = HirePorter(rig);
            gm.Wallet.TrySpend(gm.Wallet.Coins);
            gm.Clock.TotalMinutes = 1440 - 0.5;
            Assert.True(rig.Until(() => gm.Clock.DayIndex == 1, 120));
            rig.Frames(2);
            Assert.Equal(1, wk.UnpaidDays);
            Assert.Equal(1, wk.DaysEmployed);
            string unpaid = $"You couldn't pay {wk.Name}'s wage ({wk.Wage} wen).";
            Assert.Contains(gm.Estate.Log, l => l.Day == 1 && l.Text == unpaid);
            Assert.Contains(unpaid, rig.Screen);
            Assert.Contains("Yuanfeng 1, Spring day 2", rig.Screen);
            Assert.Contains("Hour of Zi (00:00)", rig.Screen);

            gm.Clock.TotalMinutes = 30 * 1440 - 0.5;
            Assert.True(rig.Until(() => gm.Clock.DayIndex == 30, 120));
            rig.Frames(1);
            Assert.Contains("Yuanfeng 1, Summer day 1", rig.Screen);
        }

        /// <summary>The status panel, the aimed object's prompt, the warning tags and the
        /// bank line; F3 shows and hides the debug panel.</summary>
        [Fact]
        public void Hud_StatusPromptTagsAndF3()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            string s = rig.Screen;
            foreach (string line in new[] { "Yuanfeng 1, Spring day 1", "Hour of Mao (06:00)", "Coins: 10 wen",
                                             "Hunger", "Energy", "Health", "Rice 0 · Tea 0 · Cloth 0 · Hands 0" })
                Assert.Contains(line, s);
            Assert.True(rig.Aim(FindWhere<SleepSpot>(p => p.Price > 0)));
            Assert.Contains("E: Rent a mat and sleep (5 wen)", rig.Screen);

            gm.Needs.Satiety = 10f;
            gm.Needs.Energy = 10f;
            gm.Needs.FallSick(5f);
            gm.Estate.Bank.Deposit = 40;
            rig.Frames(1);
            s = rig.Screen;
            Assert.Contains("Very hungry", s);
            Assert.Contains("Very tired", s);
            Assert.Contains("Sick: you lose health until it passes", s);
            Assert.Contains("Coins: 10 wen · Banked 40", s);
            gm.Needs.Energy = 0f;
            rig.Frames(1);
            Assert.Contains("Exhausted!", rig.Screen);

            Assert.DoesNotContain("Named NPCs:", rig.Screen);
            rig.Key(Key.F3);
            Assert.Contains($"Named NPCs: {gm.Npcs.All.Count}", rig.Screen);
            rig.Key(Key.F3);
            Assert.DoesNotContain("Named NPCs:", rig.Screen);
        }

        /// <summary>M opens the town map with "You are near" and the grouped list; a click
        /// shows the place's page (hours, what to do, a property's terms, the absent junk), "Back
        /// to the list" returns, Esc and M close; the survey puts the origin near the middle.</summary>
        [Fact]
        public void Map_ListPagesAndClose()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            rig.Key(Key.M);
            Assert.True(gm.MapOpen);
            string s = rig.Screen;
            Assert.Contains("You are near: Temple of Clear Light", s);
            Assert.Contains("Places, and what you can do there", s);
            Assert.Contains("[Bun stall]", s);
            Assert.Contains("[Watch hut  (closed)]", s);
            // Each group is headed once.
            Assert.Single(Host.GuiText, t => t == "After dark");

            Assert.True(rig.Click("Bun stall"));
            s = rig.Screen;
            Assert.Contains("Bun stall (包子摊)", s);
            Assert.Contains("Open now · 05:00–20:00", s);
            Assert.Contains("Steamed buns, 2 wen.", s);
            Assert.True(rig.Click("Back to the list"));
            Assert.Contains("Places, and what you can do there", rig.Screen);
            Assert.True(ClickStarting(rig, "Trader's mooring"));
            Assert.Contains("The junk isn't moored today (06:00–18:00 when it is).", rig.Screen);
            Assert.True(rig.Click("Back to the list"));
            Assert.True(rig.Click("West shophouse"));
            Assert.Contains("For lease or sale (lease 80 wen/season, buy 900 wen)", rig.Screen);

            // Esc closes; opening again starts on the list; M closes too.
            rig.Key(Key.Escape);
            Assert.False(gm.MapOpen || gm.MenuOpen);
            rig.Key(Key.M);
            Assert.Contains("Places, and what you can do there", rig.Screen);
            rig.Key(Key.M);
            Assert.False(gm.MapOpen);

            gm.Controller.Teleport(new Vector3(-12f, 0.1f, 42f), 0f);
            rig.Key(Key.M);
            Assert.Contains("You are near: River docks", rig.Screen);

            var area = new Rect(0f, 0f, 1000f, 800f);
            Vector2 o = MapView.ToMap(Vector3.zero, area);
            Assert.InRange(o.x, 450f, 550f);
            Assert.InRange(o.y, 320f, 480f);
            Assert.True(MapView.ToMap(new Vector3(0f, 0f, 40f), area).y < o.y);
        }

        /// <summary>Tab opens the ledger and every page renders;
        /// "Audit the books" passes two hours in which a hired porter earns; tax arrears are paid,
        /// or refused when short; Esc, Tab and Close shut it, but none of them a trial.</summary>
        [Fact]
        public void Ledger_PagesAuditArrearsAndModal()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            rig.Key(Key.Tab);
            Assert.Contains("Household Ledger (账簿)", rig.Screen);
            Assert.Contains("Esc or Tab to close · time stands still while you read", rig.Screen);
            // The page picked is remembered from earlier openings.
            rig.Click("Overview");
            foreach (var page in Enum.GetValues<GrowMenus.LedgerPage>().Reverse())
            {
                Assert.True(rig.Click(page.ToString()), page + "\n" + rig.Screen);
                Assert.Contains("[" + page + "]*", rig.Screen);
            }
            rig.Key(Key.Escape);
            Assert.False(gm.MenuOpen);

            // Two hours at the books: the porter carries sacks meanwhile.
            var wk = HirePorter(rig);
            wk.StolenUnnoticed = 30;
            rig.SetHour(8);
            rig.Key(Key.Tab);
            Assert.True(rig.Click("Workers"));
            int coins = gm.Wallet.Coins;
            double t0 = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Audit the books"));
            Assert.InRange(gm.Clock.TotalMinutes - t0, 120, 121);
            Assert.True(gm.Wallet.Coins > coins);
            Assert.StartsWith("Meanwhile your porters carried", gm.LastPassNote);
            Assert.Equal(30, wk.StolenFound + wk.StolenUnnoticed);
            // One notice: the audit's word on top, the porters' note (raised first) below it.
            string audit = wk.StolenFound > 0 ? "The books don't add up." : "You go through every tally.";
            Assert.Contains(Host.GuiText, t => t.StartsWith(audit) && t.EndsWith("\n" + gm.LastPassNote));

            // Arrears: refused when the purse is short, paid and logged when it is not.
            Assert.True(rig.Click("Overview"));
            gm.Estate.TaxArrears = 5000;
            rig.Frames(2);
            Assert.Contains("[Pay tax arrears (5000 wen)]*", rig.Screen);
            gm.Estate.TaxArrears = 20;
            gm.Wallet.Earn(20);
            coins = gm.Wallet.Coins;
            rig.Frames(2);
            Assert.Contains("Tax arrears owed to the county: 20 wen", rig.Screen);
            Assert.True(rig.Click("Pay tax arrears (20 wen)"));
            Assert.True(gm.Wallet.Coins == coins - 20 && gm.Estate.TaxArrears == 0);
            Assert.Contains(gm.Estate.Log, l => l.Text == "Paid 20 wen of back taxes.");
            rig.Key(Key.Tab);
            Assert.False(gm.MenuOpen);
            rig.Key(Key.Tab);
            Assert.True(rig.Click("Close"));
            Assert.False(gm.MenuOpen);

            // A trial (a confession at the drum) cannot be closed, nor replaced by the ledger or the map.
            Justice.Open(gm.Crimes, CrimeKind.Pickpocket, -1, wk.NpcId, gm.Clock.DayIndex,
                (int)gm.Clock.MinuteOfDay, "market_street", "market street", 5, false);
            gm.Law.Confess();
            rig.Frames(2);
            Assert.True(gm.ModalOpen);
            foreach (Key k in new[] { Key.Escape, Key.Tab, Key.M })
            {
                rig.Key(k);
                Assert.True(gm.ModalOpen && !gm.MapOpen, k.ToString());
                Assert.Contains("Before the Magistrate (公堂)", rig.Screen);
            }
            gm.CloseMenu();
            Assert.True(rig.Click("Close"));
            Assert.True(gm.ModalOpen);
            Assert.Contains("Before the Magistrate (公堂)", rig.Screen);
        }
    }
}
