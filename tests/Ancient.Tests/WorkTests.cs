using System;
using Ancient.Career;
using Ancient.Economy;
using UnityEngine;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>
    /// Wage work and odd jobs (jobs.md §1 group B, jobs 10-17), played at the world objects and
    /// through the menus' buttons.
    /// </summary>
    public class WorkTests
    {
        /// <summary>A sack from the dock pile delivered at the tally pays 3 wen; refused when
        /// tired and at night.</summary>
        [Fact]
        public void Porter_CarriesSackForThreeWen()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var pile = Rig.Find<SackPile>();
            var tally = Rig.Find<SackDropoff>();
            float energy = gm.Needs.Energy;

            rig.Use(pile);
            Assert.True(gm.CarryingSack, rig.Screen);
            rig.Use(tally);
            Assert.False(gm.CarryingSack);
            Assert.Equal(13, gm.Wallet.Coins);
            Assert.Equal(1, gm.Stats.SacksCarried);
            Assert.True(energy - gm.Needs.Energy >= 4f, $"energy {energy} -> {gm.Needs.Energy}");

            gm.Needs.Energy = 5f;
            rig.Use(pile);
            Assert.False(gm.CarryingSack);
            Assert.Contains("too exhausted", rig.Screen);

            gm.Needs.Energy = 90f;
            rig.SetHour(20);
            rig.Use(pile);
            Assert.False(gm.CarryingSack);
            Assert.Contains("gone home", rig.Screen);
            Assert.Equal(13, gm.Wallet.Coins);
        }

        /// <summary>Signed on at the watch hut, a round of all four gongs pays 6 wen once per
        /// watch; a gong struck before signing on, twice in a watch, or in an earlier watch counts for
        /// nothing.</summary>
        [Fact]
        public void NightWatch_FullRoundPaysOncePerWatch()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var jobs = gm.Estate.Jobs;
            var hut = Rig.Find<WatchHut>();
            var gongs = UnityEngine.Object.FindObjectsByType<GongPost>(FindObjectsSortMode.None);
            Assert.Equal(4, gongs.Length);
            rig.SetHour(19);

            rig.Use(gongs[0]);
            Assert.Contains("Only the night watchman", rig.Screen);
            rig.Use(hut);
            int coins = gm.Wallet.Coins;
            foreach (var g in gongs) rig.Use(g);
            Assert.Equal(coins + 6, gm.Wallet.Coins);
            Assert.Equal(1, jobs.RoundsTonight);

            rig.Use(gongs[1]);
            Assert.Contains("already", rig.Screen);
            Assert.Equal(coins + 6, gm.Wallet.Coins);

            // The next watch is a new round, and posts struck in it don't carry into the one after.
            rig.SetHour(21);
            for (int i = 0; i < 3; i++) rig.Use(gongs[i]);
            rig.SetHour(23);
            rig.Use(gongs[3]);
            Assert.Contains("3 posts to go", rig.Screen);
            Assert.Equal(coins + 6, gm.Wallet.Coins);
            for (int i = 0; i < 3; i++) rig.Use(gongs[i]);
            Assert.Equal(coins + 12, gm.Wallet.Coins);
            Assert.Equal(2, jobs.RoundsTonight);
        }

        /// <summary>Rent a pitch, bake cakes, set the price, cry the wares, write letters;
        /// closed by day; the pitch and the cakes last one night.</summary>
        [Fact]
        public void NightMarket_SellsCakesAndWritesLetters()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var jobs = gm.Estate.Jobs;
            var pitch = Rig.Find<NightMarketPitch>();
            gm.Wallet.Earn(20);
            rig.Use(pitch);
            Assert.False(gm.MenuOpen);
            Assert.Contains("night market sets up at 18:00", rig.Screen);

            rig.SetHour(19);

            rig.Use(pitch);
            Assert.Contains("[Bake 10 cakes (10 wen)]*", rig.Screen);
            Assert.True(rig.Click("Rent a pitch (3 wen)"), rig.Screen);
            Assert.Equal(27, gm.Wallet.Coins);
            Assert.True(rig.Click("Bake 10 cakes (10 wen)"), rig.Screen);
            Assert.Equal(10, jobs.Cakes);
            Assert.Equal(17, gm.Wallet.Coins);

            Assert.True(rig.Click("+1"));
            Assert.Equal(4, jobs.CakePrice);
            Assert.True(rig.Click("Fair"));
            Assert.Equal(3, jobs.CakePrice);
            for (int i = 0; i < 3; i++) Assert.True(rig.Click("-1"));
            Assert.Equal(1, jobs.CakePrice);

            // At 1 wen every passer-by's bid is high enough, so all of them buy.
            int buyers = Math.Min(10, OddJobs.Passersby(gm.Clock.Hour));
            double t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Cry your wares (1 hour)"), rig.Screen);
            Assert.Equal(10 - buyers, jobs.Cakes);
            Assert.Equal(17 + buyers, gm.Wallet.Coins);
            Assert.True(gm.Clock.TotalMinutes - t >= 60);

            Assert.Contains("[Write letters (2 hours)]*", rig.Screen);
            gm.Career.Learning = 20f;
            rig.Frames(1);
            int coins = gm.Wallet.Coins;
            t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Write letters (2 hours)"), rig.Screen);
            Assert.InRange(gm.Wallet.Coins - coins, 5, 7);
            Assert.True(gm.Clock.TotalMinutes - t >= 120);
            Assert.True(rig.Click("Close"));

            // The next night the pitch must be rented again and the leftovers have gone hard.
            rig.SetHour(19);
            rig.Use(pitch);
            Assert.Equal(0, jobs.Cakes);
            Assert.Contains("[Rent a pitch (3 wen)]", rig.Screen);
        }

        /// <summary>Cut a rod, fish for an hour, grill and eat a fish.</summary>
        [Fact]
        public void Fishing_CutRodFishAndGrill()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var jobs = gm.Estate.Jobs;
            var spot = Rig.Find<FishingSpot>();

            rig.Use(spot);
            double t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Cut a rod (30 min)"), rig.Screen);
            Assert.True(jobs.HasRod);
            Assert.True(gm.Clock.TotalMinutes - t >= 30);

            t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Fish for an hour"), rig.Screen);
            Assert.InRange(jobs.Fish, 0, 3);
            Assert.True(gm.Clock.TotalMinutes - t >= 60);

            // The bite is a roll: with an empty basket, one carp is put in so the grill has fish.
            if (jobs.Fish == 0)
            {
                Assert.Contains("[Grill and eat a fish]*", rig.Screen);
                jobs.Fish = 1;
                jobs.FishDay = gm.Clock.DayIndex;
                rig.Frames(1);
            }
            int fish = jobs.Fish;
            gm.Needs.Satiety = 40f;
            Assert.True(rig.Click("Grill and eat a fish"), rig.Screen);
            Assert.Equal(fish - 1, jobs.Fish);
            Assert.True(gm.Needs.Satiety >= 60f, $"satiety {gm.Needs.Satiety}");
        }

        /// <summary>The inn kitchen buys fish (4 wen before 09:00, none for spoiled fish) and
        /// takes you on to wait tables from 17:00, not when worn out.</summary>
        [Fact]
        public void InnKitchen_SellsFishAndWaitsTables()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var jobs = gm.Estate.Jobs;
            var kitchen = Rig.Find<InnKitchen>();
            jobs.Fish = 2;
            jobs.FishDay = gm.Clock.DayIndex;

            rig.Use(kitchen);
            Assert.Contains("[Wait tables (2 hours)]*", rig.Screen);
            Assert.True(rig.Click("Sell 2 fish (8 wen)"), rig.Screen);
            Assert.Equal(18, gm.Wallet.Coins);
            Assert.Equal(0, jobs.Fish);
            Assert.True(rig.Click("Close"));

            // Fish caught two days ago have gone off: the cook pays nothing.
            jobs.Fish = 2;
            jobs.FishDay = gm.Clock.DayIndex - 2;
            rig.Use(kitchen);
            Assert.True(rig.Click("Sell 2 fish (8 wen)"), rig.Screen);
            Assert.Equal(0, jobs.Fish);
            Assert.Equal(18, gm.Wallet.Coins);
            Assert.True(rig.Click("Close"));

            rig.SetHour(19);
            gm.Needs.Energy = 10f;
            rig.Use(kitchen);
            double t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Wait tables (2 hours)"), rig.Screen);
            Assert.Contains("barely stand", rig.Screen);
            Assert.Equal(18, gm.Wallet.Coins);
            Assert.Equal(t, gm.Clock.TotalMinutes);

            gm.Needs.Energy = 90f;
            Assert.True(rig.Click("Wait tables (2 hours)"), rig.Screen);
            Assert.InRange(gm.Wallet.Coins, 23, 29);
            Assert.True(gm.Clock.TotalMinutes - t >= 120);
        }

        /// <summary>The tofu mill pays 8 wen for a grind started 02-06, once a night, not by
        /// day and not when tired.</summary>
        [Fact]
        public void TofuWorkshop_GrindsOnceANight()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var mill = Rig.Find<TofuMill>();

            // A new life wakes at 06:00, still the night's last grind.
            rig.Use(mill);
            Assert.Equal(18, gm.Wallet.Coins);

            rig.SetHour(12);
            rig.Use(mill);
            Assert.Equal(18, gm.Wallet.Coins);
            Assert.Contains("We grind before dawn", rig.Screen);

            rig.SetHour(3);
            gm.Needs.Energy = 10f;
            rig.Use(mill);
            Assert.Equal(18, gm.Wallet.Coins);
            Assert.Contains("too tired", rig.Screen);

            gm.Needs.Energy = 90f;
            rig.Use(mill);
            Assert.Equal(26, gm.Wallet.Coins);
            Assert.Equal(5, gm.Clock.Hour);

            rig.Use(mill);
            Assert.Equal(26, gm.Wallet.Coins);
            Assert.Contains("Come back tomorrow night", rig.Screen);
        }

        /// <summary>A bet on Big moves the purse by the stake; a loaded die is caught sooner or
        /// later: a beating, a 3-day ban, and the den refuses you while banned.</summary>
        [Fact]
        public void GamblingDen_BetsAndCaughtCheatIsBanned()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var den = Rig.Find<GamblingDen>();
            gm.Wallet.Earn(990);
            // The den keeps every hour; a morning start keeps the throws clear of midnight's news,
            // which would take the place of the beating's notice.
            rig.SetHour(8);

            rig.Use(den);
            Assert.True(rig.Click("Big (5)"), rig.Screen);
            Assert.Equal(5, Math.Abs(gm.Wallet.Coins - 1000));

            Assert.True(rig.Click("Palm a loaded die"), rig.Screen);
            Assert.Contains("[Play honest]", rig.Screen);
            // The croupier spots the die 22% of throws; 100 throws all unspotted is all but impossible.
            float health = gm.Needs.Health;
            for (int i = 0; i < 100 && gm.MenuOpen; i++) Assert.True(rig.Click("Small (5)"), rig.Screen);
            Assert.False(gm.MenuOpen);
            Assert.Contains("barred for 3 days", rig.Screen);
            Assert.True(gm.Needs.Health <= health - 20f, $"health {health} -> {gm.Needs.Health}");
            Assert.InRange(gm.Estate.Jobs.DenBannedUntil - gm.Clock.DayIndex, 2, 3);

            rig.Use(den);
            Assert.False(gm.MenuOpen);
            Assert.Contains("Barred", rig.Screen);
        }

        /// <summary>The yamen clerks' table (08-17, learning 25) pays for two hours of
        /// copying once a day.</summary>
        [Fact]
        public void YamenDesk_CopiesDocumentsOnceADay()
        {
            using var rig = new Rig();
            var gm = rig.Gm;
            var desk = Rig.Find<YamenDesk>();

            rig.Use(desk);
            Assert.False(gm.MenuOpen);
            Assert.Contains("gates are barred", rig.Screen);

            rig.SetHour(9);
            rig.Use(desk);
            Assert.Contains("[Copy documents]*", rig.Screen);
            gm.Career.Learning = 30f;
            rig.Frames(1);
            double t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Copy documents"), rig.Screen);
            Assert.Equal(19, gm.Wallet.Coins);
            Assert.True(gm.Clock.TotalMinutes - t >= 120);
            Assert.Contains("[Copy documents]*", rig.Screen);
        }
    }
}
