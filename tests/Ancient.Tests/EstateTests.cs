using System.Linq;
using Ancient.Crime;
using Ancient.Economy;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>
    /// Jobs 18-24 of jobs.md (estate and economy), played at the world's counters, boards and
    /// paddies and through their menus' buttons, with the days passing on the game's own clock.
    /// </summary>
    public class EstateTests
    {
        /// <summary>Broker Qian closed at night and refusing a hire the purse cannot pay;
        /// a hire opens the job picker and a porter is paid per sack; "Give orders" in talk sends
        /// him fishing for the inn; a field leased at the broker's, then the ledger makes him a
        /// farmhand, sets him waiting and dismisses him.</summary>
        [Fact]
        public void Broker_HiresPorterPaidPerSack_ThenRedirectsAndDismisses()
        {
            using var rig = NewLife();
            var gm = rig.Gm;
            var e = gm.Estate;
            var desk = Rig.Find<BrokerDesk>();

            rig.SetHour(20);
            rig.Use(desk);
            Assert.Null(gm.MenuBuilder);
            Assert.Contains("The broker's shutters are down for the night.", rig.Screen);

            rig.SetHour(10);
            gm.Wallet.TrySpend(5);
            rig.Use(desk);
            Assert.Contains("Broker Qian", rig.Screen);
            Assert.True(Off("Hire (10 wen)"), rig.Screen);
            Assert.False(rig.Click("Hire (10 wen)"));

            gm.Wallet.Earn(95);
            rig.Frames(2);
            Assert.True(rig.Click("Hire (10 wen)"), rig.Screen);
            var hand = Assert.Single(e.Workers);
            Assert.Equal(90, gm.Wallet.Coins);
            Assert.Contains("Work for " + hand.Name, rig.Screen);
            // No fields, no site and no shop yet: those jobs are offered but cannot be chosen.
            Assert.True(Off("Work the fields") && Off("Build"), rig.Screen);
            Assert.Contains("You have no shop yet.", rig.Screen);
            Assert.True(rig.Click("Deliver sacks"));
            Assert.Equal(WorkerJob.Porter, hand.Job);
            Assert.Equal("docks", gm.Npcs.Get(hand.NpcId).WorkLocation);
            Assert.Contains("Broker Qian", rig.Screen);
            rig.Key(Key.Escape);

            // Certain to turn up and never to pocket a sack's pay.
            hand.Diligence = hand.Honesty = hand.Loyalty = 1f;
            int coins = gm.Wallet.Coins;
            gm.Clock.Advance(120);
            Assert.True(hand.SacksToday > 0);
            Assert.Equal(2 * hand.SacksToday, hand.PayToday);
            Assert.Equal(coins + hand.PayToday, gm.Wallet.Coins);

            // Back on duty after a spell off, he sets out from where he stands: the time off is
            // no wedge that warps him to the sack pile.
            var porter = gm.Bubble.Summon(gm.Npcs.Get(hand.NpcId), new Vector3(-3f, 0f, 37f));
            var spot = porter.transform.position;
            rig.Frames(2);
            Assert.True(porter.Hauling);
            hand.Diligence = -2f;   // never on duty
            rig.Frames(80 * 30);
            porter.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(spot);
            hand.Diligence = 1f;
            rig.Frames(1);
            Assert.True((porter.transform.position - spot).magnitude < 1f, porter.transform.position.ToString());

            // Orders given face to face: the hand is called over, and the picker opens as the
            // talk ends.
            var body = gm.Bubble.Summon(gm.Npcs.Get(hand.NpcId), gm.PlayerTransform.position + Vector3.forward * 2f);
            rig.Use(body);
            Assert.True(rig.Click("Give orders"), rig.Screen);
            Assert.Contains("Work for " + hand.Name, rig.Screen);
            Assert.True(rig.Click("Fish for the inn"), rig.Screen);
            Assert.Equal(WorkerJob.Fisher, hand.Job);
            Assert.Equal(Estate.FishToInn, hand.AssignedTo);
            Assert.Equal("jetty", gm.Npcs.Get(hand.NpcId).WorkLocation);
            Assert.Null(gm.MenuBuilder);

            // A field leased at the broker's makes the fields a job he can be given.
            rig.Use(desk);
            Assert.True(rig.Click($"Lease ({Estate.Prorated(45, gm.Clock.DayIndex)} wen)"), rig.Screen);
            Assert.Equal(Tenure.Leased, e.Plot(0).Tenure);
            rig.Key(Key.Escape);
            rig.Key(Key.Tab);
            rig.Click("Workers");
            Assert.Contains(hand.Name + ": fisher", rig.Screen);
            Assert.True(rig.Click("Change job"), rig.Screen);
            Assert.True(rig.Click("Work the fields"), rig.Screen);
            Assert.Equal(WorkerJob.Farmhand, hand.Job);
            Assert.Equal("fields", gm.Npcs.Get(hand.NpcId).WorkLocation);
            Assert.True(rig.Click("Change job"));
            Assert.True(rig.Click("Wait"));
            Assert.Equal(WorkerJob.Idle, hand.Job);
            Assert.Null(gm.Npcs.Get(hand.NpcId).EmployedAs);
            Assert.True(rig.Click("Dismiss"));
            Assert.Empty(e.Workers);
        }

        /// <summary>A lease refused when broke, then leased, planted, tended, harvested
        /// after 24 days; a second paddy bought, its crop killed by the winter frost, cleared, and
        /// the winter ground refusing seed.</summary>
        [Fact]
        public void Paddy_LeasePlantTendHarvest_BuyAndClearWithered()
        {
            using var rig = NewLife();
            var gm = rig.Gm;
            var e = gm.Estate;
            var north1 = Paddy(0);
            var plot = e.Plot(0);

            rig.SetHour(10);
            rig.Use(north1);
            Assert.True(rig.Click("Lease (45 wen)"), rig.Screen);
            Assert.Equal(Tenure.None, plot.Tenure);
            Assert.Equal(10, gm.Wallet.Coins);
            Assert.Contains("You don't have it.", rig.Screen);

            gm.Wallet.Earn(490);
            Assert.True(rig.Click("Lease (45 wen)"));
            Assert.Equal(Tenure.Leased, plot.Tenure);
            Assert.Equal(455, gm.Wallet.Coins);
            rig.Key(Key.Escape);
            rig.Use(north1);
            Assert.Equal(CropStage.Growing, plot.Stage);
            Assert.Equal(447, gm.Wallet.Coins);

            // Planting counts as today's tending; the next day's is an hour's work.
            double t = gm.Clock.TotalMinutes;
            rig.Use(north1);
            Assert.Contains("You've already tended this field today.", rig.Screen);
            Assert.True(gm.Clock.TotalMinutes - t < 30);
            gm.Clock.Advance(1440);
            t = gm.Clock.TotalMinutes;
            rig.Use(north1);
            Assert.True(plot.TendedToday);
            Assert.True(gm.Clock.TotalMinutes - t >= 60);

            gm.Clock.Advance(23 * 1440);
            Assert.Equal(CropStage.Ripe, plot.Stage);
            int expected = Estate.YieldFor(plot.DaysTended, plot.DaysGrown);
            Assert.Equal(Estate.YieldFor(2, 24), expected);
            t = gm.Clock.TotalMinutes;
            rig.Use(north1);
            Assert.Equal(expected, e.Goods.Rice);
            Assert.Equal(CropStage.Fallow, plot.Stage);
            Assert.True(gm.Clock.TotalMinutes - t >= 120);

            var north2 = Paddy(1);
            rig.Use(north2);
            int before = gm.Wallet.Coins;
            Assert.True(rig.Click("Buy (240 wen)"), rig.Screen);
            Assert.Equal(Tenure.Owned, e.Plot(1).Tenure);
            Assert.Equal(before - 240, gm.Wallet.Coins);
            rig.Key(Key.Escape);
            rig.Use(north2);
            Assert.Equal(CropStage.Growing, e.Plot(1).Stage);

            // On to the first day of winter (day 90): the frost kills the standing crop.
            gm.Clock.Advance((90 - gm.Clock.DayIndex) * 1440);
            Assert.Equal(Ancient.Core.Season.Winter, gm.Clock.Season);
            Assert.Equal(CropStage.Withered, e.Plot(1).Stage);
            rig.Use(north2);
            Assert.Equal(CropStage.Fallow, e.Plot(1).Stage);
            rig.Use(north2);
            Assert.Contains("Nothing will take root in winter ground.", rig.Screen);
            Assert.Equal(CropStage.Fallow, e.Plot(1).Stage);
        }

        /// <summary>The granary barred at night, buying refused when the purse is short,
        /// then buying and selling rice at the posted prices.</summary>
        [Fact]
        public void Granary_BuysAndSellsRice_ClosedAtNight()
        {
            using var rig = NewLife();
            var gm = rig.Gm;
            var e = gm.Estate;
            var counter = Rig.Find<MarketCounter>();

            rig.SetHour(19);
            rig.Use(counter);
            Assert.Null(gm.MenuBuilder);
            Assert.Contains("The granary is barred for the night.", rig.Screen);

            rig.SetHour(6);
            rig.Use(counter);
            var season = gm.Clock.Season;
            int buy = e.Market.BuyPrice(Good.Rice, season), sell = e.Market.SellPrice(Good.Rice, season);
            Assert.True(buy > 10);
            Assert.False(rig.Click("Buy 1"), rig.Screen);
            Assert.True(Off("Sell 1"));

            gm.Wallet.Earn(490);
            rig.Frames(2);
            Assert.True(rig.Click("Buy 5"));
            Assert.Equal(5, e.Goods.Rice);
            Assert.Equal(500 - 5 * buy, gm.Wallet.Coins);
            Assert.True(rig.Click("Sell 1"));
            Assert.Equal(4, e.Goods.Rice);
            Assert.True(rig.Click("Sell all"));
            Assert.Equal(0, e.Goods.Rice);
            Assert.Equal(500 - 5 * buy + 5 * sell, gm.Wallet.Coins);
        }

        /// <summary>The junk away between trader days and gone after 18:00; on his day
        /// tea and cloth from his limited stock, and rice sold to him dear.</summary>
        [Fact]
        public void Trader_SellsTeaAndClothFromStock_BuysRice()
        {
            using var rig = NewLife();
            var gm = rig.Gm;
            var e = gm.Estate;
            var mk = e.Market;
            var table = Rig.Find<TraderTable>();

            rig.SetHour(10);
            Assert.Equal(3, Market.DaysUntilTrader(gm.Clock.DayIndex));
            rig.Use(table);
            Assert.Null(gm.MenuBuilder);
            Assert.Contains("next junk in 3 days", table.Prompt(gm));

            gm.Wallet.Earn(1000);
            gm.Clock.Advance(3 * 1440);
            Assert.True(Market.TraderInTown(gm.Clock.DayIndex));
            rig.Use(table);
            Assert.Contains("Southern Trading Junk", rig.Screen);
            int tea = mk.TraderSells(Good.Tea), cloth = mk.TraderSells(Good.Cloth);
            int coins = gm.Wallet.Coins;
            Assert.True(rig.Click("Buy 1"));
            Assert.True(rig.Click("Buy 4"));
            Assert.Equal(5, e.Goods.Tea);
            Assert.Equal(3, mk.TraderTea);
            // Three bundles left: his "Buy 4" for tea is shut, so the next one is the cloth's.
            Assert.True(rig.Click("Buy 4"));
            Assert.Equal(5, e.Goods.Tea);
            Assert.Equal(4, e.Goods.Cloth);
            Assert.Equal(coins - 5 * tea - 4 * cloth, gm.Wallet.Coins);

            e.Goods.Add(Good.Rice, 6);
            rig.Frames(2);
            int rice = mk.TraderBuysRice(gm.Clock.Season);
            coins = gm.Wallet.Coins;
            Assert.True(rig.Click("Sell 6"), rig.Screen);
            Assert.Equal(0, e.Goods.Rice);
            Assert.Equal(14, mk.TraderRiceWanted);
            Assert.Equal(coins + 6 * rice, gm.Wallet.Coins);
            Assert.True(rice > mk.SellPrice(Good.Rice, gm.Clock.Season));
            rig.Key(Key.Escape);

            rig.SetHour(18);
            rig.Use(table);
            Assert.Null(gm.MenuBuilder);
        }

        /// <summary>The lot refused when broke, bought, materials ordered, a day on the
        /// site, a hired builder finishing the cottage; Home, "Let out" (the tenant's rent at the
        /// season's start) and Empty; a leased shophouse that cannot be sublet, bought outright.</summary>
        [Fact]
        public void Property_BuildCottage_UseIt_LeaseAndBuyShophouse()
        {
            using var rig = NewLife();
            var gm = rig.Gm;
            var e = gm.Estate;
            var lotBoard = Board("lot_east");
            var lot = e.Prop("lot_east");

            rig.SetHour(10);
            rig.Use(lotBoard);
            Assert.True(rig.Click("Buy (200 wen)"), rig.Screen);
            Assert.Equal(Tenure.None, lot.Tenure);
            Assert.Contains("wants 200 wen", rig.Screen);

            gm.Wallet.Earn(1990);
            Assert.True(rig.Click("Buy (200 wen)"));
            Assert.Equal(Tenure.Owned, lot.Tenure);
            Assert.True(rig.Click("Order materials (260 wen)"), rig.Screen);
            Assert.True(lot.UnderConstruction);
            Assert.Equal(2000 - 200 - 260, gm.Wallet.Coins);
            double t = gm.Clock.TotalMinutes;
            Assert.True(rig.Click("Work on the site (3 hours)"));
            Assert.Equal(10, Estate.BuildPercent(lot));
            Assert.True(gm.Clock.TotalMinutes - t >= 180);
            Assert.True(Off("Work on the site (3 hours)"), rig.Screen);
            rig.Key(Key.Escape);

            rig.Use(Rig.Find<BrokerDesk>());
            Assert.True(rig.Click("Hire (10 wen)"));
            var hand = Assert.Single(e.Workers);
            hand.Diligence = hand.Honesty = hand.Loyalty = 1f;
            Assert.True(rig.Click("Build"), rig.Screen);
            Assert.Equal(WorkerJob.Builder, hand.Job);
            Assert.Equal("lot_east", gm.Npcs.Get(hand.NpcId).WorkLocation);
            rig.Key(Key.Escape);
            for (int d = 0; d < 20 && !lot.Built; d++) gm.Clock.Advance(1440);
            Assert.True(lot.Built);
            Assert.Equal(WorkerJob.Idle, hand.Job);

            rig.Use(lotBoard);
            Assert.True(rig.Click("Home"), rig.Screen);
            Assert.Equal(PropertyUse.Home, lot.Use);
            Assert.Contains("[Sleep]", rig.Screen);
            Assert.True(rig.Click("Let out (35/season)"));
            Assert.Equal(PropertyUse.RentedOut, lot.Use);
            rig.Key(Key.Escape);
            int coins = gm.Wallet.Coins;
            int wages = hand.Wage * (30 - gm.Clock.DayIndex);
            gm.Clock.Advance((30 - gm.Clock.DayIndex) * 1440);
            Assert.Contains(e.Log, l => l.Text.StartsWith("Your tenant pays 35 wen"));
            Assert.Equal(coins - wages + 35, gm.Wallet.Coins);
            rig.Use(lotBoard);
            Assert.True(rig.Click("Empty"));
            Assert.Equal(PropertyUse.Vacant, lot.Use);
            rig.Key(Key.Escape);

            var shop = e.Prop("shop_east");
            rig.Use(Board("shop_east"));
            gm.Wallet.Earn(2000);
            Assert.True(rig.Click("Lease (80 wen)"), rig.Screen);
            Assert.Equal(Tenure.Leased, shop.Tenure);
            Assert.Equal(PropertyUse.Shop, shop.Use);
            Assert.DoesNotContain("Let out", rig.Screen);
            coins = gm.Wallet.Coins;
            Assert.True(rig.Click("Buy outright (900 wen)"));
            Assert.Equal(Tenure.Owned, shop.Tenure);
            Assert.Equal(PropertyUse.Shop, shop.Use);
            Assert.Equal(coins - 900, gm.Wallet.Coins);
            Assert.Contains("[Let out (70/season)]", rig.Screen);
        }

        /// <summary>A leased shophouse opened as a shop; stock ordered and shelved, prices
        /// set, two hours behind the counter (not near closing), a hired clerk and guard, and a
        /// keepsake in the curio tray.</summary>
        [Fact]
        public void Shop_StockPricesMindClerkGuardCurio()
        {
            using var rig = NewLife();
            var gm = rig.Gm;
            var e = gm.Estate;
            var board = Board("shop_west");
            var shop = e.Prop("shop_west");
            gm.Wallet.Earn(2990);

            rig.SetHour(18);
            rig.Use(board);
            Assert.True(rig.Click("Lease (80 wen)"), rig.Screen);
            Assert.Equal(PropertyUse.Shop, shop.Use);
            var season = gm.Clock.Season;
            int fair = e.FairPrice(Good.Rice, season);
            int coins = gm.Wallet.Coins;
            Assert.True(rig.Click("Order 5"));
            Assert.Equal(5, shop.Shelf.Rice);
            Assert.Equal(coins - 5 * e.Market.BuyPrice(Good.Rice, season), gm.Wallet.Coins);
            Assert.Equal(fair, shop.PriceOf(Good.Rice));
            Assert.True(rig.Click("+5") && rig.Click("-1"));
            Assert.Equal(fair + 4, shop.PriceOf(Good.Rice));
            Assert.True(rig.Click("Fair"));
            Assert.Equal(fair, shop.PriceOf(Good.Rice));
            e.Goods.Add(Good.Tea, 3);
            rig.Frames(2);
            Assert.True(rig.Click("Shelve all"));
            Assert.Equal(3, shop.Shelf.Tea);
            Assert.Equal(0, e.Goods.Tea);
            Assert.Equal(e.FairPrice(Good.Tea, season), shop.PriceOf(Good.Tea));
            // Two hours from 18:00 would run past closing.
            Assert.True(Off("Mind it yourself (2 h)"), rig.Screen);

            rig.SetHour(10);
            double t = gm.Clock.TotalMinutes;
            coins = gm.Wallet.Coins;
            int sold = shop.Shelf.Total;
            Assert.True(rig.Click("Mind it yourself (2 h)"));
            Assert.True(gm.Clock.TotalMinutes - t >= 120);
            Assert.Contains("You mind the counter at the West shophouse for two hours.", rig.Screen);
            sold -= shop.Shelf.Total;
            Assert.True(gm.Wallet.Coins >= coins + sold);
            rig.Key(Key.Escape);

            rig.Use(Rig.Find<BrokerDesk>());
            Assert.True(rig.Click("Hire (10 wen)"));
            Assert.True(rig.Click("Mind the counter"), rig.Screen);
            Assert.True(rig.Click("Hire (10 wen)"));
            Assert.True(rig.Click("Guard the shop"), rig.Screen);
            var clerk = e.StaffAt(shop, WorkerJob.ShopClerk);
            var guard = e.StaffAt(shop, WorkerJob.ShopGuard);
            Assert.NotNull(clerk);
            Assert.NotNull(guard);
            Assert.NotSame(clerk, guard);
            Assert.Equal("shop_west", gm.Npcs.Get(guard.NpcId).WorkLocation);
            rig.Key(Key.Escape);

            var pendant = new HotItem { Id = gm.Crimes.NextId++, Name = "jade pendant", CaseId = -1, Value = 60 };
            gm.Crimes.Items.Add(pendant);
            rig.Use(board);
            Assert.Contains("Clerk: " + clerk.Name, rig.Screen);
            Assert.Contains("Guard: " + guard.Name, rig.Screen);
            Assert.True(Off("Mind it yourself (2 h)"));
            Assert.True(rig.Click("Put in the tray"), rig.Screen);
            Assert.Equal("shop_west", pendant.Shelf);
            Assert.Equal(60, pendant.ShelfPrice);
            Assert.True(rig.Click("+10"));
            Assert.Equal(70, pendant.ShelfPrice);
        }

        /// <summary>The counting house shut at night; deposit, withdraw, a loan on your
        /// word repaid in two payments, a pawn redeemed, a loan against a deed; left unpaid, the
        /// overdue loans bar new ones, the collectors empty the purse, then the deed is seized
        /// and the word-only default brings a beating and the blacklist.</summary>
        [Fact]
        public void Bank_DepositLoansPawns_DefaultSeizesDeedAndBlacklists()
        {
            using var rig = NewLife();
            var gm = rig.Gm;
            var e = gm.Estate;
            var a = e.Bank;
            var counter = Rig.Find<BankCounter>();

            rig.SetHour(19);
            rig.Use(counter);
            Assert.Null(gm.MenuBuilder);

            rig.SetHour(10);
            gm.Wallet.Earn(590);
            rig.Use(Rig.Find<BrokerDesk>());
            Assert.True(rig.Click("Buy (240 wen)"), rig.Screen);
            Assert.Equal(Tenure.Owned, e.Plot(0).Tenure);
            rig.Key(Key.Escape);

            e.Goods.Add(Good.Cloth, 1);
            rig.Use(counter);
            Assert.Contains("Fang's Counting House", rig.Screen);
            Assert.True(rig.Click("Deposit 100"));
            Assert.True(rig.Click("Withdraw 50"));
            Assert.Equal(50, a.Deposit);
            Assert.Equal(310, gm.Wallet.Coins);
            Assert.True(rig.Click("Borrow 20"));
            Assert.True(rig.Click("Repay 10"));
            Assert.Equal(10, a.TotalOwed());
            Assert.True(rig.Click("Repay all (10)"), rig.Screen);
            Assert.Empty(a.Loans);
            Assert.Equal(1, a.LoansRepaid);
            Assert.True(rig.Click("Pawn 1"));
            Assert.Equal(0, e.Goods.Cloth);
            Assert.True(rig.Click("Redeem (" + a.Pawns[0].RedeemCost + " wen)"));
            Assert.Equal(1, e.Goods.Cloth);

            Assert.Contains("Against the deed to North paddy 1: up to 120 wen.", rig.Screen);
            Assert.True(rig.Click("Borrow 120"));
            Assert.True(a.Loans.Single().Secured);
            Assert.True(rig.Click("Borrow 20"));
            Assert.Equal(2, a.Loans.Count);
            Assert.True(rig.Click("Withdraw all"));
            rig.Key(Key.Escape);

            // All but 30 wen spent: that is what the collectors will find.
            gm.Wallet.TrySpend(gm.Wallet.Coins - 30);
            gm.Clock.Advance(32 * 1440);
            rig.Use(counter);
            Assert.Contains("Settle what you owe before you ask for more.", rig.Screen);
            Assert.DoesNotContain("[Borrow 20]", rig.Screen);
            rig.Key(Key.Escape);

            float health = gm.Needs.Health;
            gm.Clock.Advance(9 * 1440);
            Assert.Equal(0, gm.Wallet.Coins);
            Assert.Contains(e.Log, l => l.Text.StartsWith("The counting house's men empty 30 wen"));
            Assert.Empty(a.Loans);
            Assert.Equal(Tenure.None, e.Plot(0).Tenure);
            Assert.True(a.Blacklisted);
            Assert.True(gm.Needs.Health <= health - 25f + 0.01f);
            rig.Use(counter);
            Assert.Contains("The house will not lend to you again.", rig.Screen);
            Assert.DoesNotContain("[Borrow", rig.Screen);
        }

        /// <summary>A new life with the town's own pickpockets kept off the player's purse, so the
        /// days the tests pass cannot take a random bite out of it.</summary>
        private static Rig NewLife()
        {
            var rig = new Rig();
            rig.Gm.Law.TownCrime = false;
            return rig;
        }

        /// <summary>True when the last frame drew this button disabled.</summary>
        private static bool Off(string label) => Host.GuiText.Contains("[" + label + "]*");

        private static PaddyField Paddy(int index) =>
            Object.FindObjectsByType<PaddyField>(FindObjectsSortMode.None).First(p => p.Index == index);

        private static PropertyBoard Board(string id) =>
            Object.FindObjectsByType<PropertyBoard>(FindObjectsSortMode.None).First(b => b.PropertyId == id);
    }
}
