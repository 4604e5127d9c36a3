/*
 * Builds the estate and society screens. These are a broker's office for hiring hands, a bodyguard
 * and land; the granary market and the visiting trader; a page for each property with shop
 * shelves, staff and a curio tray; a job picker for workers; and a tabbed household ledger. Each
 * builder reads current state through GameManager (estate, clock, wallet, NPCs, enemies, crimes)
 * and assembles a new Menu of lines and button rows. Most buttons call an Estate or service method
 * and show the returned message as a toast. Navigation passes gm.OpenMenu a factory delegate, so
 * the next page is built from the state at that moment. Labels, prices and enable flags are
 * captured when a menu is built, while the static Page field carries the chosen ledger tab from
 * one Ledger call to the next.
 */
using System;
using System.Linq;
using Ancient.Core;
using Ancient.Economy;

namespace Ancient.UI
{
    /// <summary>
    /// All the estate pages
    /// (fields, workers, market, shop, bank, property) and the pages that put
    /// the player inside society (people, career, crimes, enemies).
    ///
    /// These read and write the Estate and the EnemyDirector (gm.Foes) through GameManager.
    /// </summary>
    public static class GrowMenus
    {
        /// <summary>
        /// The declaration order is the tab order, because Ledger walks Enum.GetValues, which
        /// returns the values in ascending numeric order. Log has no page method of its own and is
        /// drawn inline in Ledger.
        /// </summary>
        public enum LedgerPage { Overview, Fields, Workers, Property, Bank, People, Career, Crimes, Enemies, Log }
        /// <summary>
        /// Static, so the selected tab survives each rebuild of the ledger and is shared by every
        /// call. Nothing in this class sets it back to Overview.
        /// </summary>
        public static LedgerPage Page = LedgerPage.Overview;

        /// <summary>
        /// Short accessor used throughout so each method reads the estate from the same
        /// GameManager.
        /// </summary>
        private static Estate E(GameManager gm) { return gm.Estate; }
        /// <summary>
        /// Reads the clock on every call. Lambdas that call Day(gm) inside their body therefore get
        /// the day of the click, not the day the menu was built.
        /// </summary>
        private static int Day(GameManager gm) { return gm.Clock.DayIndex; }

        // ==================================================================
        // The broker: hiring, buying land, buying buildings
        // ==================================================================

        public static Menu Broker(GameManager gm)
        {
            // The broker page has four parts: today's job seekers, a bodyguard, the next free
            // paddy, and every building on the market street.
            var e = E(gm);
            const string talk = "\"Hands for hire, fields to lease, houses to buy. Everything in this county passes through my books.\"";
            var m = new Menu("Broker Qian's Office (牙行)", talk);

            m.Line(string.Format("People looking for work today (broker's fee {0} wen, wages paid daily at dawn):",
                Balance.BrokerFee), true);
            var day = Day(gm);
            // Candidates come from the full NPC roster, filtered against the estate. The day and
            // the world seed are passed in, and at most 4 are asked for.
            var cands = HiringBoard.Candidates(gm.Npcs.All, e, day, gm.WorldSeed, 4);
            // An empty board only adds a note. The protection, field and building sections below
            // are still built.
            if (cands.Count == 0)
                m.Line("Nobody is looking for work today.");
            foreach (var w in cands)
            {
                // The NPC lookup may return null. The row then shows only the candidate's name,
                // without age or title.
                var who = gm.Npcs.Get(w.NpcId);
                string name = who != null ? string.Format("{0}, {1}, {2}", w.Name, who.Age, who.Title) : w.Name;
                m.Row(string.Format("{0}\n   Skill {1} · {2} · asks {3} wen/day. {4}",
                        name, w.SkillStars, HiringBoard.DiligenceHint(w), w.Wage, HiringBoard.BrokerHint(w)))
                 .Button(string.Format("Hire ({0} wen)", Balance.BrokerFee),
                    () => { gm.Toast(e.Hire(w, gm.Wallet, Day(gm)), 5f);
                            // The job picker opens only if a worker for this NPC is on the roster
                            // after the attempt. Its Back factory rebuilds the broker page, so the
                            // board reflects the new hire.
                            var hired = e.WorkerFor(w.NpcId);
                            if (hired != null) gm.OpenMenu(() => GrowMenus.JobPicker(gm, hired, () => GrowMenus.Broker(gm))); },
                    gm.Wallet.CanAfford(Balance.BrokerFee));
            }

            m.Line("Protection:", true);
            // A non-negative Guard id means a bodyguard is already employed. Only then is the wage
            // shown, and no hire button is offered.
            if (gm.Enemies.Guard >= 0)
            {
                // If the guard's NPC record can't be found, the sentence is printed with an empty
                // name.
                var gnpc = gm.Npcs.Get(gm.Enemies.Guard);
                m.Line(string.Format("Your bodyguard {0} is on your books at {1} wen a day.",
                    gnpc != null ? gnpc.Name : "", gm.Enemies.GuardWage), false);
            }
            else
            {
                // With no candidate, the row says nobody is for hire and the hire button is
                // disabled. The button also needs one day's guard wage in the purse.
                var cand = gm.Foes.GuardCandidate();
                m.Row(cand != null
                        ? string.Format("{0}, {1}, {2}: will guard your life for {3} wen a day.",
                            cand.Name, cand.Age, cand.Title, Ancient.Enemies.Feuds.GuardWagePerDay)
                        : "No bodyguards for hire today.")
                 .Button(string.Format("Hire a bodyguard ({0} wen/day)", Ancient.Enemies.Feuds.GuardWagePerDay),
                    () => gm.Toast(gm.Foes.HireGuard(), 6f), cand != null && gm.Wallet.CanAfford(Ancient.Enemies.Feuds.GuardWagePerDay));
            }

            m.Line("Fields in the south fields: lease or buy at the paddy itself, or here:", true);
            // Counts the paddies with no tenure, meaning neither leased nor owned.
            int free = 0;
            foreach (var p in e.Plots) if (p.Tenure == Tenure.None) free++;
            m.Line(string.Format("{0} of {1} paddies are available. Lease {2} wen a season (prorated), or buy for {3} wen (tax {4} wen, twice a year).",
                free, e.Plots.Count, Balance.PlotLeaseRent, Balance.PlotBuyPrice, Balance.PlotTax));
            // Only the first unheld plot in list order is offered here. Any other free plot has to
            // be taken from its own Plot page.
            var firstFree = e.Plots.Find(p => p.Tenure == Tenure.None);
            if (firstFree != null)
                m.Row("Next free: " + firstFree.Name + " (landlord " + firstFree.Landlord + ")")
                 .Button(string.Format("Lease ({0} wen)", Estate.Prorated(Balance.PlotLeaseRent, Day(gm))),
                    () => gm.Toast(e.LeasePlot(firstFree, gm.Wallet, Day(gm)), 4f))
                 .Button(string.Format("Buy ({0} wen)", Balance.PlotBuyPrice),
                    () => gm.Toast(e.BuyPlot(firstFree, gm.Wallet, Day(gm)), 4f));

            m.Line("Buildings on the market street:", true);
            // Every building is listed with its tenure, whether or not the player holds it.
            foreach (var p in e.Properties)
            {
                var row = m.Row(p.Name + " (" + p.KindLabel + "): " + TenureLabel(p.Tenure));
                // Leasing is offered only for unheld buildings that allow it.
                if (p.Tenure == Tenure.None && p.CanLease)
                    row.Button(string.Format("Lease ({0} wen)", Estate.Prorated(p.LeaseRent, Day(gm))),
                        () => Acquire(gm, p, false));
                // Buying is offered for anything not already owned, so a leased building can be
                // bought out. Both paths go through Acquire, which reopens the property page
                // afterwards.
                if (p.Tenure != Tenure.Owned)
                    row.Button(string.Format("Buy ({0} wen)", p.BuyPrice), () => Acquire(gm, p, true));
            }
            return m;
        }

