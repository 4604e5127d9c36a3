using System;
using System.Collections.Generic;
using Ancient.Crime;

namespace Ancient.Economy
{
    // Selling hot items from the curio tray of a shop you own. Each hour a piece
    // may be recognised by its owner's household, bought by a collector (and now
    // and then traced back to the shop), or passed over when it is overpriced.
    public static class Curios
    {
        public const double SpotChance = 0.03, BrowseChance = 0.12, TraceChance = 0.30;

        // An item is on a shelf when it names the shop it sits in.
        public static bool OnShelf(HotItem i) => !string.IsNullOrEmpty(i.Shelf);

        /// <summary>
        /// CarriedBy of -1 means no one holds it; weapons and worthless pieces never go on sale.
        /// </summary>
        public static bool CanDisplay(HotItem i) => !i.Weapon && i.Value > 0 && i.CarriedBy == -1 && !OnShelf(i);

        public static List<HotItem> Carried(CrimeState s)
            => s.Items.FindAll(i => i.CarriedBy == -1 && !OnShelf(i));

        public static List<HotItem> In(CrimeState s, string shopId)
            => s.Items.FindAll(i => i.CarriedBy == -1 && i.Shelf == shopId);

        // What the shop would ask for it in honest trade: the loot's assessed value.
        public static int FairPrice(HotItem i) => i.Value;

        // ------------------------------------------------------------------
        // Stuffing the cupboard (setting the trap)

        // The owner puts something hot out for sale at a particular shop.
        public static string Display(HotItem i, Property p)
        {
            if (!Estate.IsShop(p)) return "This isn't a shop.";
            if (!CanDisplay(i)) return "You can't put the " + i.Name + " out for sale.";
            i.Shelf = p.Id;
            // A price set earlier is kept when the piece goes back on a shelf.
            if (i.ShelfPrice <= 0) i.ShelfPrice = FairPrice(i);
            return "You set the " + i.Name + " in the curio tray at the " + p.Name +
                   ". It looks very fine there. Let's hope its owner never walks by.";
        }

        public static string TakeBack(HotItem i)
        {
            if (!OnShelf(i)) return null;
            i.Shelf = null;
            return "You slip the " + i.Name + " off the counter and back into your bundle.";
        }

        /// <summary>
        /// Prices are held to 1..9999 wen.
        /// </summary>
        public static void SetPrice(HotItem i, int price) => i.ShelfPrice = Math.Clamp(price, 1, 9999);

        // ------------------------------------------------------------------
        // The hour: things get sold, or an owner catches his own property being touted

        public struct CurioNews
        {
            public HotItem Item;
            public bool Sold, Spotted, Traced;
            public int Price;
            public string Text;
        }

        // ownerName maps a case's Victim index to the owner's name.
        public static List<CurioNews> Hour(CrimeState s, Property p, float salesmanship, int day,
                                           Random rng, Func<int, string> ownerName)
        {
            var list = new List<CurioNews>();
            foreach (var i in In(s, p.Id))
            {
                var c = s.Case(i.CaseId);
                // A negative Victim or a null lookup leaves the name as "the owner".
                string owner = c != null && c.Victim >= 0 ? ownerName?.Invoke(c.Victim) ?? "the owner" : "the owner";

                if (rng.NextDouble() < SpotChance)
                {
                    // Someone recognises their own stuff. No money changes hands; instead the
                    // case gets handed to them.
                    s.Items.Remove(i);
                    if (c != null && c.Open)
                    {
                        var ev = Justice.AddEvidence(s, c, "item",
                            "the " + i.Name + " for sale on the counter of your " + p.Name,
                            c.LocationId, UnityEngine.Vector3.zero, -1, 0.75f, true);
                        ev.Collected = true; ev.OnScene = false;
                        Justice.MarkReported(c, day, c.Victim);
                        c.Notes.Add(owner + "'s household found the " + i.Name + " for sale in your shop.");
                    }
                    list.Add(new CurioNews { Item = i, Spotted = true,
                        Text = "Someone from " + owner + "'s household stopped dead at your counter, snatched up the " + i.Name + " and ran for the yamen!" });
                    continue;
                }

                // Bargain hunting. A buyer who knows what things are worth walks away from
                // an overpriced piece.
                if (rng.NextDouble() >= BrowseChance * (1f + salesmanship)) continue;
                // Averaging two rolls centres the buyer's sense of worth: with a 100-wen piece he
                // pays 75 to 135, most often about 105.
                double fair = (rng.NextDouble() + rng.NextDouble()) / 2.0;
                int would = (int)Math.Round(i.Value * (0.75 + 0.6 * fair));
                if (i.ShelfPrice > would)
                {
                    list.Add(new CurioNews { Item = i, Text = string.Format(
                        "A collector turned the {0} over, sniffed at {1} wen and left. ({2} would have done.)",
                        i.Name, i.ShelfPrice, would) });
                    continue;
                }

                s.Items.Remove(i);
                // Trace is only rolled on an actual sale of a piece tied to an open case.
                bool traced = c != null && c.Open && rng.NextDouble() < TraceChance;
                if (traced)
                {
                    var ev = Justice.AddEvidence(s, c, "item",
                        "a buyer's word that the " + i.Name + " came from your " + p.Name,
                        c.LocationId, UnityEngine.Vector3.zero, -1, 0.4f, true);
                    ev.Collected = true; ev.OnScene = false;
                    c.Notes.Add("The " + i.Name + " turned up with a buyer, who said he got it at your shop.");
                }
                list.Add(new CurioNews { Item = i, Sold = true, Traced = traced, Price = i.ShelfPrice,
                    Text = $"A collector bought the {i.Name} for {i.ShelfPrice} wen." });
            }
            return list;
        }

        // Items on the shelf of a property that is no longer a shop go back into the bundle.
        public static void Tidy(CrimeState s, Estate e)
        {
            foreach (var i in s.Items)
                if (OnShelf(i) && !Estate.IsShop(e.Prop(i.Shelf))) i.Shelf = null;
        }
    }
}
