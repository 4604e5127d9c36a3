/*
 * Holds counts of goods and the granary's pricing state. Price multiplies a good's base price by
 * its season factor, its drifting daily factor and any running event factor, and the buy and sell
 * prices add a margin on either side. NewDay advances the drift and the event once per day from a
 * supplied Random, and StockTrader fills the junk's stock for the day it calls.
 */
using System;
using Ancient.Core;

namespace Ancient.Economy
{
    [Serializable]
    public class Stock
    {
        public int Rice, Tea, Cloth, Fish;

        /// <summary>
        /// Any good other than rice, tea and fish reads as Cloth, and Add maps goods the same way.
        /// </summary>
        public int Get(Good g) => g == Good.Rice ? Rice : g == Good.Tea ? Tea : g == Good.Fish ? Fish : Cloth;
        public void Add(Good g, int n)
        {
            // Counts never go below zero: adding -5 to 3 rice leaves 0.
            if (g == Good.Rice) Rice = Math.Max(0, Rice + n);
            else if (g == Good.Tea) Tea = Math.Max(0, Tea + n);
            else if (g == Good.Fish) Fish = Math.Max(0, Fish + n);
            else Cloth = Math.Max(0, Cloth + n);
        }
        public int Total => Rice + Tea + Cloth + Fish;
    }

    /// <summary>Granary prices: base prices with season multipliers, a slow
    /// daily drift and occasional market events; plus the southern junk that
    /// calls every fifth day with its own stock.</summary>
    [Serializable]
    public class Market
    {
        /// <summary>
        /// Indexed by the Good value. Only rice, tea and cloth have entries, so the fish price
        /// never drifts.
        /// </summary>
        public float[] Drift = { 1f, 1f, 1f };   // per-good daily price drift
        /// <summary>
        /// -1 means no event. Otherwise it holds the Good value whose price EventMultiplier scales
        /// while EventDaysLeft is above zero.
        /// </summary>
        public int EventGood = -1;
        public float EventMultiplier = 1f;
        public int EventDaysLeft;
        public string EventText;
        public int TraderTea, TraderCloth, TraderRiceWanted;
        public int TraderStockedDay = -1;

        public static readonly Good[] AllGoods = { Good.Rice, Good.Tea, Good.Cloth };
        public static readonly Good[] ShopGoods = { Good.Rice, Good.Tea, Good.Cloth, Good.Fish };

        public static bool Wholesale(Good g)
            => g != Good.Fish;
        public string News => EventDaysLeft > 0 && !string.IsNullOrEmpty(EventText) ? EventText : null;

        public static string Unit(Good g) =>
            g == Good.Rice ? "dan" : (g == Good.Tea ? "bundle" : (g == Good.Fish ? "fish" : "bolt"));
        /// <summary>
        /// Rice is never pluralised and fish are counted as carp, so 2 gives "2 dan of rice", "2
        /// bundles of tea" and "2 carp".
        /// </summary>
        public static string Qty(Good g, int n) => g == Good.Fish ? n + " carp"
            : n + " " + Unit(g) + (n == 1 || g == Good.Rice ? "" : "s") + " of " + Name(g);
        public static string Name(Good g) => g == Good.Rice ? "rice" : (g == Good.Tea ? "tea" : (g == Good.Fish ? "carp" : "cloth"));
        public static int BasePrice(Good g) => g == Good.Rice ? Balance.RiceBasePrice : (g == Good.Tea ? Balance.TeaBasePrice : (g == Good.Fish ? 3 : Balance.ClothBasePrice));

        public int Price(Good g, Season s)
        {
            float season = SeasonMultiplier(g, s);
            float drift = (int)g < Drift.Length ? Drift[(int)g] : 1f;
            float p = BasePrice(g) * season * drift;
            if (EventDaysLeft > 0 && EventGood == (int)g) p *= EventMultiplier;
            // Rounded to the nearest wen and never below 1. For example, carp in winter with no
            // event is 3 × 1.35 = 4.05, so 4.
            return Math.Max(1, (int)Math.Round(p));
        }
        /// <summary>
        /// The granary sells 10% above and buys 10% below the price, rounding in its own favour. A
        /// price of 7 buys at 8 and sells at 6.
        /// </summary>
        public int BuyPrice(Good g, Season s) => (int)Math.Ceiling(Price(g, s) * 1.1f);
        public int SellPrice(Good g, Season s) => Math.Max(1, (int)Math.Floor(Price(g, s) * 0.9f));