        // ==================================================================
        // The granary: goods prices
        // ==================================================================

        public static Menu Market(GameManager gm)
        {
            var e = E(gm);
            // The season is fixed once, so every price on the page comes from the same season.
            var season = gm.Clock.Season;
            // The market's News line replaces the default greeting when it is not null.
            var m = new Menu("Granary & Goods Market (米行)",
                e.Market.News ?? "\"Prices change with the seasons, friend. Buy before the harvest is in and you'll pay dear.\"");
            foreach (var g in Ancient.Economy.Market.AllGoods)
            {
                // The buy and sell prices shown are the exact values passed to BuyGoods and
                // SellGoods. A click settles at the listed price, not a newly looked-up one.
                int buy = e.Market.BuyPrice(g, season);
                int sell = e.Market.SellPrice(g, season);
                string unit = Ancient.Economy.Market.Unit(g);
                int have = e.Goods.Get(g);
                m.Row(string.Format("{0}: buy {1} / sell {2} wen per {3}. You have {4}.",
                    Cap(Ancient.Economy.Market.Name(g)), buy, sell, unit, have))
                 .Button("Buy 1", () => gm.Toast(e.BuyGoods(g, 1, buy, gm.Wallet), 4f), gm.Wallet.CanAfford(buy))
                 .Button("Buy 5", () => gm.Toast(e.BuyGoods(g, 5, buy, gm.Wallet), 4f), gm.Wallet.CanAfford(buy * 5))
                 .Button("Sell 1", () => gm.Toast(e.SellGoods(g, 1, sell, gm.Wallet), 4f), have > 0)
                 .Button("Sell all", () => gm.Toast(e.SellGoods(g, have, sell, gm.Wallet), 4f), have > 0);
            }
            // Zero means the trader is in port today. Otherwise the count is printed with "day" or
            // "days", for example 1 day or 3 days.
            int until = Ancient.Economy.Market.DaysUntilTrader(Day(gm));
            m.Line(until == 0
                ? "The southern trading junk is at the docks today."
                : string.Format("The southern trading junk is due at the docks in {0} day{1}.", until, until == 1 ? "" : "s"));
            return m;
        }

        // ==================================================================
        // The southern trader (stock that only exists while he's in port)
        // ==================================================================

        public static Menu Trader(GameManager gm)
        {
            var e = E(gm);
            var mk = e.Market;
            var season = gm.Clock.Season;
            var m = new Menu("Southern Trading Junk", "\"Tea from Jianzhou, cloth from Hangzhou. Cheaper than anything in your little market. And I'm buying rice.\"");
            // The trader has his own sell prices for tea and cloth, and a season-dependent price
            // he pays for rice.
            int tea = mk.TraderSells(Good.Tea), cloth = mk.TraderSells(Good.Cloth), rice = mk.TraderBuysRice(season);
            // Each buy button needs both enough trader stock for the quantity and enough coin. Buy
            // 4 at 30 wen needs 4 in stock and 120 wen.
            m.Row(string.Format("Tea: {0} wen a bundle ({1} left). You have {2}.", tea, mk.TraderTea, e.Goods.Tea))
             .Button("Buy 1", () => gm.Toast(TraderBuy(gm, Good.Tea, 1, tea), 4f), mk.TraderTea >= 1 && gm.Wallet.CanAfford(tea))
             .Button("Buy 4", () => gm.Toast(TraderBuy(gm, Good.Tea, 4, tea), 4f), mk.TraderTea >= 4 && gm.Wallet.CanAfford(tea * 4));
            m.Row(string.Format("Cloth: {0} wen a bolt ({1} left). You have {2}.", cloth, mk.TraderCloth, e.Goods.Cloth))
             .Button("Buy 1", () => gm.Toast(TraderBuy(gm, Good.Cloth, 1, cloth), 4f), mk.TraderCloth >= 1 && gm.Wallet.CanAfford(cloth))
             .Button("Buy 4", () => gm.Toast(TraderBuy(gm, Good.Cloth, 4, cloth), 4f), mk.TraderCloth >= 4 && gm.Wallet.CanAfford(cloth * 4));
            // The amount offered is capped by both the trader's remaining want and the rice in
            // store. If he wants 12 and you hold 7, the button reads Sell 7.
            int canSell = Math.Min(mk.TraderRiceWanted, e.Goods.Rice);
            m.Row(string.Format("He pays {0} wen a dan for rice (wants {1} more). You have {2}.", rice, mk.TraderRiceWanted, e.Goods.Rice))
             .Button(string.Format("Sell {0}", canSell), () =>
             {
                 // canSell is the amount fixed when the menu was built. The trader's remaining
                 // want drops only by what the stores still hold of it, which is what is sold.
                 int sold = Math.Min(canSell, e.Goods.Rice);
                 // The trader's want shrinks by exactly the amount handed to SellGoods. With a
                 // built-time canSell of 7 and only 4 dan left at the click, he drops from 12 to
                 // 8.
                 mk.TraderRiceWanted -= sold;
                 gm.Toast(e.SellGoods(Good.Rice, sold, rice, gm.Wallet), 4f);
             }, canSell > 0);
            return m;
        }

        /// <summary>
        /// Buys from the trader's limited stock rather than the granary. Any good other than tea is
        /// counted against the cloth stock.
        /// </summary>
        public static string TraderBuy(GameManager gm, Good g, int n, int price)
        {
            var mk = gm.Estate.Market;
            int left = g == Good.Tea ? mk.TraderTea : mk.TraderCloth;
            // Refuses before touching the wallet when the trader holds fewer than requested.
            if (left < n) return "\"That's all I have this trip.\"";
            string r = gm.Estate.BuyGoods(g, n, price, gm.Wallet);
            // The trader's stock drops only when the estate's message starts with "Bought"
            // (ordinal comparison). A refused purchase, such as one the player can't afford,
            // leaves his stock as it was.
            if (r.StartsWith("Bought", StringComparison.Ordinal))
            {
                if (g == Good.Tea) mk.TraderTea -= n; else mk.TraderCloth -= n;
            }
            return r;
        }

