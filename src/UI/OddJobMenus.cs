/*
 * Builds the menus for the hand-work spots, each as a Menu of text rows and buttons. A menu reads
 * the job state from gm.Estate.Jobs, the wallet and the clock when it is built, and decides then
 * which buttons are enabled. Each button's action calls into OddJobs and then usually advances
 * time with PassTime and shows the result with Toast. Actions read Day and Hour again when
 * clicked, because the click can come after time has moved on. A single Random and the loaded-die
 * flag are shared by every menu and call.
 */
using System;
using Ancient.Core;
using Ancient.Economy;

namespace Ancient.UI
{
    /// <summary>
    /// The by-hand places: night market, riverbank jetty, inn kitchen, gambling
    /// den. Each builds a Menu (rows of tappable text) and routes clicks to OddJobs.
    /// </summary>
    public static class OddJobMenus
    {
        /// <summary>
        /// One generator for all hawking, fishing, letter, tavern and dice rolls.
        /// </summary>
        static readonly Random Rng = new Random();
        /// <summary>
        /// Static, so it lasts when the den menu is rebuilt and between visits; it is switched by
        /// the den button and cleared when caught.
        /// </summary>
        static bool _loaded;   // bent die in play, until caught or put away

        static int Day(GameManager gm) => gm.Clock.DayIndex;
        static int Hour(GameManager gm) => gm.Clock.Hour;

        // ---- NIGHT MARKET ----

        public static Menu NightMarket(GameManager gm)
        {
            var st = gm.Estate.Jobs;
            int day = Day(gm), hour = Hour(gm);
            var m = new Menu("Night market (夜市)",
                "Lanterns on poles, smoke from a hundred braziers, and the whole " +
                "town out walking. A pitch is yours from dusk till the market packs " +
                "up at 02:00.");
            // Outside market hours the menu is just the closing notice, with no buttons, not even
            // Close.
            if (!OddJobs.MarketHours(hour))
            {
                m.Line("The market has packed up for the night.", true);
                return m;
            }
            // Asked with both the day and the hour.
            bool pitched = OddJobs.HasPitch(st, day, hour);
            m.Line(pitched ? "Your pitch: chalked out and yours tonight." : "No pitch yet. The warden wants 3 wen.", true);

            if (!pitched)
                m.Row().Button("Rent a pitch (3 wen)",
                    () => gm.Toast(OddJobs.RentPitch(st, gm.Wallet, Day(gm), Hour(gm)), 6f), gm.Wallet.Coins >= OddJobs.PitchFee);

            // Sesame cakes
            m.Line("Sesame cakes (胡饼)", true);
            m.Line($"On the oven: {st.Cakes} cakes.  Your price: {st.CakePrice} wen  " +
                   "(most people think 3 is fair; they cost you 1 each). Unsold cakes go hard by morning.", false);
            m.Row().Button("Bake 10 cakes (10 wen)",
                () => gm.Toast(OddJobs.BakeCakes(st, gm.Wallet, Day(gm), Hour(gm)), 6f), pitched && gm.Wallet.Coins >= 10);
            // The price stays between 1 and 9: -1 at 1 stays 1, +1 at 9 stays 9.
            m.Row("Price:")
                .Button("-1", () => st.CakePrice = Math.Max(1, st.CakePrice - 1))
                .Button("+1", () => st.CakePrice = Math.Min(9, st.CakePrice + 1))
                .Button("Fair", () => st.CakePrice = OddJobs.CakeFairPrice);
            int crowd = OddJobs.Passersby(hour);
            // Crowd levels: 8 or more is packed, 5-7 busy, 1-4 thinning, 0 empty.
            m.Row($"Crowd now: {(crowd >= 8 ? "packed" : crowd >= 5 ? "busy" : crowd > 0 ? "thinning" : "empty")}. Busiest 19:00-22:00.")
                .Button("Cry your wares (1 hour)", () => Hawk(gm), pitched && st.Cakes > 0);

            // Letters
            m.Line("Letter writing (代写书信)", true);
            float learn = gm.Career.Learning;
            // The estimate uses a fixed seed, Random(0), so the quoted figure is the same every
            // time the menu is built.
            m.Row(learn >= OddJobs.LetterMinLearning
                    ? $"Boatmen, maids and soldiers' mothers can't write. You can. About {OddJobs.LetterPay(learn, new Random(0)) + 1} wen for two hours."
                    : $"Needs learning 15 (yours: {learn:0}). Study at the temple desk or the school.")
                .Button("Write letters (2 hours)", () => Letters(gm), pitched && learn >= OddJobs.LetterMinLearning);
            m.Row().Button("Close", () => gm.CloseMenu());
            return m;
        }

        static void Hawk(GameManager gm)
        {
            int hour = Hour(gm);
            // The message comes back through msg; an hour passes whatever it says.
            OddJobs.Hawk(gm.Estate.Jobs, gm.Wallet, hour, Rng, out var msg);
            gm.PassTime(60, OddJobs.HawkEnergy);
            gm.Toast(msg, 7f);
        }

        static void Letters(GameManager gm)
        {
            string msg = OddJobs.WriteLetters(gm.Estate.Jobs, gm.Wallet, gm.Career.Learning, Day(gm), Hour(gm), Rng);
            // Time passes only when the message starts with "You write"; any other message leaves
            // the clock as it was.
            if (msg.StartsWith("You write")) gm.PassTime(OddJobs.LetterMinutes, OddJobs.LetterEnergy);
            gm.Toast(msg, 7f);
        }

        // ---- RIVERBANK JETTY ----