        public static float SeasonMultiplier(Good g, Season s) => g switch
        {
            Good.Rice => s == Season.Spring ? 1.25f : s == Season.Summer ? 1.15f
                       : s == Season.Autumn ? 0.80f : 1.0f,
            Good.Fish => s == Season.Winter ? 1.35f : 1.0f,   // frozen rivers, carp scarce
            Good.Tea => s == Season.Winter ? 1.1f : (s == Season.Spring ? 0.9f : 1.0f),
            _ => s == Season.Winter ? 1.2f : (s == Season.Autumn ? 1.1f : 1.0f),
        };

        // The southern junk moors every fifth day.
        public static bool TraderInTown(int day) => day % Balance.TraderEveryDays == 3;

        public static int DaysUntilTrader(int day)
        {
            // Scans one full cycle of days and returns the offset of the first trader day, which
            // is 0 if today is one.
            for (int i = 0; i < Balance.TraderEveryDays; i++)
                if (TraderInTown(day + i)) return i;
            return 0;
        }

        public int TraderSells(Good g) => g switch
        {
            Good.Tea => (int)Math.Round(Balance.TeaBasePrice * Balance.TraderDiscount),
            Good.Cloth => (int)Math.Round(Balance.ClothBasePrice * Balance.TraderDiscount),
            _ => 0,
        };

        /// <summary>
        /// Pays 30% above the granary price: 25 becomes 32 in spring.
        /// </summary>
        public int TraderBuysRice(Season s) => (int)Math.Round(Price(Good.Rice, s) * Balance.TraderRicePremium);

        public void StockTrader(int day)
        {
            // One restock per day: calling again the same day keeps whatever the player has
            // already bought or sold.
            if (TraderStockedDay == day) return;
            TraderStockedDay = day;
            TraderTea = Balance.TraderStock;
            TraderCloth = Balance.TraderStock;
            TraderRiceWanted = Balance.TraderRiceWanted;
        }

        public string NewDay(Random rng)
        {
            // Local helper sharing rng; an event lasts 4 to 7 days.
            void Start(Good g, float mul, string text)
            {
                EventGood = (int)g;
                EventMultiplier = mul;
                EventDaysLeft = 4 + rng.Next(4);
                EventText = text;
            }

            // Each price wanders a little and is pulled back toward normal.
            for (int i = 0; i < Drift.Length; i++)
            {
                // Adds a step of up to ±0.04, pulls 15% of the way back to 1, then clamps to
                // 0.85..1.15. For example, 1.10 with a step of +0.02 becomes 1.12, then 1.102.
                float d = Drift[i] + (float)(rng.NextDouble() - 0.5) * 0.08f;
                d += (1f - d) * 0.15f;
                Drift[i] = Math.Clamp(d, 0.85f, 1.15f);
            }

            // A running event only counts down. No new event can start on the day one ends, and a
            // null return means there is nothing to report.
            if (EventDaysLeft > 0)
            {
                EventDaysLeft--;
                if (EventDaysLeft > 0) return null;
                EventGood = -1;
                EventMultiplier = 1f;
                EventText = null;
                return "Prices in the market settle back to normal.";
            }

            if (rng.NextDouble() >= Balance.MarketEventChance) return null;
            switch (rng.Next(4))
            {
                case 0: Start(Good.Rice, 1.5f, "A flood upriver has ruined the crops. Rice prices soar."); break;
                case 1: Start(Good.Rice, 0.75f, "Bumper harvests in the next county. Rice is cheap."); break;
                case 2: Start(Good.Tea, 0.8f, "Tea merchants from Fujian flood the market. Tea is cheap."); break;
                default: Start(Good.Cloth, 1.35f, "An early cold snap. Everyone wants cloth."); break;
            }
            return EventText;
        }
    }
}