        // ==================================================================
        // Any property: the detail page
        // ==================================================================

        public static Menu Property(GameManager gm, Property p)
        {
            // The property page branches three ways: unheld buildings get an offer, unbuilt lots
            // get construction, and held buildings get uses, shop and lease details.
            var e = E(gm);
            int day = Day(gm);
            var m = new Menu(p.Name, Describe(gm, p));

            // An unheld property shows only the owner and the acquisition buttons, then returns
            // early. No use or shop controls are drawn.
            if (p.Tenure == Tenure.None)
            {
                var row = m.Row("Owner: " + p.Landlord + ".");
                if (p.CanLease) row.Button(string.Format("Lease ({0} wen)", Estate.Prorated(p.LeaseRent, day)),
                    () => Acquire(gm, p, false));
                row.Button(string.Format("Buy ({0} wen)", p.BuyPrice), () => Acquire(gm, p, true));
                return m;
            }

            // An unbuilt lot cannot be lived in or used as a shop, so only building controls and
            // an optional buy-out appear.
            if (p.Kind == PropertyKind.Lot && !p.Built)
            {
                // Before construction starts, the only step is to pay for materials through
                // StartBuilding.
                if (!p.UnderConstruction)
                    m.Row(string.Format("Build a cottage: {0} wen of materials and about {1:0} worker-days.",
                            Balance.CottageMaterials, Balance.CottageWork))
                     .Button(string.Format("Order materials ({0} wen)", Balance.CottageMaterials),
                        () => gm.Toast(e.StartBuilding(p, gm.Wallet, day), 4f));
                else
                    m.Row(string.Format("Construction: {0}% done.", Estate.BuildPercent(p)))
                     .Button(string.Format("Work on the site ({0} hours)", Balance.BuildMinutes / 60),
                        () => { var msg = e.HelpBuild(p, day);
                                // Time and energy pass only if HelpBuild returns a message that
                                // doesn't start with "You've already". A day already worked costs
                                // nothing.
                                if (msg != null && !msg.StartsWith("You've already", StringComparison.Ordinal)) gm.PassTime(Balance.BuildMinutes, Balance.BuildEnergy);
                                gm.Toast(msg, 4f); },
                        e.HelpBuildDay != day && gm.Needs.Energy > Balance.BuildEnergy);
                // A leased lot can still be bought while it sits unbuilt.
                if (p.Tenure != Tenure.Owned)
                    m.Row(null).Button(string.Format("Buy ({0} wen)", p.BuyPrice),
                        () => gm.Toast(e.BuyProperty(p, gm.Wallet, day), 4f));
                return m;
            }

            // Each use button is disabled while it is the current use. Shop appears only for
            // shophouses, and letting out only for owned property.
            var use = m.Row("Use it as:");
            use.Button("Home", () => gm.Toast(e.SetUse(p, PropertyUse.Home, day), 4f), p.Use != PropertyUse.Home);
            if (p.Kind == PropertyKind.Shophouse)
                use.Button("Shop", () => gm.Toast(e.SetUse(p, PropertyUse.Shop, day), 4f), p.Use != PropertyUse.Shop);
            if (p.Tenure == Tenure.Owned)
                use.Button(string.Format("Let out ({0}/season)", p.TenantRent),
                    () => gm.Toast(e.SetUse(p, PropertyUse.RentedOut, day), 4f), p.Use != PropertyUse.RentedOut);
            use.Button("Empty", () => gm.Toast(e.SetUse(p, PropertyUse.Vacant, day), 4f), p.Use != PropertyUse.Vacant);

            // Sleeping at home closes the menu before calling Sleep with full rest and no chill.
            // The button is disabled while a sack is being carried.
            if (p.Use == PropertyUse.Home)
                m.Row("Your own bed: a full night's rest, no chill.")
                 .Button("Sleep", () => { gm.CloseMenu(); gm.Sleep(1.0f, 0f); }, !gm.CarryingSack);

            if (p.Use == PropertyUse.Shop) ShopSection(gm, m, p);

            // A leased building shows its seasonal rent and an offer to buy it outright.
            if (p.Tenure == Tenure.Leased)
                m.Row(string.Format("Leased from {0}: {1} wen due at the start of each season.", p.Landlord, p.LeaseRent))
                 .Button(string.Format("Buy outright ({0} wen)", p.BuyPrice),
                    () => gm.Toast(e.BuyProperty(p, gm.Wallet, day), 4f));
            return m;
        }

        /// <summary>
        /// Shared by the broker rows and the property page. It runs the transaction, makes a newly
        /// taken shophouse a shop, and reopens the property page.
        /// </summary>
        private static void Acquire(GameManager gm, Property p, bool buy)
        {
            var e = E(gm);
            // Tenure is recorded before the transaction so a leased shophouse being bought is not
            // forced back into shop use.
            bool wasMine = p.Tenure != Tenure.None;
            gm.Toast(buy ? e.BuyProperty(p, gm.Wallet, Day(gm)) : e.LeaseProperty(p, gm.Wallet, Day(gm)), 4f);
            // Still unheld means the lease or purchase failed. The failure toast is all the player
            // sees, and the page is not reopened.
            if (p.Tenure == Tenure.None) return;
            // A shophouse taken on from scratch defaults to being your shop.
            if (!wasMine && p.Kind == PropertyKind.Shophouse && p.Use == PropertyUse.Vacant)
            {
                // Only a vacant shophouse that was unheld before this call is switched. A building
                // the player already used keeps its use.
                e.SetUse(p, PropertyUse.Shop, Day(gm));
                gm.Toast("The " + p.Name + " is yours. Fill the shelves, set your prices and find someone to mind the counter.", 7f);
            }
            // Reopens the property page so it shows the new tenure and shop controls.
            gm.OpenMenu(() => Property(gm, p));
        }

