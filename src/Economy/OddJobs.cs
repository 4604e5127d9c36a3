using System;
using UnityEngine;
using Ancient.Core;
using Ancient.Player;
using Ancient.UI;

namespace Ancient.Economy
{
    /// <summary>
    /// "Odd Jobs by Night": Qinghe has always had a night life.
    ///
    /// The town watch strikes bamboo gong posts at every watch; the
    /// night market opens at 18:00 and goes on till 02:00 on pitches
    /// rented nightly; the river bank fishing spot takes the rod all
    /// day; the inn kitchen will take the catch off your hands; the
    /// tofu workshop grinds soy at the last of the night; the gambling
    /// den is open all night and crooked; and literate workers are
    /// paid for what they write. Each job is a durable state with its
    /// own anti-farm rule: watch rounds need every post in the same
    /// watch; market pitches are nightly and the wares spoil when the
    /// market closes; the den has a bounded weighted-die caught risk.
    /// </summary>
    // --- spots ---

    public class FishingSpot : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            if (!Odd.S(gm).HasRod) return "E: Fishing spot (cut yourself a bamboo rod)";
            return "E: Fish (any hour; the inn kitchen buys the catch)";
        }

        public void Interact(GameManager gm)
        {
            // Spoiled fish are cleared whenever the spot is opened, so the menu never shows a
            // basket of rotten carp.
            Odd.Note(gm, OddJobs.Spoil(Odd.S(gm), Odd.Day(gm)));
            gm.OpenMenu(() => OddJobMenus.Fishing(gm));
        }
    }

    public class InnKitchen : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            int h = Odd.Hour(gm);
            if (!OddJobs.TavernHours(h))
                return "E: Inn kitchen (sell fish; tables need hands from 17:00)";
            return "E: Inn kitchen (wait tables, sell fish)";
        }

        public void Interact(GameManager gm)
        {
            gm.OpenMenu(() => OddJobMenus.Kitchen(gm));
        }
    }

    public class TofuMill : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            int h = Odd.Hour(gm);
            if (!OddJobs.TofuHours(h))
                return $"Tofu workshop (needs a hand at the mill {OddJobs.TofuOpen:00}:00-{OddJobs.TofuLastStart + 1:00}:00)";
            if (Odd.S(gm).TofuNight == OddJobs.NightOf(Odd.Day(gm), h))
                return "Tofu workshop (you've ground tonight's beans)";
            return $"E: Grind soybeans for the tofu maker ({OddJobs.TofuMinutes / 60} hours, {OddJobs.TofuPay} wen)";
        }

        public void Interact(GameManager gm)
        {
            var s = Odd.S(gm);
            int night0 = s.TofuNight;
            string msg = OddJobs.GrindBeans(s, gm.Wallet, gm.Needs, Odd.Day(gm), Odd.Hour(gm));
            // Time and energy are only spent if the grind really happened, which is seen by the
            // night stamp changing.
            if (s.TofuNight != night0) gm.PassTime(OddJobs.TofuMinutes, OddJobs.TofuEnergy);
            Odd.Note(gm, msg);
        }
    }

    public class GamblingDen : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            return "E: Gambling den (dice, big or small; open all night)";
        }

        public void Interact(GameManager gm)
        {
            var s = Odd.S(gm);
            if (Odd.Day(gm) < s.DenBannedUntil)
            {
                gm.Toast("The doorman steps into your way. \"Barred. Come back when we've forgotten your face.\"", 4f);
                // A banned player gets a toast, not a menu.
                return; // a ban is not a conversation; never show a dead-end menu
            }
            gm.OpenMenu(() => OddJobMenus.Den(gm));
        }
    }

    // --- shared state, one blob on the save ---

    [Serializable]
    public partial class OddJobState
    {
        public int PostsMask;    // bit set per gong post struck this watch
        public int RoundsTonight;
        public int Cakes;        // sesame cakes on hand, not yet sold
        public bool HasRod;      // bamboo cut; a rod, not a shortcut
        public int Fish;         // carp caught, not yet sold
        public int EarnedTotal;  // stat: everything the night shift ever paid
        // Anti-farm stamps: a watch round and a tofu grind pay once each;
        // the den bars a caught cheat for some days.
        public int WatchNight = -1;
        public int RoundWatch = -1;
        public int LastPaidWatch = -1;
        public int PitchNight = -1;
        public int CakeNight = -1;
        public int CakePrice = OddJobs.CakeFairPrice;
        public int FishDay = -1;
        // Not -1: that is the first morning's night, NightOf(0, 6), so -2, which never comes.
        public int TofuNight = -2;
        public int DenBannedUntil = -1;
    }

    public static class OddJobs
    {
        public const int WatchStart = 19, WatchEnd = 5; // the night watch, 19:00 to 05:00
        public const int GongPosts = 4;                 // west gate, dock lane, yamen court, east gate
        public const int WatchRoundPay = 6;
        public const float WatchPostEnergy = 1.5f;
        public const int MarketOpen = 18, MarketClose = 2;
        public const int PitchFee = 3;                  // nightly; the wardens' till
        public const int CakeCost = 1, CakeBatch = 10, CakeFairPrice = 3;
        public const float HawkEnergy = 4f;             // an hour of calling cakes
        public const int LetterMinLearning = 15;
        public const int LetterMinutes = 120;
        public const float LetterEnergy = 6f;
        public const int FishPrice = 3;                 // inn kitchen's buying price
        public const int FishFreshPrice = 4;            // 05:00 to 09:00
        public const int RodMinutes = 30;
        public const float FishEnergy = 3f, FishSatiety = 22f;
        public const int TofuOpen = 2, TofuLastStart = 6;  // last grind starts at 06:00
        public const int TofuMinutes = 120, TofuPay = 8;
        public const float TofuEnergy = 18f, TofuSatiety = 10f;
        public const int TavernOpen = 17, TavernLastStart = 23;
        public const int TavernMinutes = 120;
        public const int TavernPay = 5;
        public const float TavernEnergy = 12f, TavernSatiety = 15f;
        public const int DiceMinutes = 10, DenBanDays = 3;
        public const float LoadedCaughtChance = 0.22f; // chance a loaded die is spotted
        public const float CaughtBeating = 22f;

        /// <summary>
        /// Hours before noon belong to the night that began the previous evening, so 01:00 on day 7
        /// and 22:00 on day 6 both give night 6.
        /// </summary>
        public static int NightOf(int day, int hour) => hour < 12 ? day - 1 : day;

        /// <summary>
        /// Covers a span that wraps past midnight: with open 19 and close 5, hours 19 to 23 and 0
        /// to 4 pass and 5 does not.
        /// </summary>
        static bool InNight(int hour, int open, int close) => hour >= open || hour < close;

        /// <summary>
        /// Zero or negative amounts are ignored, so an unsold hour or an empty sale adds nothing to
        /// the wallet or the running total.
        /// </summary>
        static void Pay(OddJobState s, Wallet w, int wen)
        {
            if (wen <= 0) return;
            w.Earn(wen);
            s.EarnedTotal += wen;
        }

        // --- gong watch ---

        public static bool WatchHours(int hour) => InNight(hour, WatchStart, WatchEnd);

        /// <summary>Which of the five watches the hour falls in (0 from
        /// 19:00), or -1 by day.</summary>
        public static int WatchIndex(int hour)
        {
            if (!WatchHours(hour)) return -1;
            // Hours after midnight are counted as if on from the evening, so 03:00 becomes 8 hours
            // past 19:00, and 8 / 2 is watch 4.
            int from19 = hour >= WatchStart ? hour - WatchStart : hour + 24 - WatchStart;
            return from19 / 2;
        }

        /// <summary>Unique id of the current watch, so a round is paid
        /// only once per watch.</summary>
        public static int WatchId(int day, int hour) =>
            NightOf(day, hour) * 5 + WatchIndex(hour);

        /// <summary>
        /// The hour after the current watch begins: from 23:00 (index 2) it gives (19 + 6) % 24 =
        /// 1. From the fifth watch (index 4) it gives 5, the end of the watch; by day the index is
        /// -1 and it gives 19.
        /// </summary>
        public static int NextWatchHour(int hour) => (WatchStart + (WatchIndex(hour) + 1) * 2) % 24;

        public static string WatchName(int hour) =>
            new[] { "first", "second", "third", "fourth", "fifth" }[Math.Max(0, WatchIndex(hour))];

        public static bool OnWatch(OddJobState s, int day, int hour) =>
            WatchHours(hour) && s.WatchNight == NightOf(day, hour);

        /// <summary>Sign on at the watch hut, a paper lantern and a
        /// wooden rattle on the table. One watch a night, and a man with
        /// a warrant out on him is not hired.</summary>
        public static string SignOnWatch(OddJobState s, int day, int hour, bool wanted)
        {
            if (!WatchHours(hour))
                return $"\"The watch begins at {WatchStart}:00. Come back at dusk.\"";
            if (wanted)
                return "The watch captain looks at your face, then at a warrant on his wall. \"No.\"";
            if (OnWatch(s, day, hour))
                return "You're already on the watch. Strike every gong post once each watch.";
            // Signing on for a new night resets the round state, so nothing carried over from an
            // earlier night counts toward a payout.
            s.WatchNight = NightOf(day, hour);
            s.PostsMask = 0; // a fresh night starts a fresh round
            s.RoundWatch = -1;
            s.RoundsTonight = 0;
            return $"You take the wooden rattle and a paper lantern. \"Strike all {GongPosts} gong posts once each watch: west gate, dock lane, yamen court, east gate. {WatchRoundPay} wen a round, paid when you finish it.\"";
        }

        public static int PostsStruck(OddJobState s)
        {
            int n = 0;
            for (int i = 0; i < OddJobs.GongPosts; i++)
                if ((s.PostsMask & (1 << i)) != 0) n++;
            return n;
        }

        public static bool WatchCalled(OddJobState s, int day, int hour)
        {
            // By day the watch id is meaningless, so the hours check keeps the posts from reading
            // as struck outside the watch.
            return WatchHours(hour) && s.LastPaidWatch == WatchId(day, hour);
        }

        public static bool Struck(OddJobState s, int post, int day, int hour)
        {
            return WatchCalled(s, day, hour) ||
                   (s.RoundWatch == WatchId(day, hour) && (s.PostsMask & (1 << post)) != 0);
        }

        /// <summary>One stretch of wall: striking a post is work (the
        /// mallet and the climb), and the call is only made when every
        /// post has rung this watch.</summary>
        public static string StrikePost(OddJobState s, int post, string postName,
            int day, int hour, Wallet w, Needs n)
        {
            if (!OnWatch(s, day, hour))
                return WatchHours(hour)
                    ? "Only the night watchman strikes the gong. Sign on at the watch hut by the west gate."
                    : "Nobody strikes the watch gong by day.";
            int id = WatchId(day, hour);
            // The round for this watch is already paid, so it cannot be paid twice even though the
            // mask was cleared.
            if (s.LastPaidWatch == id)
                return $"You've called the {WatchName(hour)} watch already. The next begins at {NextWatchHour(hour):00}:00.";
            // Moving into a new watch wipes the mask. A post struck at 20:59 and the rest struck
            // at 21:00 still need all four posts again.
            if (s.RoundWatch != id) { s.RoundWatch = id; s.PostsMask = 0; } // posts struck in an earlier watch don't count
            if ((s.PostsMask & (1 << post)) != 0)
                return $"You've struck the {postName} gong this watch. {GongPosts - PostsStruck(s)} posts to go.";
            s.PostsMask |= 1 << post;
            n?.SpendEnergy(WatchPostEnergy);
            int left = GongPosts - PostsStruck(s);
            if (left > 0)
                return $"BONG. \"The {WatchName(hour)} watch! Mind your fires!\" ({postName}; {left} post{(left == 1 ? "" : "s")} to go)";
            // The payout stamps the watch id before the mask is cleared. Because of that order,
            // later strikes this watch hit the paid-check above.
            s.LastPaidWatch = id;
            s.PostsMask = 0;
            s.RoundsTonight++;
            Pay(s, w, WatchRoundPay);
            return $"BONG. The {WatchName(hour)} watch is called through the whole town. (+{WatchRoundPay} wen, {s.RoundsTonight} round{(s.RoundsTonight == 1 ? "" : "s")} tonight)";
        }

        // --- night market ---

        public static bool MarketHours(int hour) => InNight(hour, MarketOpen, MarketClose);

        public static bool HasPitch(OddJobState s, int day, int hour) =>
            MarketHours(hour) && s.PitchNight == NightOf(day, hour);

        /// <summary>Leftovers spoil: whatever the night didn't sell is
        /// gone once the market closes.</summary>
        public static string Stale(OddJobState s, int day, int hour)
        {
            // Cakes spoil both outside market hours and when they were baked on an earlier night.
            // The second case catches a player who kept cakes through the day into the next
            // market.
            if (s.Cakes > 0 && (!MarketHours(hour) || s.CakeNight != NightOf(day, hour)))
            {
                int was = s.Cakes;
                s.Cakes = 0;
                return $"Your {was} leftover sesame cake{(was == 1 ? " has" : "s have")} gone hard. You feed {(was == 1 ? "it" : "them")} to the dogs.";
            }
            return null;
        }

        public static string RentPitch(OddJobState s, Wallet w, int day, int hour)
        {
            if (!MarketHours(hour))
                return $"\"The night market sets up at {MarketOpen}:00.\"";
            if (HasPitch(s, day, hour))
                return "The pitch is yours till the market packs up.";
            if (!w.TrySpend(PitchFee))
                return $"\"{PitchFee} wen for a pitch. No coin, no pitch.\"";
            s.PitchNight = NightOf(day, hour);
            return $"The market warden chalks your name on the flagstones. (-{PitchFee} wen, yours till {MarketClose:00}:00)";
        }

        public static string BakeCakes(OddJobState s, Wallet w, int day, int hour)
        {
            if (!HasPitch(s, day, hour)) return "Pay for a pitch first.";
            const int cost = CakeBatch * CakeCost;
            if (!w.TrySpend(cost))
                return $"Flour, sesame and charcoal for {CakeBatch} cakes cost {cost} wen.";
            // Leftovers from an earlier night are thrown out before the new batch is added, so
            // only tonight's cakes are counted.
            Stale(s, day, hour);
            s.Cakes += CakeBatch;
            s.CakeNight = NightOf(day, hour);
            return $"You knead, roll and slap {CakeBatch} sesame cakes onto the hot clay oven. (-{cost} wen)";
        }

        /// <summary>Passersby per market hour, shaped like the town's
        /// own late-night life.</summary>
        public static int Passersby(int hour)
        {
            switch (hour)
            {
                case 18: return 4;
                case 19: return 7;
                case 20: return 9;
                case 21: return 9;
                case 22: return 7;
                case 23: return 5;
                case 0: return 3;
                case 1: return 2;
                default: return 0; // the market is closed
            }
        }

        public static int Hawk(OddJobState s, Wallet w, int hour, System.Random rng, out string msg)
        {
            int people = Passersby(hour);
            int sold = 0, walked = 0;
            // The loop stops when the cakes run out, so any passers left over are neither buyers
            // nor counted as walked off.
            for (int i = 0; i < people && s.Cakes > 0; i++)
            {
                // A buyer's bid falls between 0.6 and 1.5 times the fair price. At the fair price
                // of 3 the bids run from 1.8 to 4.5 wen, so a price of 4 sells to about a fifth of
                // buyers.
                double bid = CakeFairPrice * (0.6 + rng.NextDouble() * 0.9);
                if (s.CakePrice <= bid) { s.Cakes--; sold++; }
                else walked++;
            }
            int wen = sold * s.CakePrice;
            Pay(s, w, wen);
            msg = sold > 0
                ? $"You cry \"Hot sesame cakes!\" for an hour and sell {sold} at {s.CakePrice} wen. (+{wen} wen, {s.Cakes} left)"
                : people == 0
                    ? "The lanes are empty. Nobody's buying at this hour."
                    : "An hour of shouting and nobody bites" + (walked > 0 ? $": {walked} people called {s.CakePrice} wen too dear" : "") + ".";
            if (sold > 0 && walked > 0) msg += $" {walked} walked off grumbling about the price.";
            if (s.Cakes == 0 && sold > 0) msg += " Sold out!";
            return sold;
        }

        /// <summary>Night letters are paid by learning, with a little luck.</summary>
        public static int LetterPay(float learning, System.Random rng)
            => 3 + (int)(learning / 8f) + rng.Next(0, 3);

        public static string WriteLetters(OddJobState s, Wallet w, float learning, int day, int hour,
            System.Random rng)
        {
            if (!HasPitch(s, day, hour))
                return "Pay for a pitch first.";
            if (learning < LetterMinLearning)
                return $"You can't write letters for others until you can write yourself. (Needs learning {LetterMinLearning})";
            int wen = LetterPay(learning, rng);
            Pay(s, w, wen);
            return $"You write letters home for a boatman, a homesick maid and a soldier's mother. (+{wen} wen)";
        }

        // --- anglers ---

        public static string Spoil(OddJobState s, int day)
        {
            // Fish keep through the day after the catch and rot the day after that: a catch on day
            // 4 is still good on day 5 and gone on day 6.
            if (s.Fish > 0 && day > s.FishDay + 1)
            {
                int was = s.Fish;
                s.Fish = 0;
                return $"Your {was} fish {(was == 1 ? "has" : "have")} gone off. The smell is terrible.";
            }
            return null;
        }

        /// <summary>Bamboo is grown on the bank, not somebody else's.</summary>
        public static string CutRod(OddJobState s)
        {
            if (s.HasRod) return "You already have a rod.";
            s.HasRod = true;
            return $"You cut a length of bamboo from the bank, twist a line from hemp and bend a hook from a nail. ({RodMinutes} minutes)";
        }

        public static double BiteChance(Ancient.Core.Season season, int hour)
        {
            double c = 0.35;
            // The dusk window starts at TavernOpen (17) and runs to 20:00. In summer at dawn the
            // chance is 0.35 * 1.8 * 1.15, about 0.72 per throw.
            if ((hour >= 5 && hour < 8) || (hour >= TavernOpen && hour < 20)) c *= 1.8; // rises at dawn and dusk
            else if (hour >= 21 || hour < 4) c *= 0.75;
            if (season == Ancient.Core.Season.Winter) c *= 0.45;
            else if (season == Ancient.Core.Season.Summer) c *= 1.15;
            return c;
        }

        /// <summary>An hour at the float: up to three carp, likelier at
        /// dawn and dusk and in summer.</summary>
        public static int FishHour(OddJobState s, Ancient.Core.Season season, int day, int hour,
            System.Random rng, out string msg)
        {
            Spoil(s, day);
            int caught = 0;
            double c = BiteChance(season, hour);
            // Three independent throws, so at most three carp an hour, and a quiet night hour in
            // winter rarely yields any.
            for (int i = 0; i < 3; i++)
                if (rng.NextDouble() < c) caught++;
            if (caught > 0)
            {
                s.Fish += caught;
                // The date is only moved on a catch, and it covers the whole basket. Adding fish
                // resets the age of the older ones too.
                s.FishDay = day;
            }
            string rise = hour >= 5 && hour < 8 ? "The dawn bite is on. "
                : hour >= TavernOpen && hour < 20 ? "The evening rise is on. " : "";
            msg = caught > 0
                ? $"{rise}You land {caught} carp. ({s.Fish} in your basket; the inn kitchen buys them for {FishPrice} wen, {FishFreshPrice} before 09:00)"
                : "An hour of watching the float. Nothing." + (season == Ancient.Core.Season.Winter ? " The fish sulk in the cold." : "");
            return caught;
        }

        public static int FishSalePrice(int hour)
        {
            if (hour < 5 || hour >= 9) return FishPrice;
            return FishFreshPrice;
        }

        public static string SellFish(OddJobState s, Wallet w, int day, int hour)
        {
            // Spoiled fish end the sale with only the spoil message, and no coin is paid.
            string spoiled = Spoil(s, day);
            if (spoiled != null) return spoiled;
            if (s.Fish == 0) return "\"No fish? Then what are you selling?\"";
            int n = s.Fish;
            int wen = n * FishSalePrice(hour);
            s.Fish = 0;
            Pay(s, w, wen);
            return $"The cook weighs your {n} carp and drops them in the water jar. (+{wen} wen)";
        }

        public static string GrillFish(OddJobState s, Needs n, int day)
        {
            Spoil(s, day);
            if (s.Fish == 0) return "You have no fish.";
            s.Fish--;
            n.Eat(FishSatiety);
            return "You grill a carp over a twig fire on the bank. Bony, but hot. (Hunger eased)";
        }

        // --- tofu workshop ---

        /// <summary>The stone mill wants a hand before dawn: the last
        /// grind starts by 06:00.</summary>
        public static bool TofuHours(int hour)
            => hour >= TofuOpen && hour <= TofuLastStart;

        public static string GrindBeans(OddJobState s, Wallet w, Needs n, int day, int hour)
        {
            if (!TofuHours(hour))
                return hour >= 12
                    ? $"\"We grind before dawn: {TofuOpen:00}:00 to {TofuLastStart + 1:00}:00.\""
                    : "\"The beans are ground already. Come at the Hour of Chou, before the cock crows.\"";
            // Night 02:00 to 06:00 maps to the previous day by NightOf, so one grind is allowed
            // per night no matter which hour it starts.
            if (s.TofuNight == NightOf(day, hour))
                return "\"One pair of arms at the millstone is all I need. Come back tomorrow night.\"";
            if (n.Energy < 15f) return "You're too tired to push a millstone.";
            s.TofuNight = NightOf(day, hour);
            Pay(s, w, TofuPay);
            n.Eat(TofuSatiety);
            return $"You push the stone mill round and round while soy milk runs into the vat. The tofu maker pays you and pours you a hot bowl. (+{TofuPay} wen)";
        }

        // --- tavern kitchen ---

        public static bool TavernHours(int hour) => hour >= TavernOpen && hour <= TavernLastStart;

        public static string WaitTables(OddJobState s, Wallet w, Needs n, int hour, System.Random rng)
        {
            if (!TavernHours(hour))
                return $"\"We only need hands in the evening rush, {TavernOpen}:00 till midnight.\"";
            if (n.Energy < TavernEnergy)
                return "You can barely stand. Nobody wants you carrying their wine.";
            // Between 18:00 and 21:00 tips run 0 to 6 wen; at other hours 0 to 3. The upper bound
            // of Next is exclusive.
            int tips = rng.Next(0, hour >= 18 && hour <= 21 ? 7 : 4);
            Pay(s, w, TavernPay + tips);
            n.Eat(TavernSatiety);
            return $"You run wine, pickles and roast goose to the tables for two hours. (+{TavernPay} wen wage, +{tips} wen in tips, and you eat the leftovers)";
        }

        // --- gambling ---

        public static bool IsBig(int a, int b, int c) => a + b + c >= 11;

        public static bool IsTriple(int a, int b, int c) => a == b && b == c;

        public enum DiceResult { Won, Lost, Caught, Refused }

        /// <summary>One cup, big or small. A loaded die rolls up to three
        /// times for the called side, but the house spots it now and then.</summary>
        public static DiceResult Dice(OddJobState s, Wallet w, int bet, bool big, bool loaded,
            int day, System.Random rng, out string msg)
        {
            if (day < s.DenBannedUntil)
            {
                msg = "The doorman cracks his knuckles. \"You're not welcome here. Not yet.\"";
                return DiceResult.Refused;
            }
            // The affordability check comes first, so a loss taken later by TrySpend is expected
            // to succeed.
            if (bet <= 0 || !w.CanAfford(bet))
            {
                msg = "\"Coin on the table first, friend.\"";
                return DiceResult.Refused;
            }
            // A spotted loaded die loses the bet and gets you barred.
            if (loaded && rng.NextDouble() < LoadedCaughtChance)
            {
                w.TrySpend(bet);
                s.DenBannedUntil = day + DenBanDays;
                msg = $"The croupier snatches your hand and shakes out the weighted die. His men beat you and throw you in the gutter. (-{bet} wen, barred for {DenBanDays} days)";
                return DiceResult.Caught;
            }
            int a = 0, b = 0, c = 0;
            bool won = false;
            int rolls = loaded ? 3 : 1; // a loaded die gets up to three tries at the called side
            // Rerolls stop at the first win. A triple always loses, and only the last roll is
            // shown.
            for (; rolls > 0 && !won; rolls--)
            {
                a = rng.Next(1, 7);
                b = rng.Next(1, 7);
                c = rng.Next(1, 7);
                won = !IsTriple(a, b, c) && IsBig(a, b, c) == big;
            }
            string call = IsTriple(a, b, c) ? "triple, the house sweeps the table" : IsBig(a, b, c) ? "big" : "small";
            if (won)
            {
                Pay(s, w, bet);
                msg = $"The cup lifts: {a}-{b}-{c}, {call}. You win! (+{bet} wen)";
                return DiceResult.Won;
            }
            w.TrySpend(bet);
            msg = $"The cup lifts: {a}-{b}-{c}, {call}. The house takes it. (-{bet} wen)";
            return DiceResult.Lost;
        }
    }
}