        public static Menu Fishing(GameManager gm)
        {
            var st = gm.Estate.Jobs;
            int hour = Hour(gm);
            var m = new Menu("Riverbank jetty",
                "A few warped planks over the water. Carp feed at dawn and dusk; " +
                "at night they bite slowly; in winter they hardly bite at all.");
            // Without a rod, the menu offers only cutting one and Close.
            if (!st.HasRod)
            {
                m.Row("You have no rod. Bamboo grows thick along the bank.")
                    .Button("Cut a rod (30 min)", () => { gm.Toast(OddJobs.CutRod(st), 4f); gm.PassTime(OddJobs.RodMinutes, 2f); });
                m.Row().Button("Close", () => gm.CloseMenu());
                return m;
            }
            double bite = OddJobs.BiteChance(gm.Clock.Season, hour);
            // Bite bands: 0.55 or more is good, 0.3 or more is fair, anything lower is poor.
            m.Line($"In your basket: {st.Fish} carp.  Bite right now: {(bite >= 0.55 ? "good" : bite >= 0.3 ? "fair" : "poor")}.", true);
            m.Row().Button("Fish for an hour", () =>
            {
                OddJobs.FishHour(st, gm.Clock.Season, Day(gm), Hour(gm), Rng, out var msg);
                gm.PassTime(60, OddJobs.FishEnergy);
                gm.Toast(msg, 7f);
            });
            m.Row("Hungry and broke? A fish on a stick is free dinner.")
                .Button("Grill and eat a fish", () => gm.Toast(OddJobs.GrillFish(st, gm.Needs, Day(gm)), 4f), st.Fish > 0);
            m.Line("Sell the catch at the Inn of the Willow's kitchen hatch, any hour: " +
                   "3 wen a fish, 4 before 09:00. Fish go off after a day. " +
                   "If you have a shop, hang them on its shelves (shop screen: \"Shelve basket\"), " +
                   "or hire someone to fish for you (job: Fisher).", false);
            m.Row().Button("Close", () => gm.CloseMenu());
            return m;
        }

        // ---- INN KITCHEN ----

        public static Menu Kitchen(GameManager gm)
        {
            var st = gm.Estate.Jobs;
            int hour = Hour(gm);
            var m = new Menu("Inn of the Willow, kitchen hatch",
                "Steam, shouting and the smell of goose fat. The cook never seems " +
                "to sleep.");
            m.Line("Wait tables", true);
            m.Row(OddJobs.TavernHours(hour) ? "The evening rush needs hands: 5 wen for two hours, plus tips (best 18:00-22:00), plus the leftovers."
                                            : "Hands wanted from 17:00 till midnight.")
                .Button("Wait tables (2 hours)", () =>
                {
                    string msg = OddJobs.WaitTables(st, gm.Wallet, gm.Needs, Hour(gm), Rng);
                    // As with letters, the shift takes up time only when the message starts with
                    // "You run".
                    if (msg.StartsWith("You run")) gm.PassTime(OddJobs.TavernMinutes, OddJobs.TavernEnergy);
                    gm.Toast(msg, 7f);
                }, OddJobs.TavernHours(hour));
            m.Line("Sell fish", true);
            // The price and the total on the label are fixed when the menu is built. Example: 4
            // fish at 3 wen shows 12 wen. SellFish works out the real sale when clicked.
            int price = OddJobs.FishSalePrice(hour);
            m.Row(st.Fish > 0 ? $"You have {st.Fish} carp. The cook pays {price} wen each right now." : "You have no fish to sell.")
                .Button($"Sell {st.Fish} fish ({st.Fish * price} wen)",
                    () => gm.Toast(OddJobs.SellFish(st, gm.Wallet, Day(gm), Hour(gm)), 4f), st.Fish > 0);
            m.Row().Button("Close", () => gm.CloseMenu());
            return m;
        }

        // ---- GAMBLING DEN ----

        public static Menu Den(GameManager gm)
        {
            var m = new Menu("Gambling den (赌坊)",
                "A low room, thick with smoke. Three dice rattle under a bamboo cup. " +
                "Big is 11-18, small is 3-10, and triples go to the house.");
            m.Line($"On you: {gm.Wallet.Coins} wen. Even money on a win; honest dice favour the house a little.", true);
            // Three fixed stakes; each is enabled only if the coins on hand cover it.
            foreach (int bet in new[] { 5, 20, 50 })
            {
                int b = bet;
                m.Row($"Bet {b} wen:")
                    .Button($"Big ({b})", () => Throw(gm, b, big: true), gm.Wallet.Coins >= b)
                    .Button($"Small ({b})", () => Throw(gm, b, big: false), gm.Wallet.Coins >= b);
            }
            m.Row(_loaded ? "A weighted die is up your sleeve. You'll win far more often, " +
                            "but if they catch you: a beating, your stake, and a 3-day ban."
                          : "Honest dice. You could swap in a weighted die of your own...")
                .Button(_loaded ? "Play honest" : "Palm a loaded die", () => _loaded = !_loaded);
            m.Row().Button("Leave", () => gm.CloseMenu());
            return m;
        }

        static void Throw(GameManager gm, int bet, bool big)
        {
            var result = OddJobs.Dice(gm.Estate.Jobs, gm.Wallet, bet, big, _loaded, Day(gm), Rng, out var msg);
            // A refused throw only shows its message and takes no time.
            if (result == OddJobs.DiceResult.Refused) { gm.Toast(msg, 4f); return; }
            gm.PassTime(OddJobs.DiceMinutes, 0.5f);
            // Getting caught takes the die away, closes the den menu and applies the beating
            // before the message shows.
            if (result == OddJobs.DiceResult.Caught)
            {
                _loaded = false;
                gm.CloseMenu();
                gm.Needs.Hurt(OddJobs.CaughtBeating, "a beating in a gambling den");
            }
            gm.Toast(msg, 7f);
        }
    }
}