        private static void ShopSection(GameManager gm, Menu m, Property p)
        {
            var e = E(gm);
            var season = gm.Clock.Season;
            // Looks up the clerk and guard assigned to this shop. Either may be null.
            var clerk = e.StaffAt(p, WorkerJob.ShopClerk);
            var guard = e.StaffAt(p, WorkerJob.ShopGuard);

            m.Line("Behind the counter", true);
            // The opening and closing periods in the clerk sentence come from
            // GameClock.ShichenName.
            var staff = m.Row(clerk != null
                ? "Clerk: " + clerk.Name + " (skill " + clerk.SkillStars + "). Open from the Hour of "
                  + GameClock.ShichenName(7) + " to the Hour of " + GameClock.ShichenName(18) + "; the till comes to you at night."
                : "No clerk: the shutters stay closed unless you mind the counter yourself.");
            // The clerk button opens StaffPicker for clerks, and the label changes depending on
            // whether one is present.
            staff.Button(clerk != null ? "Change clerk" : "Choose a clerk",
                () => gm.OpenMenu(() => StaffPicker(gm, p, WorkerJob.ShopClerk)));
            // Minding the counter needs no clerk, more than 5 energy, and a stint that fits within
            // shop hours. With a two-hour stint and a closing hour of 18, the latest start is hour
            // 16.
            staff.Button(string.Format("Mind it yourself ({0} h)", Balance.MindCounterMinutes / 60),
                () => gm.Toast(gm.MindCounter(p), 7f),
                clerk == null && gm.Needs.Energy > 5f && gm.Clock.Hour >= Balance.ShopOpenHour
                && gm.Clock.Hour + Balance.MindCounterMinutes / 60 <= Balance.ShopCloseHour);
            var guardRow = m.Row(guard != null
                ? "Guard: " + guard.Name + ". Sleeps in the shop and keeps thieves (and light-fingered clerks) honest."
                : "No guard: a stocked shop tempts night thieves.");
            guardRow.Button(guard != null ? "Change guard" : "Choose a guard",
                () => gm.OpenMenu(() => StaffPicker(gm, p, WorkerJob.ShopGuard)));
            // The till amount is added only when it is positive.
            m.Line(string.Format("Today: {0} sold for {1} wen.{2}", p.SoldToday, p.TakingsToday,
                p.Till > 0 ? string.Format(" In the till: {0} wen.", p.Till) : ""));

            m.Line("Shelves & prices", true);
            m.Line("Customers each have their own idea of a fair price. Price below it and more people come in; price above it and many walk out. Order from the wholesaler at the granary's price, or shelve goods from your own stores (harvests, the southern trader, your fishers' catch). Fish go off the day after they're caught.");
            foreach (var g in Ancient.Economy.Market.ShopGoods)
            {
                string name = Cap(Ancient.Economy.Market.Name(g)), unit = Ancient.Economy.Market.Unit(g);
                // A shelf price of zero or less means no price has been set. Fair and wholesale
                // both depend on the season.
                int price = p.PriceOf(g), fair = e.FairPrice(g, season), wholesale = e.Market.BuyPrice(g, season);
                int shelf = p.Shelf.Get(g), stored = e.Goods.Get(g);
                // Bands are relative to the fair price. With fair at 20, a price of 16 is cheap
                // (below 17), 22 is fair, 26 is dear, and 27 is far too dear.
                string mood = price <= 0 ? "no price set"
                    : price < fair * 0.85f ? "cheap: draws crowds"
                    : price <= fair * 1.10f ? "fair" : price <= fair * 1.30f ? "dear: some will pay" : "far too dear";
                m.Row(string.Format("{0}: your price {1} ({2}). Most think ~{3} is fair.",
                        name, price > 0 ? price.ToString() + " wen" : "-", mood, fair))
                 .Button("-5", () => e.SetPrice(p, g, Math.Max(1, (price > 0 ? price : fair) - 5)))
                 .Button("-1", () => e.SetPrice(p, g, Math.Max(1, (price > 0 ? price : fair) - 1)))
                 .Button("+1", () => e.SetPrice(p, g, (price > 0 ? price : fair) + 1))
                 .Button("+5", () => e.SetPrice(p, g, (price > 0 ? price : fair) + 5))
                 .Button("Fair", () => e.SetPrice(p, g, fair), price != fair);
                // Fish have no wholesaler, so they are shelved from stores, from the day's basket
                // in e.Jobs, or taken back.
                if (g == Good.Fish)
                {
                    int tray = e.Jobs.Fish;
                    m.Row(string.Format("   On the string: {0} carp · in your stores: {1} · in your basket: {2} · no wholesaler; catch them or send a fisher",
                            shelf, stored, tray))
                     .Button("Shelve stores", () => gm.Toast(e.Shelve(p, g, stored, season), 4f), stored > 0)
                     .Button("Shelve basket", () => gm.Toast(e.ShelveBasket(p, gm.Clock.DayIndex, season), 4f), tray > 0)
                     .Button("Take back", () => gm.Toast(e.Shelve(p, g, -shelf, season), 4f), shelf > 0);
                }
                else
                {
                    // The unit gets a plural "s" unless exactly one is on the shelf. Ordering buys
                    // at the granary's wholesale price for this season.
                    m.Row(string.Format("   On the shelf: {0} {1}{2} · in your stores: {3} · wholesale {4} wen",
                            shelf, unit, shelf == 1 ? "" : "s", stored, wholesale))
                     .Button("Shelve all", () => gm.Toast(e.Shelve(p, g, stored, season), 4f), stored > 0)
                     .Button("Order 1", () => gm.Toast(e.OrderStock(p, g, 1, season, gm.Wallet), 4f), gm.Wallet.CanAfford(wholesale))
                     .Button("Order 5", () => gm.Toast(e.OrderStock(p, g, 5, season, gm.Wallet), 4f), gm.Wallet.CanAfford(wholesale * 5))
                     .Button("Take back", () => gm.Toast(e.Shelve(p, g, -shelf, season), 4f), shelf > 0);
                }
            }
            // The curio tray goes between the shelves and the customers' book, and draws nothing
            // when there are no curios.
            CurioSection(gm, m, p);

            m.Line("Customers' book", true);
            if (p.ShopLog.Count == 0) m.Line("No customers yet.");
            // Shows the newest entries first and at most eight. With 20 entries, indexes 19 down
            // to 12 are printed.
            for (int i = p.ShopLog.Count - 1; i >= 0 && i >= p.ShopLog.Count - 8; i--)
                m.Line(p.ShopLog[i]);
        }

        private static void CurioSection(GameManager gm, Menu m, Property p)
        {
            var cs = gm.Crimes;
            // Without crime state there are no curios, so the section is skipped.
            if (cs == null) return;
            // Tidy runs before any reads, so the tray and bundle lists below come from the tidied
            // state.
            Curios.Tidy(cs, E(gm));
            var stalls = Curios.In(cs, p.Id);
            // Items the player is carrying are offered for display only if Curios.CanDisplay
            // accepts them.
            var mine = Curios.Carried(cs).FindAll(Curios.CanDisplay);
            // Nothing is drawn, not even the heading, when there is nothing in the tray and
            // nothing to put in it.
            if (stalls.Count == 0 && mine.Count == 0) return;
            m.Line("Curio tray", true);
            m.Line("Collectors pay close to what a piece is worth, far more than the fence. But it sits on an open counter: if the owner's people walk by, they'll know it.");
            foreach (var it in stalls)
            {
                int fair = Curios.FairPrice(it);
                // Each tray item shows its asking price next to Curios.FairPrice. The ±10 buttons
                // go through Curios.SetPrice without a toast.
                m.Row(string.Format("{0}: asking {1} wen (worth about {2})", it.Name, it.ShelfPrice, fair))
                 .Button("-10", () => Curios.SetPrice(it, it.ShelfPrice - 10))
                 .Button("+10", () => Curios.SetPrice(it, it.ShelfPrice + 10))
                 .Button("Take back", () => gm.Toast(Curios.TakeBack(it), 4f));
            }
            // Each displayable item from the bundle gets a button to move it into this property's
            // tray.
            foreach (var it in mine)
                m.Row(string.Format("In your bundle: {0} (worth about {1} wen)", it.Name, it.Value))
                 .Button("Put in the tray", () => gm.Toast(Curios.Display(it, p), 6f));
        }

        // ==================================================================
        // Staff: assign a clerk or a guard to a shop
        // ==================================================================

        private static Menu StaffPicker(GameManager gm, Property p, WorkerJob job)
        {
            // Lists every employed worker, whatever their current job, as a candidate for this
            // shop's clerk or guard post.
            var e = E(gm);
            string what = job == WorkerJob.ShopClerk ? "clerk" : "guard";
            var m = new Menu("A " + what + " for the " + p.Name,
                job == WorkerJob.ShopClerk
                    ? "A skilled clerk talks more customers into buying. An honest one hands over the whole till."
                    : "A diligent guard stays awake. Thieves who see him go elsewhere.");
            if (e.Workers.Count == 0)
                m.Line("You employ nobody. Broker Qian on the market street has people looking for work, or ask someone yourself.");
            foreach (var w in e.Workers)
            {
                // The location is added only when the worker's assignment resolves to a property.
                string doing = w.Job == WorkerJob.Idle ? "idle"
                    : w.JobLabel + (e.Prop(w.AssignedTo) != null ? " at the " + e.Prop(w.AssignedTo).Name : "");
                // The worker is "here" only if both the job and the assigned property match. Their
                // button is then disabled.
                bool here = w.Job == job && w.AssignedTo == p.Id;
                m.Row(w.Name + ": skill " + w.SkillStars + " · " + HiringBoard.DiligenceHint(w) + " · now " + doing)
                 .Button(here ? "Already here" : "Make " + what,
                    () => { gm.Toast(e.Assign(w, job, p.Id), 4f);
                            gm.RefreshWorkers();
                            gm.OpenMenu(() => Property(gm, p)); }, !here);
            }
            // Back rebuilds the property page without changing anything.
            m.Row(null).Button("Back", () => gm.OpenMenu(() => Property(gm, p)));
            return m;
        }

        // ==================================================================
        // Worker jobs
        // ==================================================================

        public static Menu JobPicker(GameManager gm, Worker wk, Func<Menu> back)
        {
            // Every job option is a row whose button calls the shared set helper. The roster
            // section at the end appears only for workers on the estate's roster.
            var e = E(gm);
            var m = new Menu("Work for " + wk.Name,
                string.Format("Skill {0} · {1} · {2} wen a day. Now: {3}.",
                    wk.SkillStars, HiringBoard.DiligenceHint(wk), wk.Wage,
                    wk.Job == WorkerJob.Idle ? "waiting for orders" : wk.JobLabel));
            // Assigns the job, refreshes the worker views, then returns to the caller's page if a
            // back factory was given, or closes the menu.
            Action<WorkerJob, string> set = (job, shopId) =>
            {
                gm.Toast(e.Assign(wk, job, shopId), 5f);
                gm.RefreshWorkers();
                if (back != null) gm.OpenMenu(back); else gm.CloseMenu();
            };
            // A null shop id matches any assignment for that job. A shop id must match exactly.
            Func<WorkerJob, string, bool> doing = (job, shopId) =>
                wk.Job == job && (shopId == null || wk.AssignedTo == shopId);
            // A null or empty destination means fishing for the stores and matches only a fisher
            // with no assignment. A fisher assigned to "inn" makes fishing("inn") true and
            // fishing(null) false.
            Func<string, bool> fishing = dest => wk.Job == WorkerJob.Fisher
                && (string.IsNullOrEmpty(dest) ? string.IsNullOrEmpty(wk.AssignedTo) : wk.AssignedTo == dest);

            m.Line("Out in the town", true);
            // The porter estimate is sacks × pay per sack, minus the wage. For example, 10 sacks
            // at 3 wen comes to 30 wen, leaving 18 after a 12 wen wage.
            m.Row(string.Format("Porter: carry rice sacks from the dock to the warehouse all day (06:00-18:00). About {0} sacks a day at {1} wen each, so ~{2} wen, paid into your purse sack by sack. Profit after wage: ~{3} wen a day.",
                    wk.PorterSacks, Balance.HiredSackPay, wk.PorterSacks * Balance.HiredSackPay, wk.PorterSacks * Balance.HiredSackPay - wk.Wage))
             .Button(doing(WorkerJob.Porter, null) ? "Doing this" : "Deliver sacks",
                () => set(WorkerJob.Porter, null), !doing(WorkerJob.Porter, null));
            var season = gm.Clock.Season;
            int catchPerDay = wk.FishPerDay(season);
            // Inn income counts at most InnFishPerDay fish at the odd-job fish price. A catch of
            // 6, with the inn taking 4 at 5 wen each, gives 20 wen.
            int selling = Math.Min(catchPerDay, Balance.InnFishPerDay) * OddJobs.FishPrice;
            m.Row(string.Format("Fisher: sit on the jetty with a rod, {0:00}:00-{1:00}:00. About {2} carp a day this season (dawn and dusk bite best, winter hardly at all). Fish go off the day after they're caught.",
                    Estate.FisherStart, Estate.FisherEnd, catchPerDay));
            m.Row(string.Format("   Sell the catch to the inn kitchen: ~{0} wen a day into your purse (the cook takes {1} a day from your hands; extra goes to your stores). Profit after wage: ~{2} wen.",
                    selling, Balance.InnFishPerDay, selling - wk.Wage))
             .Button(fishing("inn") ? "Doing this" : "Fish for the inn",
                () => set(WorkerJob.Fisher, "inn"), !fishing("inn"));
            m.Row("   Bring the catch home to your stores (eat it, or shelve it in a shop yourself).")
             .Button(fishing(null) ? "Doing this" : "Fish for my stores",
                () => set(WorkerJob.Fisher, null), !fishing(null));
            // Each property that counts as a shop gets its own fishing destination, keyed by the
            // shop's id.
            foreach (var p in e.Properties)
            {
                if (!Estate.IsShop(p)) continue;
                var shop = p;
                m.Row(string.Format("   Hang the catch straight on the shelves of the {0} (~{1} wen a carp to customers; needs a clerk to sell).",
                        shop.Name, e.FairPrice(Good.Fish, season)))
                 .Button(fishing(shop.Id) ? "Doing this" : "Fish for the " + shop.Name,
                    () => set(WorkerJob.Fisher, shop.Id), !fishing(shop.Id));
            }
            // Farmhand work is enabled only while at least one plot is leased or owned.
            bool haveFields = e.Plots.Exists(p => p.Tenure != Tenure.None);
            m.Row(string.Format("Farmhand: tend about {0} of your paddies a day and bring in ripe harvests.{1}",
                    wk.FarmCapacity, haveFields ? "" : " (You hold no fields yet.)"))
             .Button(doing(WorkerJob.Farmhand, null) ? "Doing this" : "Work the fields",
                () => set(WorkerJob.Farmhand, null), haveFields && !doing(WorkerJob.Farmhand, null));
            // Builder work is enabled only while some property is under construction.
            bool buildsSomething = e.Properties.Exists(p => p.UnderConstruction);
            m.Row(string.Format("Builder: raise your cottage, {0:0.0} worker-days of work a day.{1}",
                    wk.BuildRate, buildsSomething ? "" : " (Nothing is being built.)"))
             .Button(doing(WorkerJob.Builder, null) ? "Doing this" : "Build",
                () => set(WorkerJob.Builder, null), buildsSomething && !doing(WorkerJob.Builder, null));
            m.Line("At your shops", true);
            bool anyShop = false;
            foreach (var p in e.Properties)
            {
                if (!Estate.IsShop(p)) continue;
                anyShop = true;
                var shop = p;
                // The shop row names its current clerk and guard, or "none", before the buttons
                // that move this worker into either post.
                var clerk = e.StaffAt(shop, WorkerJob.ShopClerk, wk);
                var guard = e.StaffAt(shop, WorkerJob.ShopGuard, wk);
                m.Row(string.Format("{0}: clerk {1}, guard {2}. {3} goods on the shelves.",
                        shop.Name, clerk != null ? clerk.Name : "none", guard != null ? guard.Name : "none", shop.Shelf.Total))
                 .Button(doing(WorkerJob.ShopClerk, shop.Id) ? "Minding it" : "Mind the counter",
                    () => set(WorkerJob.ShopClerk, shop.Id), !doing(WorkerJob.ShopClerk, shop.Id))
                 .Button(doing(WorkerJob.ShopGuard, shop.Id) ? "Guarding it" : "Guard the shop",
                    () => set(WorkerJob.ShopGuard, shop.Id), !doing(WorkerJob.ShopGuard, shop.Id));
            }
            // Shops are found by the same IsShop test as in the fishing loop. Without one, only a
            // hint is printed.
            if (!anyShop)
                m.Line("You have no shop yet. Lease a shophouse on the market street to open one.");

            m.Line("Or", true);
            m.Row("Wait for orders (still paid).").Button(doing(WorkerJob.Idle, null) ? "Waiting" : "Wait",
                () => set(WorkerJob.Idle, null), !doing(WorkerJob.Idle, null));

            // Tallies, mood and dismissal are shown only when a roster worker exists for this NPC.
            var roster = e.WorkerFor(wk.NpcId);
            if (roster != null)
            {
                m.Line("Their work", true);
                // A tally counts only if it was stamped today. Otherwise the line says nothing has
                // come in yet.
                if (wk.Job == WorkerJob.Fisher)
                    m.Line(wk.FishTallyDay == gm.Clock.DayIndex
                        ? string.Format("Today: {0} carp landed{1}.", wk.FishToday,
                            wk.FishPayToday > 0 ? string.Format(", {0} wen from the inn", wk.FishPayToday) : "")
                        : "No carp yet today.");
                if (wk.Job == WorkerJob.Porter)
                    m.Line(wk.TallyDay == gm.Clock.DayIndex
                        ? string.Format("Today: {0} sacks carried, {1} wen to your purse.", wk.SacksToday, wk.PayToday)
                        : "No sacks carried yet today.");
                // Loyalty above 0.75 reads content, above 0.45 grumbling, and anything else
                // resentful, so exactly 0.45 is resentful.
                string mood = wk.Loyalty > 0.75f ? "content" : wk.Loyalty > 0.45f ? "grumbling" : "resentful";
                m.Line("Mood: " + mood + "." + (wk.UnpaidDays > 0 ? string.Format(" You owe {0} days' wages.", wk.UnpaidDays) : ""));
                m.Row("Let them go. They may not thank you for it.")
                 .Button("Dismiss", () => { gm.Toast(e.Dismiss(wk, gm.Clock.DayIndex), 5f);
                                            gm.RefreshWorkers();
                                            if (back != null) gm.OpenMenu(back); else gm.CloseMenu(); });
            }
            // The Back row is added only when the caller supplied somewhere to return to.
            if (back != null)
                m.Row(null).Button("Back", () => gm.OpenMenu(back));
            return m;
        }

        /// <summary>
        /// Builds the property page's description from tenure and current use.
        /// </summary>
        private static string Describe(GameManager gm, Property p)
        {
            // For unheld property, any kind other than a lot gets the shophouse text.
            if (p.Tenure == Tenure.None)
            {
                if (p.Kind == PropertyKind.Lot)
                    return "An empty plot of land behind a bamboo fence. Room enough for a small cottage.";
                return "A two-room shophouse with a street counter and living quarters behind. A 'for rent or sale' slip is pasted on the door.";
            }
            string own = p.Tenure == Tenure.Owned ? "You own it." : "You lease it.";
            string what;
            if (p.Use == PropertyUse.Home) what = "You live here.";
            else if (p.Use == PropertyUse.Shop)
            {
                // The shop sentence names the first worker clerking at this property, if there is
                // one.
                var clerk = ClerkFor(gm, p);
                what = clerk != null ? "It's your shop. " + clerk.Name + " minds the counter."
                                     : "It's your shop, but nobody minds the counter.";
            }
            else if (p.Use == PropertyUse.RentedOut) what = string.Format("A tenant rents it for {0} wen a season.", p.TenantRent);
            else what = "It stands empty.";
            return own + " " + what;
        }

        /// <summary>
        /// Returns the first worker whose job is clerk and whose assignment equals this property's
        /// id, or null.
        /// </summary>
        private static Worker ClerkFor(GameManager gm, Property p)
        {
            return gm.Estate.Workers.Find(w => w.Job == WorkerJob.ShopClerk && w.AssignedTo == p.Id);
        }

        // ==================================================================
        // A plot by the river, buyable straight from the field
        // ==================================================================

        public static Menu Plot(GameManager gm, FieldPlot p)
        {
            // The field page offers to lease or buy with no enable flags. Whether it succeeds is
            // left entirely to LeasePlot and BuyPlot.
            var e = E(gm);
            int day = Day(gm);
            var m = new Menu(p.Name, string.Format(
                "A flooded paddy owned by {0}. Rice takes {1} days from seedling to harvest and can be planted in spring, summer or autumn. Frost kills whatever is still in the ground at the start of winter.",
                p.Landlord, Balance.CropDays));
            m.Row(string.Format("Lease for the rest of the season, then {0} wen at each season's start.", Balance.PlotLeaseRent))
             .Button(string.Format("Lease ({0} wen)", Estate.Prorated(Balance.PlotLeaseRent, day)),
                () => gm.Toast(e.LeasePlot(p, gm.Wallet, day), 4f));
            m.Row(string.Format("Buy the land outright. Tax is {0} wen per levy, twice a year.", Balance.PlotTax))
             .Button(string.Format("Buy ({0} wen)", Balance.PlotBuyPrice),
                () => gm.Toast(e.BuyPlot(p, gm.Wallet, day), 4f));
            return m;
        }

        // ==================================================================
        // The ledger: a few pages over the same screen
        // ==================================================================

        public static Menu Ledger(GameManager gm)
        {
            var e = E(gm);
            var m = new Menu("Household Ledger (账簿)", null);
            // Page picker rides in a header row above the body
            var pages = m.Row(null);
            foreach (LedgerPage page in System.Enum.GetValues(typeof(LedgerPage)))
            {
                // The current tab's button is disabled. Clicking another only sets the static
                // Page, which the next build of the ledger reads.
                var p = page;
                pages.Button(page.ToString(), () => Page = p, Page != p);
            }
            // Five of the tabs are drawn by other menu classes into the same Menu. Overview,
            // Fields, Workers and Property are drawn here.
            switch (Page)
            {
                case LedgerPage.Overview: Overview(gm, m, e); break;
                case LedgerPage.Fields:   Fields(gm, m, e); break;
                case LedgerPage.Workers:  Workers(gm, m, e); break;
                case LedgerPage.Property: Properties(gm, m, e); break;
                case LedgerPage.Bank:     BankMenus.BankPage(gm, m); break;
                case LedgerPage.People:   SocietyMenus.People(gm, m); break;
                case LedgerPage.Career:   SocietyMenus.CareerPage(gm, m); break;
                case LedgerPage.Crimes:   CrimeMenus.CrimesPage(gm, m); break;
                case LedgerPage.Enemies:  EnemyMenus.EnemiesPage(gm, m); break;
                case LedgerPage.Log:
                    if (e.Log.Count == 0) m.Line("Nothing written yet.");
                    // Shows the newest 25 entries first. Stored days count from zero, so day 0 is
                    // printed as Day 1.
                    for (int i = e.Log.Count - 1; i >= 0 && i >= e.Log.Count - 25; i--)
                        m.Line(string.Format("Day {0}: {1}", e.Log[i].Day + 1, e.Log[i].Text));
                    break;
            }
            return m;
        }

        /// <summary>
        /// Summarises coins, stores, bank, estimated worth, holdings and prices, and offers
        /// save-and-quit and payment of tax arrears.
        /// </summary>
        private static void Overview(GameManager gm, Menu m, Estate e)
        {
            var season = gm.Clock.Season;
            int held = 0;
            // Counts fields held on any tenure, then, among those, the growing and ripe ones.
            foreach (var p in e.Plots) if (p.Tenure != Tenure.None) held++;
            int growing = 0, ripe = 0;
            foreach (var p in e.Plots)
            {
                if (p.Tenure == Tenure.None) continue;
                if (p.Stage == CropStage.Growing) growing++;
                if (p.Stage == CropStage.Ripe) ripe++;
            }
            int props = 0;
            foreach (var p in e.Properties) if (p.Tenure != Tenure.None) props++;
            // Worth starts from coins plus deposit minus total owed. For example, 100 coins, a 50
            // deposit and 30 owed gives 120.
            int worth = gm.Wallet.Coins + e.Bank.Deposit - e.Bank.TotalOwed();
            // Only shop goods are added, valued at today's sell price for the season.
            foreach (var g in Ancient.Economy.Market.ShopGoods) worth += e.Goods.Get(g) * e.Market.SellPrice(g, season);
            // Owned plots count at the plot purchase price. Owned buildings count at their
            // purchase price, and a built cottage lot also adds the materials cost.
            foreach (var p in e.Plots) if (p.Tenure == Tenure.Owned) worth += Balance.PlotBuyPrice;
            foreach (var p in e.Properties) if (p.Tenure == Tenure.Owned)
                worth += p.BuyPrice + (p.Kind == PropertyKind.Lot && p.Built ? Balance.CottageMaterials : 0);

            m.Line("Purse & stores", true);
            m.Line(string.Format("Coins: {0} wen      Rice: {1} dan · Tea: {2} bundles · Cloth: {3} bolts · Fish: {4} carp",
                gm.Wallet.Coins, e.Goods.Rice, e.Goods.Tea, e.Goods.Cloth, e.Goods.Fish));
            // The bank line appears only with a deposit or at least one loan.
            if (e.Bank.Deposit > 0 || e.Bank.Loans.Count > 0)
                m.Line(string.Format("Counting house: {0} wen on account · {1} wen owed", e.Bank.Deposit, e.Bank.TotalOwed()));
            m.Line(string.Format("Estimated worth: {0} wen", worth));
            if (e.TaxArrears > 0) m.Line(string.Format("Tax arrears owed to the county: {0} wen", e.TaxArrears));
            m.Line("Holdings", true);
            m.Line(string.Format("Fields held: {0} ({1} growing, {2} ripe) · Buildings: {3} · Workers: {4} (wages {5} wen/day)",
                held, growing, ripe, props, e.Workers.Count, e.DailyWages()));
            m.Line("Market today", true);
            foreach (var g in Ancient.Economy.Market.AllGoods)
                m.Line(string.Format("{0}: {1} wen per {2}", Cap(Ancient.Economy.Market.Name(g)), e.Market.Price(g, season), Ancient.Economy.Market.Unit(g)));
            if (e.Market.News != null)
                m.Line(e.Market.News);
            // The save slot is displayed counting from one.
            m.Line(string.Format("This life is in save slot {0}", SaveSystem.CurrentSlot + 1), true);
            m.Row(null).Button("Save and return to the title screen", gm.ReturnToTitle);

            int until = Ancient.Economy.Market.DaysUntilTrader(gm.Clock.DayIndex);
            m.Line(until == 0 ? "The southern trader is at the docks today."
                              : string.Format("Southern trader due in {0} day(s).", until));
            if (e.TaxArrears > 0)
            {
                // Paying arrears is enabled only when the full sum is affordable at build time.
                // TrySpend is checked again when clicked.
                m.Row(null).Button(string.Format("Pay tax arrears ({0} wen)", e.TaxArrears), () =>
                {
                    if (gm.Wallet.TrySpend(e.TaxArrears))
                    {
                        // The arrears are logged before being zeroed so the entry records the
                        // amount paid.
                        e.AddLog(gm.Clock.DayIndex, string.Format("Paid {0} wen of back taxes.", e.TaxArrears));
                        e.TaxArrears = 0;
                        gm.Toast("The tax clerk strikes your name from his list.", 4f);
                    }
                    else gm.Toast("You don't have enough.", 4f);
                }, gm.Wallet.CanAfford(e.TaxArrears));
            }
        }

        /// <summary>
        /// Lists each held field's crop stage, then totals the farmhands and their combined
        /// capacity.
        /// </summary>
        private static void Fields(GameManager gm, Menu m, Estate e)
        {
            bool any = false;
            foreach (var p in e.Plots)
            {
                if (p.Tenure == Tenure.None) continue;
                any = true;
                string state;
                switch (p.Stage)
                {
                    case CropStage.Growing:
                        state = string.Format("growing, day {0}/{1}, tended {2} days (expect ~{3} dan){4}",
                            p.DaysGrown, Balance.CropDays, p.DaysTended, p.ExpectedYield,
                            p.TendedToday ? ", tended today" : ""); break;
                    case CropStage.Ripe:
                        state = string.Format("RIPE: ready to harvest (~{0} dan)", p.ExpectedYield); break;
                    case CropStage.Withered:
                        state = "withered: clear it and replant"; break;
                    default:
                        // Any stage not handled above, fallow included, is shown as ready to
                        // plant.
                        state = "fallow: ready to plant"; break;
                }
                m.Line(p.Name + " (" + TenureLabel(p.Tenure) + "): " + state);
            }
            if (!any) m.Line("You hold no fields. Lease one at Broker Qian's office or at the paddy itself.");
            int harvesters = 0, capacity = 0;
            foreach (var w in e.Workers)
                if (w.Job == WorkerJob.Farmhand) { harvesters++; capacity += w.FarmCapacity; }
            m.Line(string.Format("Farmhands: {0}, able to tend about {1} fields a day. They also bring in ripe harvests.",
                harvesters, capacity));
        }

        private static void Workers(GameManager gm, Menu m, Estate e)
        {
            // With no workers, only a hint is shown, and the audit option is not offered.
            if (e.Workers.Count == 0)
            {
                m.Line("You employ nobody. Broker Qian on the market street can find you hands.");
                return;
            }
            m.Line(string.Format("Wages are paid each dawn: {0} wen a day in total. Three unpaid days and a worker walks out.", e.DailyWages()));
            // Iterates over an array copy of the worker list.
            foreach (var w in e.Workers.ToArray())
            {
                string mood = w.Loyalty > 0.75f ? "content" : w.Loyalty > 0.45f ? "grumbling" : "resentful";
                // The location is shown for shop staff when their property resolves.
                string where = (w.Job == WorkerJob.ShopClerk || w.Job == WorkerJob.ShopGuard) && e.Prop(w.AssignedTo) != null
                    ? " at the " + e.Prop(w.AssignedTo).Name : "";
                // For fishers and porters, the note is replaced by today's tally, or by a "not
                // yet" note when the tally is from another day.
                if (w.Job == WorkerJob.Fisher && w.FishTallyDay == gm.Clock.DayIndex) where = string.Format(" (today {0} carp)", w.FishToday);
                if (w.Job == WorkerJob.Porter && w.TallyDay == gm.Clock.DayIndex) where = string.Format(" (today {0} sacks, {1} wen to you)", w.SacksToday, w.PayToday);
                if (w.Job == WorkerJob.Fisher && w.FishTallyDay != gm.Clock.DayIndex) where = " (no carp yet today)";
                if (w.Job == WorkerJob.Porter && w.TallyDay != gm.Clock.DayIndex) where = " (no sacks yet today)";
                var row = m.Row(string.Format("{0}: {1}{2} · skill {3} · {4} wen/day · {5}{6}",
                    w.Name, w.JobLabel, where, w.SkillStars, w.Wage, mood,
                    w.UnpaidDays > 0 ? string.Format(" · owed {0} days", w.UnpaidDays) : ""));
                // Job changes open the job picker with a back factory that rebuilds the ledger.
                row.Button("Change job", () => gm.OpenMenu(() => GrowMenus.JobPicker(gm, w, () => GrowMenus.Ledger(gm))));
                // Dismissal refreshes the worker views but reopens nothing.
                row.Button("Dismiss", () => { gm.Toast(e.Dismiss(w, gm.Clock.DayIndex), 4f); gm.RefreshWorkers(); });
            }
            // Audit: spend a couple of hours to find out if anything has gone missing.
            m.Row(string.Format("Going over the accounts takes {0} hours and may show whether anything has gone missing.", Balance.AuditMinutes / 60))
             .Button("Audit the books", () =>
             {
                 // The audit's random source is seeded from the world seed, the day × 13 and the
                 // total minutes. A different minute gives a different seed.
                 var rng = new System.Random(gm.WorldSeed + gm.Clock.DayIndex * 13 + (int)gm.Clock.TotalMinutes);
                 // Audit returns its findings as strings. They are joined with spaces into one
                 // toast, and an empty list is read as clean books.
                 var found = e.Audit(rng, gm.Clock.DayIndex);
                 // The audit costs the stated minutes and 2 energy, whatever it finds.
                 gm.PassTime(Balance.AuditMinutes, 2f);
                 gm.Toast(found.Count == 0
                    ? "You go through every tally. As far as you can tell, the books are straight."
                    : "The books don't add up. " + string.Join(" ", found), 9f);
             });
            // Every worker with a known loss gets a line showing that amount.
            foreach (var w in e.Workers)
                if (w.StolenFound > 0)
                    m.Line(string.Format("You know {0} has cost you about {1} wen. (Taking it to the magistrate comes later.)", w.Name, w.StolenFound));
        }

        /// <summary>
        /// One line per held building, showing its construction state, shop stock or use.
        /// </summary>
        private static void Properties(GameManager gm, Menu m, Estate e)
        {
            bool any = false;
            foreach (var p in e.Properties)
            {
                if (p.Tenure == Tenure.None) continue;
                any = true;
                // An unbuilt lot shows its build percentage or "empty lot". A shop shows its shelf
                // total, and any other use prints its enum name in lowercase.
                string state = p.Kind == PropertyKind.Lot && !p.Built
                    ? (p.UnderConstruction ? string.Format("cottage under construction, {0}%", Estate.BuildPercent(p)) : "empty lot")
                    : (p.Use == PropertyUse.Shop ? string.Format("shop, {0} goods on the shelves", p.Shelf.Total) : p.Use.ToString().ToLower());
                m.Line(p.Name + " (" + TenureLabel(p.Tenure) + "): " + state);
            }
            if (!any) m.Line("You hold no buildings. Go to the 'for sale' boards on the market street, or Broker Qian.");
        }

        /// <summary>
        /// Any tenure other than Owned or Leased reads "not yours".
        /// </summary>
        private static string TenureLabel(Tenure t) { return t == Tenure.Owned ? "owned" : t == Tenure.Leased ? "leased" : "not yours"; }
        /// <summary>
        /// Capitalises the first character. It needs a non-empty string, because s[0] is read
        /// unguarded.
        /// </summary>
        private static string Cap(string s) { return char.ToUpperInvariant(s[0]) + s.Substring(1); }
    }
}
