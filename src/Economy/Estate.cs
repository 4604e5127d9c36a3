/*
 * Estate keeps the player's paddies, buildings, hired workers, warehouse stock and market. It
 * turns each player action into state changes plus a message string, or null when the action does
 * not apply. Paid actions check their conditions first and change nothing when Wallet.TrySpend
 * reports false. Successful actions add to a capped log and may raise a SocialEvent through
 * OnSocial. Outside code calls the hourly simulations (ServeHour, PorterHour/PorterSack,
 * FisherHour) during the day, which build up per-day counters on shops and workers. ProcessDay
 * then rolls the day over: wages, fish spoilage, work, shop takings, night burglary, tending, crop
 * growth, season-end frost and rent, mid-season tax and the market. AfterLoad repairs estates read
 * from older saves.
 */
using System;
using System.Collections.Generic;
using Ancient.Core;
using Ancient.Player;

namespace Ancient.Economy
{
    /// <summary>
    /// All state lives in public fields, so it is serialized as a whole. The one exception is
    /// OnSocial, which is marked NonSerialized; its subscribers have to be attached again after
    /// loading.
    /// </summary>
    [Serializable]
    public class Estate
    {
        /// <summary>
        /// CreateNew fills this with fifteen plots whose Index equals their list position, which
        /// Plot(i) relies on.
        /// </summary>
        public List<FieldPlot> Plots = new List<FieldPlot>();
        public List<Property> Properties = new List<Property>();
        public List<Worker> Workers = new List<Worker>();
        public Stock Goods = new Stock();
        public Market Market = new Market();
        /// <summary>
        /// Holds the last day the player worked on a building site, with -1 meaning never. It is a
        /// single value rather than one per property, so HelpBuild allows one stint per day across
        /// all sites.
        /// </summary>
        public int HelpBuildDay = -1;
        /// <summary>
        /// This is the day that DockSacksTaken belongs to. PorterSack zeroes the count when the day
        /// changes, so every porter draws on the same daily cap.
        /// </summary>
        public int DockDay = -1;
        /// <summary>
        /// Unpaid mid-season levies from ProcessDay are added here.
        /// </summary>
        public int TaxArrears;
        public int DockSacksTaken;
        /// <summary>
        /// FisherStart and FisherEnd are hours of the day. FisherHours treats the end as exclusive,
        /// so fishing runs from hour 5 through hour 19, fifteen hours in all.
        /// </summary>
        public const int FisherStart = 5;
        public const int FisherEnd = 20;
        /// <summary>
        /// This sentinel is stored in a worker's AssignedTo in place of a property Id. FisherHour
        /// and Assign test for it before looking up any property.
        /// </summary>
        public const string FishToInn = "inn";
        /// <summary>
        /// This counts carp sold to the inn on InnFishDay. The count restarts when the day changes
        /// and is capped at Balance.InnFishPerDay for all fishers combined.
        /// </summary>
        public int InnFishTaken;
        public int InnFishDay = -1;
        /// <summary>
        /// AddLog trims this list to the latest 60 entries.
        /// </summary>
        public List<LogEntry> Log = new List<LogEntry>();
        public BankAccount Bank = new BankAccount();
        public OddJobState Jobs = new OddJobState();
        /// <summary>
        /// This is the most recent day on which fish entered the stores or a shelf. One date covers
        /// all fish, and SpoilFish compares against it.
        /// </summary>
        public int FishDay = -1;

        /// <summary>Catch multiplier for a fisher of the given skill.</summary>
        public static float FisherKnack(float skill) => 0.7f + 0.6f * skill;
        /// <summary>
        /// Listeners receive tenancy, hiring and wage events. Social invokes it with ?., so an
        /// estate with no listener simply drops them.
        /// </summary>
        [System.NonSerialized] public Action<SocialEvent> OnSocial;

        /// <summary>
        /// Packs the arguments into a SocialEvent. Weight is positive for favours and negative for
        /// grievances, and juicy marks the events that ProcessDay, the sale methods and the hiring
        /// methods flag as notable.
        /// </summary>
        private void Social(string kind, int npcId, string name, string text, float weight, bool juicy = false) =>
            OnSocial?.Invoke(new SocialEvent { Kind = kind, NpcId = npcId, Name = name, Text = text, Weight = weight, Juicy = juicy });

        /// <summary>
        /// Builds three blocks of five plots, numbered 0 to 14, plus four properties. Landlords
        /// come from L, so each name covers three consecutive plots. With four names, plots 0–2 go
        /// to name 0, 3–5 to name 1, 6–8 to name 2, 9–11 to name 3 and 12–14 wrap back to name 0.
        /// The properties take L(5) to L(8), which here gives names 1, 2, 3 and 0.
        /// </summary>
        public static Estate CreateNew(IList<string> landlordNames)
        {
            // Wraps the index around the list. An empty list gives every holding "the county" as
            // its landlord.
            string L(int i) => landlordNames.Count > 0 ? landlordNames[i % landlordNames.Count] : "the county";
            var e = new Estate();
            string[] block = { "North", "Middle", "South" };
            int n = 0;
            for (int b = 0; b < 3; b++)
                for (int k = 0; k < 5; k++, n++)
                    e.Plots.Add(new FieldPlot { Index = n, Name = $"{block[b]} paddy {k + 1}", Landlord = L(n / 3) });
            // The three shophouses start as plain rentable shop sites. The lot that follows is
            // created with Built = false, so StartBuilding can turn it into a cottage.
            e.Properties.Add(new Property { Id = "shop_west", Name = "West shophouse", LocationId = "shop_west", Kind = PropertyKind.Shophouse, Landlord = L(5) });
            e.Properties.Add(new Property { Id = "shop_east", Name = "East shophouse", LocationId = "shop_east", Kind = PropertyKind.Shophouse, Landlord = L(6) });
            e.Properties.Add(new Property { Id = "shop_south", Name = "South shophouse", LocationId = "shop_south", Kind = PropertyKind.Shophouse, Landlord = L(7) });
            e.Properties.Add(new Property { Id = "lot_east", Name = "East building lot", LocationId = "lot_east", Kind = PropertyKind.Lot, Landlord = L(8), Built = false });
            return e;
        }

        /// <summary>Old saves: fill in anything missing.</summary>
        public void AfterLoad()
        {
            // Each ??= supplies an empty object where an older save left the member null. The same
            // applies to the per-property shelf and shop log below.
            Bank ??= new BankAccount();
            Jobs ??= new OddJobState();
            Bank.Loans ??= new List<Loan>();
            Bank.Pawns ??= new List<Pawn>();
            foreach (var p in Properties)
            {
                p.Shelf ??= new Stock();
                // Price arrays from saves with fewer shop goods are widened. Existing prices are
                // copied across by index and the new entries start at zero. Shelve, OrderStock,
                // ShelveBasket and FisherHour all set a fair price when PriceOf reports zero or
                // less.
                if (p.Prices == null || p.Prices.Length < Market.ShopGoods.Length)
                {
                    var old = p.Prices ?? new int[0];
                    p.Prices = new int[Market.ShopGoods.Length];
                    Array.Copy(old, p.Prices, old.Length);
                }
                p.ShopLog ??= new List<string>();
            }
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing.
        /// </summary>
        public FieldPlot Plot(int i) => (i < 0 || i >= Plots.Count) ? null : Plots[i];
        /// <summary>
        /// Prop and WorkerFor return the first match, or null when nothing matches.
        /// </summary>
        public Property Prop(string id) => Properties.Find(p => p.Id == id);
        public Worker WorkerFor(int npcId) => Workers.Find(w => w.NpcId == npcId);

        /// <summary>
        /// Counts the days left including today. With 30-day seasons, day 45 gives 45 % 30 = 15, so
        /// 15 days are left, and day 30 gives a full 30.
        /// </summary>
        public static int DaysLeftInSeason(int day) => GameClock.DaysPerSeason - day % GameClock.DaysPerSeason;
        /// <summary>
        /// Charges rent for the rest of the season, rounded up, and never less than 1. On day 45, a
        /// seasonal rent of 100 costs ceil(100 × 15 / 30) = 50. The divisor is a fixed 30.
        /// </summary>
        public static int Prorated(int seasonal, int day) => Math.Max(1, (int)Math.Ceiling(seasonal * DaysLeftInSeason(day) / 30f));

        /// <summary>
        /// Attention is days tended over days grown, with days grown capped at CropDays and floored
        /// at 1, then clamped to 0..1. The yield runs from 35% of the base (never tended) to 100%.
        /// For example, with a base of 10 and 6 of 12 days tended, attention is 0.5, giving 10 ×
        /// 0.675 = 6.75, which rounds to 7. The result is at least 1.
        /// </summary>
        public static int YieldFor(int daysTended, int daysGrown)
        {
            // Full yield needs the field tended on (at least) every growing day, i.e. DaysGrown == DaysTended.
            float attention = Math.Clamp(daysTended / (float)Math.Max(1, Math.Min(daysGrown, Balance.CropDays)), 0f, 1f);
            return Math.Max(1, (int)Math.Round(Balance.CropBaseYield * (0.35f + 0.65f * attention)));
        }

        /// <summary>
        /// When the list passes 60 entries, the oldest entry is dropped, so the log keeps only the
        /// latest 60.
        /// </summary>
        public void AddLog(int day, string text)
        {
            Log.Add(new LogEntry { Day = day, Text = text });
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        /// <summary>
        /// Sums the wages of all current workers. ProcessDay charges each of these wages
        /// separately.
        /// </summary>
        public int DailyWages()
        {
            int sum = 0;
            foreach (var w in Workers) sum += w.Wage;
            return sum;
        }

        /// <summary>
        /// Counts plots and properties together, so leasing a shophouse raises the Leased count
        /// just as a paddy does.
        /// </summary>
        public int OwnedCount(Tenure t)
        {
            int n = 0;
            foreach (var p in Plots) if (p.Tenure == t) n++;
            foreach (var p in Properties) if (p.Tenure == t) n++;
            return n;
        }

        // ---------------- fields ----------------

        public string LeasePlot(FieldPlot p, Wallet w, int day)
        {
            // A plot can be leased only when nobody holds it. An owned plot also fails this check.
            if (p.Tenure != Tenure.None) return "You already hold this field.";
            // A lease taken mid-season costs only the remaining days. The full PlotLeaseRent is
            // charged at each season end in ProcessDay.
            int cost = Prorated(Balance.PlotLeaseRent, day);
            if (!w.TrySpend(cost)) return $"{p.Landlord} wants {cost} wen for the rest of the season. You don't have it.";
            p.Tenure = Tenure.Leased;
            AddLog(day, $"Leased {p.Name} from {p.Landlord} ({cost} wen).");
            Social("tenant", -1, p.Landlord, $"leased my paddy ({p.Name}) for {cost} wen", 3f);
            return $"You lease {p.Name} from {p.Landlord} for the season. (-{cost} wen)";
        }

        public string BuyPlot(FieldPlot p, Wallet w, int day)
        {
            // Buying works from either None or Leased. A leased plot is converted to owned at the
            // full price, and its crop and stage are kept.
            if (p.Tenure == Tenure.Owned) return "You already own this field.";
            if (!w.TrySpend(Balance.PlotBuyPrice)) return $"{p.Landlord} won't sell for less than {Balance.PlotBuyPrice} wen.";
            p.Tenure = Tenure.Owned;
            AddLog(day, $"Bought {p.Name} from {p.Landlord} ({Balance.PlotBuyPrice} wen).");
            Social("bought", -1, p.Landlord, $"bought my paddy ({p.Name}) for {Balance.PlotBuyPrice} wen", 5f, true);
            return $"The deed to {p.Name} is yours. (-{Balance.PlotBuyPrice} wen)";
        }

        /// <summary>
        /// Every season except Winter counts as planting season.
        /// </summary>
        public static bool PlantingSeason(Season s) => s != Season.Winter;

        public string Plant(FieldPlot p, Wallet w, int day, Season s)
        {
            if (p.Tenure == Tenure.None) return "This isn't your field.";
            // Only Growing and Ripe block planting, so a Withered plot can be replanted without
            // clearing it first.
            if (p.Stage == CropStage.Growing || p.Stage == CropStage.Ripe) return "Something is already growing here.";
            if (!PlantingSeason(s)) return "Nothing will take root in winter ground.";
            if (!w.TrySpend(Balance.SeedCost)) return $"Seedlings cost {Balance.SeedCost} wen.";
            p.Stage = CropStage.Growing;
            p.DaysGrown = 0;
            p.DaysTended = 0;
            // Planting counts as tending for the first day. ProcessDay therefore credits a
            // DaysTended for the planting day when it grows the crop.
            p.TendedToday = true;   // you planted it yourself
            return $"You plant rice seedlings in {p.Name}. (-{Balance.SeedCost} wen) Tend it every day for a full harvest.";
        }

        public string Tend(FieldPlot p)
        {
            // Returning null means there is nothing to tend, which leaves the caller free to offer
            // something else.
            if (p.Stage != CropStage.Growing) return null;
            // TendedToday is cleared in ProcessDay's crop step, so a plot can be tended once per
            // day.
            if (p.TendedToday) return "You've already tended this field today.";
            p.TendedToday = true;
            return $"You weed and water {p.Name}.";
        }

        public string Harvest(FieldPlot p, int day, out int dan)
        {
            // dan is zero on every path except a ripe harvest.
            dan = 0;
            // Clearing a withered plot returns it to Fallow and yields nothing.
            if (p.Stage == CropStage.Withered)
            {
                p.Stage = CropStage.Fallow;
                return "You clear away the dead stalks.";
            }
            if (p.Stage != CropStage.Ripe) return null;
            // The yield uses the tending record built up by ProcessDay. Both counters are then
            // zeroed so the next planting starts clean.
            dan = YieldFor(p.DaysTended, p.DaysGrown);
            Goods.Add(Good.Rice, dan);
            p.Stage = CropStage.Fallow;
            p.DaysGrown = p.DaysTended = 0;
            AddLog(day, $"Harvested {dan} dan of rice from {p.Name}.");
            return $"You cut and thresh the rice: {dan} dan.";
        }

        // ---------------- properties ----------------

        public string LeaseProperty(Property p, Wallet w, int day)
        {
            // CanLease rules out properties that are only for sale, such as the building lot.
            if (!p.CanLease) return "This lot is only for sale.";
            if (p.Tenure != Tenure.None) return "It's already yours.";
            // The lease is prorated in the same way as LeasePlot, and ProcessDay charges the full
            // LeaseRent at each season end.
            int cost = Prorated(p.LeaseRent, day);
            if (!w.TrySpend(cost)) return $"{p.Landlord} wants {cost} wen for the rest of the season.";
            p.Tenure = Tenure.Leased;
            p.Use = PropertyUse.Vacant;
            AddLog(day, $"Leased the {p.Name} ({cost} wen).");
            Social("tenant", -1, p.Landlord, $"leased my {p.Name} for {cost} wen", 3f);
            return $"You take the lease on the {p.Name}. (-{cost} wen)";
        }

        public string BuyProperty(Property p, Wallet w, int day)
        {
            // Buying works from None or Leased. The use is reset to Vacant only when the property
            // was not held before, so a leased shop stays a shop after purchase.
            if (p.Tenure == Tenure.Owned) return "You already own it.";
            if (!w.TrySpend(p.BuyPrice)) return $"{p.Landlord} wants {p.BuyPrice} wen.";
            if (p.Tenure == Tenure.None) p.Use = PropertyUse.Vacant;
            p.Tenure = Tenure.Owned;
            AddLog(day, $"Bought the {p.Name} ({p.BuyPrice} wen).");
            Social("bought", -1, p.Landlord, $"bought my {p.Name} for {p.BuyPrice} wen", 5f, true);
            return $"The deed to the {p.Name} is yours. (-{p.BuyPrice} wen)";
        }

        public string SetUse(Property p, PropertyUse use, int day)
        {
            // Usable is decided on Property. For the lot, AddBuildProgress sets Built when the
            // cottage is finished.
            if (!p.Usable) return "You can't use it yet.";
            // Only a Lot is barred from becoming a shop. Subletting further below requires
            // ownership.
            if (use == PropertyUse.Shop && p.Kind == PropertyKind.Lot) return "A cottage is no place for a shop.";
            if (use == PropertyUse.RentedOut && p.Tenure != Tenure.Owned) return "Your lease doesn't allow subletting.";
            p.Use = use;
            // Leaving shop use moves all shelf stock back to the warehouse. It also idles every
            // clerk and guard posted to this property, so none stay behind at a shop that no
            // longer exists. Setting Shop again leaves the shelf untouched.
            if (use != PropertyUse.Shop) ReturnShelf(p);
            if (use != PropertyUse.Shop)
                foreach (var x in Workers)
                    if ((x.Job == WorkerJob.ShopClerk || x.Job == WorkerJob.ShopGuard) && x.AssignedTo == p.Id)
                    { x.Job = WorkerJob.Idle; x.AssignedTo = null; }
            switch (use)
            {
                case PropertyUse.Home: return $"You make the {p.Name} your home. You can sleep there safely.";
                case PropertyUse.Shop: return $"You open a shop in the {p.Name}. Fill the shelves, set your prices and put a clerk behind the counter.";
                case PropertyUse.RentedOut: return $"You let the {p.Name} to a tenant for {p.TenantRent} wen a season.";
                default: return $"The {p.Name} stands empty.";
            }
        }

        public string StartBuilding(Property p, Wallet w, int day)
        {
            // Returns null for anything that is not an unbuilt lot, so callers can ignore this
            // action there.
            if (p.Kind != PropertyKind.Lot || p.Built) return null;
            if (p.Tenure != Tenure.Owned) return "Buy the lot first.";
            if (p.UnderConstruction) return "The work is already under way.";
            if (!w.TrySpend(Balance.CottageMaterials)) return $"Timber, tiles and lime will cost {Balance.CottageMaterials} wen.";
            // Progress starts at zero. It grows through HelpBuild and through the builders in
            // ProcessDay, both of which go through AddBuildProgress.
            p.UnderConstruction = true;
            p.BuildProgress = 0;
            AddLog(day, $"Started building a cottage on the {p.Name} ({Balance.CottageMaterials} wen of materials).");
            return $"Timber and tiles are delivered. (-{Balance.CottageMaterials} wen) Assign builders, or lend a hand yourself.";
        }

        public string HelpBuild(Property p, int day)
        {
            if (!p.UnderConstruction) return null;
            // Allows one stint per day. HelpBuildDay is shared by all sites.
            if (HelpBuildDay == day) return "You've already worked on the site today.";
            HelpBuildDay = day;
            // AddBuildProgress returns null until the work is complete, so the ?? falls back to
            // the progress message.
            return AddBuildProgress(p, Balance.PlayerBuildRate, day) ?? $"You haul timber and mix lime. ({BuildPercent(p)}% done)";
        }

        /// <summary>
        /// Shows progress as a percentage capped at 100. For example, 3 units out of a CottageWork
        /// of 10 shows 30.
        /// </summary>
        public static int BuildPercent(Property p) => (int)(100f * Math.Min(1f, p.BuildProgress / Balance.CottageWork));

        /// <summary>
        /// Adds work and, once the total reaches CottageWork, finishes the building. The finished
        /// property is always renamed "East cottage". Every worker whose job is Builder is idled,
        /// not only those on this site.
        /// </summary>
        private string AddBuildProgress(Property p, float amount, int day)
        {
            p.BuildProgress += amount;
            if (p.BuildProgress < Balance.CottageWork) return null;
            p.UnderConstruction = false;
            p.Built = true;
            p.Use = PropertyUse.Vacant;
            p.Name = "East cottage";
            foreach (var x in Workers)
                if (x.Job == WorkerJob.Builder) x.Job = WorkerJob.Idle;
            AddLog(day, "The cottage is finished.");
            return "The last roof tile is set. Your cottage is finished!";
        }

        // ---------------- workers ----------------

        public string Hire(Worker offer, Wallet w, int day)
        {
            // The duplicate and capacity checks come before the fee, so a refused hire costs
            // nothing. Workers.Count >= MaxWorkers blocks the next hire.
            if (WorkerFor(offer.NpcId) != null) return $"{offer.Name} already works for you.";
            if (Workers.Count >= Balance.MaxWorkers) return "You can't manage more people than this yet.";
            if (!w.TrySpend(Balance.BrokerFee)) return $"The broker's fee is {Balance.BrokerFee} wen.";
            offer.Job = WorkerJob.Idle;
            Workers.Add(offer);
            AddLog(day, $"Hired {offer.Name} at {offer.Wage} wen a day.");
            Social("hired", offer.NpcId, offer.Name, $"hired me at {offer.Wage} wen a day", 12f, true);
            return $"{offer.Name} bows. \"I'll serve you well, master.\" (-{Balance.BrokerFee} wen broker's fee)";
        }

        /// <summary>Hiring face to face: the wage is agreed in conversation and there is no broker's fee.</summary>
        public string HireDirect(Worker offer, int day)
        {
            if (WorkerFor(offer.NpcId) != null) return $"{offer.Name} already works for you.";
            if (Workers.Count >= Balance.MaxWorkers) return "You can't manage more people than this yet.";
            offer.Job = WorkerJob.Idle;
            // A direct hire raises loyalty by 0.05, capped at 1. This makes the worker slightly
            // less likely to steal, since every theft roll scales with (1.5 - Loyalty).
            offer.Loyalty = Math.Min(1f, offer.Loyalty + 0.05f);   // hired by name, not off the books
            Workers.Add(offer);
            AddLog(day, $"Hired {offer.Name} at {offer.Wage} wen a day (agreed face to face).");
            Social("hired", offer.NpcId, offer.Name, $"hired me at {offer.Wage} wen a day, asking me in person", 14f, true);
            return $"{offer.Name} now works for you at {offer.Wage} wen a day. When you finish talking, choose what they'll do.";
        }

        /// <summary>
        /// Removes the worker without checking that they were employed. The social weight is milder
        /// (-6 rather than -14) when an audit has already found theft by this worker.
        /// </summary>
        public string Dismiss(Worker wk, int day)
        {
            Workers.Remove(wk);
            AddLog(day, $"Dismissed {wk.Name}.");
            Social("dismissed", wk.NpcId, wk.Name, wk.StolenFound > 0 ? "dismissed me after the audit" : "dismissed me from work for no fault of mine", wk.StolenFound > 0 ? -6f : -14f, true);
            return $"You let {wk.Name} go.";
        }

        /// <summary>Put them on a job. Shop jobs need a shop; builders need a building; farmers need land.</summary>
        public string Assign(Worker wk, WorkerJob job, string shopId = null)
        {
            // When no shopId is given, the first shop without someone else in this role is chosen.
            // When a shopId is given, that shop must really be a shop.
            if (job == WorkerJob.ShopClerk || job == WorkerJob.ShopGuard)
            {
                var shop = shopId != null ? Prop(shopId) : Properties.Find(p => IsShop(p) && StaffAt(p, job, wk) == null);
                if (shop == null || !IsShop(shop)) return "You have no shop that needs one. Open a shop in a shophouse first.";
                // Only one clerk and one guard per shop. Whoever already holds the post is sent
                // back to Idle with no assignment.
                var previous = StaffAt(shop, job, wk);
                if (previous != null) { previous.Job = WorkerJob.Idle; previous.AssignedTo = null; }
                wk.Job = job;
                wk.AssignedTo = shop.Id;
                if (job != WorkerJob.ShopClerk)
                    return $"{wk.Name} will guard the {shop.Name} day and night." + (previous != null ? $" {previous.Name} waits for new orders." : "");
                return $"{wk.Name} will mind the counter at the {shop.Name}." + (previous != null ? $" {previous.Name} waits for new orders." : "");
            }
            if (job == WorkerJob.Fisher)
            {
                // AssignedTo doubles as the fisher's destination: a shop Id, FishToInn, or null
                // for the warehouse. A named shop must currently be a shop.
                Property shop = shopId != null && shopId != FishToInn ? Prop(shopId) : null;
                if (shopId != null && shopId != FishToInn && !IsShop(shop)) return "That isn't one of your shops.";
                wk.Job = job;
                wk.AssignedTo = shopId;   // a shop id, FishToInn, or null = bring it to your stores
                string netHome = shop != null ? $"and hang the catch on the shelves of the {shop.Name}" : shopId == FishToInn ? $"and sell the catch to the inn kitchen ({OddJobs.FishPrice} wen a carp, straight into your purse)" : "and bring the catch home to your stores";
                return $"{wk.Name} takes a rod down to the jetty. They'll fish from {FisherStart:00}:00 to {FisherEnd:00}:00 {netHome}. About {wk.FishPerDay(Season.Spring)} carp on a spring day; fewer in winter.";
            }
            // Builders and farmhands are accepted only when there is work for them. Otherwise the
            // worker's job stays unchanged.
            if (job == WorkerJob.Builder && !Properties.Exists(p => p.UnderConstruction))
                return "There's nothing being built.";
            if (job == WorkerJob.Farmhand && !Plots.Exists(p => p.Tenure != Tenure.None))
                return "You hold no fields to farm.";
            // Every other job clears AssignedTo, so a worker moved off a shop no longer counts in
            // StaffAt.
            wk.Job = job;
            wk.AssignedTo = null;
            return job switch
            {
                WorkerJob.Idle => $"{wk.Name} waits for orders.",
                WorkerJob.Porter => $"{wk.Name} will carry sacks from the dock to the warehouse, about {wk.PorterSacks} a day. The foreman pays {Balance.HiredSackPay} wen for each sack, straight into your purse.",
                _ => $"{wk.Name} will work as your {wk.JobLabel}."
            };
        }

        /// <summary>
        /// Accepts null and returns false. A property counts as a shop only when it is usable and
        /// its use is Shop.
        /// </summary>
        public static bool IsShop(Property p) => p != null && p.Usable && p.Use == PropertyUse.Shop;
        /// <summary>
        /// except lets Assign look for the current holder of a post while ignoring the worker who
        /// is being moved into it.
        /// </summary>
        public Worker StaffAt(Property p, WorkerJob job, Worker except = null) => Workers.Find(x => x != except && x.Job == job && x.AssignedTo == p.Id);

        /// <summary>
        /// Each worker with undiscovered theft is caught with probability AuditDetectChance. The
        /// amount then moves from StolenUnnoticed to StolenFound, which Dismiss reads. Workers who
        /// are not caught keep their hidden total for the next audit.
        /// </summary>
        public List<string> Audit(Random rng, int day)
        {
            var report = new List<string>();
            foreach (var w in Workers)
            {
                if (w.StolenUnnoticed <= 0 || rng.NextDouble() > Balance.AuditDetectChance) continue;
                report.Add($"About {w.StolenUnnoticed} wen's worth went missing while {w.Name} was handling it.");
                w.StolenFound += w.StolenUnnoticed;
                w.StolenUnnoticed = 0;
            }
            if (report.Count > 0) foreach (var r in report) AddLog(day, "Audit: " + r);
            return report;
        }

        // ---------------- warehouse stock ----------------

        public string BuyGoods(Good g, int n, int unitPrice, Wallet w)
        {
            int cost = unitPrice * n;
            // If the wallet cannot cover the full cost, nothing is added to stores.
            if (!w.TrySpend(cost)) return $"{Market.Qty(g, n)} costs {cost} wen. You can't afford it.";
            Goods.Add(g, n);
            return $"Bought {Market.Qty(g, n)}. (-{cost} wen)";
        }

        public string SellGoods(Good g, int n, int unitPrice, Wallet w)
        {
            // Sales are clamped to what is in stores, so asking for more sells everything. A zero
            // or negative request ends with the nothing-to-sell message.
            n = Math.Min(n, Goods.Get(g));
            if (n <= 0) return "You have no " + Market.Name(g) + " to sell.";
            Goods.Add(g, -n);
            w.Earn(unitPrice * n);
            return $"Sold {Market.Qty(g, n)}. (+{unitPrice * n} wen)";
        }

        /// <summary>
        /// The retail price is the market price times a markup, with a separate markup for fish,
        /// rounded and at least 1. ServeHour measures shop prices and customer budgets against it.
        /// </summary>
        public int FairPrice(Good g, Season s) => Math.Max(1, (int)Math.Round(Market.Price(g, s) * (g == Good.Fish ? Balance.FishRetailMarkup : Balance.RetailMarkup)));

        public string SetPrice(Property p, Good g, int price)
        {
            // Prices are clamped to 1..9999, so a price can never be cleared back to zero here.
            // Null means there is no message to show.
            p.Prices[(int)g] = Math.Clamp(price, 1, 9999);
            return null;
        }

        public string Shelve(Property p, Good g, int n, Season s)
        {
            // A positive n moves goods from stores to the shelf. Zero or negative n moves -n back.
            // With n = 0, the amount comes out as 0 and the "no ... on the shelves" message is
            // returned.
            if (!IsShop(p)) return "This isn't a shop.";
            if (n > 0)
            {
                n = Math.Min(n, Goods.Get(g));
                if (n <= 0) return "You have no " + Market.Name(g) + " in your stores.";
                Goods.Add(g, -n);
                p.Shelf.Add(g, n);
                // The first stocking of an unpriced good gives it the fair price for the current
                // season.
                if (p.PriceOf(g) <= 0) p.Prices[(int)g] = FairPrice(g, s);
                if (g == Good.Fish) return $"You hang {Market.Qty(g, n)} on a string by the counter. Sell them before tomorrow night or they'll stink.";
                return $"You put {Market.Qty(g, n)} on the shelves.";
            }
            n = Math.Min(-n, p.Shelf.Get(g));
            if (n <= 0) return "There's no " + Market.Name(g) + " on the shelves.";
            p.Shelf.Add(g, -n);
            Goods.Add(g, n);
            return $"You take {Market.Qty(g, n)} back into your stores.";
        }

        public string OrderStock(Property p, Good g, int n, Season s, Wallet w)
        {
            if (!IsShop(p)) return "This isn't a shop.";
            // Wholesale orders go straight onto the shelf and never pass through the warehouse.
            // Fish cannot be ordered this way.
            if (!Market.Wholesale(g)) return "The wholesaler doesn't deal in fish. Catch them yourself, or send a worker to the jetty.";
            int cost = Market.BuyPrice(g, s) * n;
            if (!w.TrySpend(cost)) return $"{Market.Qty(g, n)} costs {cost} wen from the wholesaler. You can't afford it.";
            p.Shelf.Add(g, n);
            if (p.PriceOf(g) <= 0) p.Prices[(int)g] = FairPrice(g, s);
            return $"The wholesaler's boy delivers {Market.Qty(g, n)}. (-{cost} wen)";
        }

        public string ShelveBasket(Property p, int day, Season s)
        {
            if (!IsShop(p)) return "This isn't a shop.";
            // Spoil runs first, so a basket that has already gone off is emptied before shelving.
            // Jobs.FishDay then dates the fresh catch.
            OddJobs.Spoil(Jobs, day);
            int n = Jobs.Fish;
            if (n <= 0) return "Your basket is empty.";
            Jobs.Fish = 0;
            p.Shelf.Add(Good.Fish, n);
            // FishDay only moves forward. Because one date governs all fish, older fish in stores
            // also get the later deadline.
            FishDay = Math.Max(FishDay, Jobs.FishDay);
            if (p.PriceOf(Good.Fish) <= 0) p.Prices[(int)Good.Fish] = FairPrice(Good.Fish, s);
            return $"You hang {Market.Qty(Good.Fish, n)} from your basket by the counter. Sell them before tomorrow night or they'll stink.";
        }

        /// <summary>Fish only keep overnight: at the end of day N, anything caught on day N-1 (or earlier) is sour.</summary>
        public string SpoilFish(int day)
        {
            // Fish keep through the day after they were caught. With FishDay 10, day 11 keeps
            // everything and day 12 throws out everything.
            if (day <= FishDay + 1) return null;
            int lost = Goods.Fish;
            Goods.Fish = 0;
            // Fish on every shelf go as well, including properties that are no longer shops.
            // Properties with a null shelf are skipped.
            foreach (var p in Properties) { lost += p.Shelf?.Fish ?? 0; if (p.Shelf != null) p.Shelf.Fish = 0; }
            if (lost <= 0) return null;
            return $"{lost} carp in your stores and on your shelves went off. You throw them to the cats.";
        }

        // ---------------- shops ----------------

        public struct ShopVisit { public Good Good; public int Qty; public int Price; public int MaxPay; public bool Bought, Empty; public string Customer; }

        /// <summary>Simulate one hour of a tended shop. Returns a visit per arrival.</summary>
        public List<ShopVisit> ServeHour(Property p, float salesmanship, Season s, Random rng)
        {
            // A property that is not a shop gets no visitors, and the empty list is returned.
            var visits = new List<ShopVisit>();
            if (!IsShop(p)) return visits;
            // Footfall depends on stock and fair pricing.
            float priceRatio = 0f; int priced = 0;
            // Averages price over fair price across the shop goods that are both stocked and
            // priced.
            foreach (var g in Market.ShopGoods)
                if (p.Shelf.Get(g) > 0 && p.PriceOf(g) > 0) { priceRatio += p.PriceOf(g) / (float)FairPrice(g, s); priced++; }
            // An average ratio of 1 gives a factor of 1. A ratio of 1.25 gives 1 + 1.2 × (-0.25) =
            // 0.7, and a ratio of 0.5 gives 1.6. The factor is clamped to 0.4..1.8, and a shop
            // with nothing priced and stocked gets 0.5.
            float priceFactor = priced == 0 ? 0.5f : Math.Clamp(1f + 1.2f * (1f - priceRatio / priced), 0.4f, 1.8f);
            float hourProb = (Balance.ShopCustomerChance + 0.15f * salesmanship) * priceFactor;
            // Each slot is an independent chance of one customer arriving, so an hour can bring
            // anywhere from zero customers up to ShopCustomerSlots.
            for (int i = 0; i < Balance.ShopCustomerSlots; i++)
            {
                if (rng.NextDouble() >= hourProb) continue;
                Good want = WantedGood(s, rng);
                // Nobody comes in for fish when there's none on the string.
                while (want == Good.Fish && p.Shelf.Fish <= 0) want = WantedGood(s, rng);
                int fair = FairPrice(want, s);
                // What they'll pay scatters around the fair price.
                double spread = (rng.NextDouble() + rng.NextDouble()) / 2;
                int maxPay = (int)Math.Round(fair * (0.7 + 0.6 * spread) * (1f + 0.1f * salesmanship));
                // Rice buyers want 1 or 2 units. Everyone else wants one. Qty is clamped to what
                // is on the shelf.
                int qty = want == Good.Rice ? 1 + rng.Next(2) : 1;
                var v = new ShopVisit { Good = want, MaxPay = maxPay, Price = p.PriceOf(want) };
                int have = p.Shelf.Get(want);
                // Empty marks a customer who found nothing. An unpriced or overpriced good leaves
                // the visit with Bought false and Empty false.
                if (have <= 0) v.Empty = true;
                else if (v.Price > 0 && v.Price <= maxPay)
                {
                    v.Qty = Math.Min(qty, have);
                    v.Bought = true;
                    p.Shelf.Add(want, -v.Qty);
                    p.SoldToday += v.Qty;
                    p.TakingsToday += v.Qty * v.Price;
                }
                visits.Add(v);
            }
            return visits;
        }

        /// <summary>What a shopper comes in for. Cloth is asked for more often in autumn and winter.</summary>
        private static Good WantedGood(Season s, Random rng)
        {
            // After fish is ruled out, the remainder splits into 48% rice, then tea, then cloth.
            // Cloth gets the top 35% of that remainder in autumn and winter and 22% otherwise. In
            // spring the overall odds are fish 14%, rice about 41%, tea about 26% and cloth about
            // 19%.
            double clothShare = (s == Season.Winter || s == Season.Autumn) ? 0.35 : 0.22;  // cloth's share once fish is ruled out
            double r = rng.NextDouble();
            if (r < 0.14) return Good.Fish;                                 // hungry for fish, any season
            // Rescales the remaining range to 0..1 so the shares that follow apply to non-fish
            // customers.
            r = (r - 0.14) / 0.86;
            if (r < 0.48) return Good.Rice;                                 // rice is the town's bread
            return r < 1 - clothShare ? Good.Tea : Good.Cloth;
        }

        /// <summary>Carry sacks from the dock to the warehouse for an hour, within the day's cap. Returns sacks fetched.</summary>
        public int PorterHour(Worker wk, int day, Random rng, Wallet w, int alreadyCarried = 0)
        {
            // Returns 0 for anyone who is not currently a porter.
            if (wk == null || wk.Job != WorkerJob.Porter) return 0;
            // Workers with lower Diligence are more likely to have their hourly rate halved.
            float exact = Ancient.Core.Balance.PorterSacksPerHour(wk.Skill);
            if (rng.NextDouble() < (1 - wk.Diligence) * 0.30f) exact *= 0.5f;                       // the odd unlucky spell
            // Keeps the fractional part of the rate as a chance of one extra sack. A rate of 2.4
            // gives 2 sacks, plus a 40% chance of a third.
            int wanted = (int)exact + (rng.NextDouble() < exact - (int)exact ? 1 : 0);
            int got = 0;
            // alreadyCarried is subtracted from this hour's target. A result of zero or less means
            // no attempt is made.
            wanted -= alreadyCarried;
            // PorterSack returns -1 when the dock cap is reached, so those sacks are not counted.
            // A sack whose pay was pocketed returns 0 and still counts as fetched.
            for (int i = 0; i < wanted; i++) if (PorterSack(wk, day, rng, w) >= 0) got++;
            return got;
        }

        /// <summary>Carry one sack (2 wen) for the dock foreman.</summary>
        public int PorterSack(Worker wk, int day, Random rng, Wallet w)
        {
            if (wk == null || wk.Job != WorkerJob.Porter) return -1;
            // A new day resets the shared dock count before the cap is checked.
            if (DockDay != day) { DockDay = day; DockSacksTaken = 0; }
            if (DockSacksTaken >= Balance.DockSacksPerDay) return -1;
            // Each worker's own tally also resets per day. PorterDaySummary reads it.
            if (wk.TallyDay != day) { wk.TallyDay = day; wk.SacksToday = wk.PayToday = 0; }
            DockSacksTaken++;
            wk.SacksToday++;
            int wage = Balance.HiredSackPay;
            // The theft chance here is a sixth of the daily Steals formula. With Honesty 0.5 and
            // Loyalty 0.5 it is TheftChance / 12. A pocketed sack still counts toward the dock cap
            // and SacksToday.
            if (rng.NextDouble() < (1 - wk.Honesty) * Balance.TheftChance * (1.5f - wk.Loyalty) / 6f)
            { wk.StolenUnnoticed += wage; return 0; }            // pockets the pay for this sack
            wk.PayToday += wage;
            w?.Earn(wage);
            return wage;
        }

        /// <summary>
        /// The hour window is half-open: it includes FisherStart and excludes FisherEnd.
        /// </summary>
        public static bool FisherHours(int hour) => hour >= FisherStart && hour < FisherEnd;

        /// <summary>One hour of fishing from the jetty. Returns the number of carp caught.</summary>
        public int FisherHour(Worker wk, int day, int hour, Ancient.Core.Season season, Random rng, Wallet w)
        {
            if (wk == null || wk.Job != WorkerJob.Fisher || !FisherHours(hour)) return 0;
            // Tallies reset on the first fishing hour of each day.
            if (wk.FishTallyDay != day) { wk.FishTallyDay = day; wk.FishToday = wk.FishPayToday = 0; }
            // FisherKnack scales the bite chance from 0.7 at skill 0 to 1.3 at skill 1, and the
            // result is capped at 0.95.
            double bite = Math.Min(0.95, OddJobs.BiteChance(season, hour) * FisherKnack(wk.Skill));
            int casts = rng.NextDouble() < (1 - wk.Diligence) * 0.3f ? 1 : 3;   // a lazy fisher only tries once an hour
            int caught = 0;
            for (int i = 0; i < casts; i++) if (rng.NextDouble() < bite) caught++;
            if (caught == 0) return 0;
            // A dishonest fisher pockets a carp now and then.
            int kept = rng.NextDouble() < (1 - wk.Honesty) * Balance.TheftChance * (1.5f - wk.Loyalty) / 3 ? 1 : 0;
            if (kept > 0) wk.StolenUnnoticed += 3;
            // FishToday counts only carp handed over. If the single catch was kept back, the call
            // still returns the caught count with nothing delivered.
            int handed = caught - kept;
            wk.FishToday += handed;
            if (handed <= 0) return caught;
            var shop = wk.AssignedTo != null && wk.AssignedTo != FishToInn ? Prop(wk.AssignedTo) : null;
            if (wk.AssignedTo == FishToInn)
            {
                // The inn takes at most InnFishPerDay carp per day across all fishers. The price
                // depends on the hour through FishSalePrice.
                if (InnFishDay != day) { InnFishDay = day; InnFishTaken = 0; }
                int sold = Math.Min(handed, Balance.InnFishPerDay - InnFishTaken);
                InnFishTaken += sold;
                int earned = sold * OddJobs.FishSalePrice(hour);
                wk.FishPayToday += earned;
                w?.Earn(earned);
                handed -= sold;     // kitchen's full: the rest goes where it always goes
                if (handed <= 0) return caught;
            }
            // A shop assignment is honoured only while the property is still a shop. Otherwise the
            // catch goes to the warehouse.
            if (shop != null && IsShop(shop)) { shop.Shelf.Add(Good.Fish, handed); if (shop.PriceOf(Good.Fish) <= 0) shop.Prices[(int)Good.Fish] = FairPrice(Good.Fish, season); }
            else Goods.Add(Good.Fish, handed);
            // Any catch that lands in stores or on a shelf dates all fish to today for SpoilFish.
            FishDay = day;
            return caught;
        }

        public string FisherDaySummary(Worker wk, int day)
        {
            // Returns null when the worker caught nothing today or did not fish today.
            if (wk.FishTallyDay != day || wk.FishToday <= 0) return null;
            string where = wk.AssignedTo == FishToInn
                ? $"sold to the inn kitchen for {wk.FishPayToday} wen{(InnFishDay == day && InnFishTaken >= Balance.InnFishPerDay ? " (the kitchen was full; the rest went to your stores)" : "")}"
                : (wk.AssignedTo != null && Prop(wk.AssignedTo) is { } shopRef) ? $"hung on the shelves of the {shopRef.Name}" : "brought home to your stores";
            return $"{wk.Name} caught {wk.FishToday} carp today, {where} (wage {wk.Wage}).";
        }

        /// <summary>More work waiting at the docks?</summary>
        public bool DockWorkLeft(int day) => DockDay != day || DockSacksTaken < Balance.DockSacksPerDay;
        /// <summary>
        /// Returns null when the porter carried nothing today, so quiet porters produce no line.
        /// </summary>
        public string PorterDaySummary(Worker wk, int day)
        {
            if (wk.TallyDay != day || wk.SacksToday <= 0) return null;
            return $"{wk.Name} carried {wk.SacksToday} sack{(wk.SacksToday == 1 ? "" : "s")} at the docks today and earned you {wk.PayToday} wen (wage {wk.Wage}).";
        }

        /// <summary>
        /// Keeps the latest 14 lines per shop.
        /// </summary>
        public void AddShopLog(Property p, string line)
        {
            p.ShopLog.Add(line);
            if (p.ShopLog.Count > 14) p.ShopLog.RemoveAt(0);
        }

        // ---------------- the day rolls over ----------------

        public List<string> ProcessDay(int day, Season season, Wallet w, Random rng)
        {
            // Say both reports a line and logs it. The few report.Add calls below put a line in
            // the report without adding it to the estate log.
            var report = new List<string>();
            void Say(string line) { report.Add(line); AddLog(day, line); }

            // Harvests only the first ripe held plot, in list order, so each attending farmhand
            // reaps at most one field per day.
            void HarvestFor(Worker wk)
            {
                foreach (var plot in Plots)
                {
                    if (plot.Tenure == Tenure.None || plot.Stage != CropStage.Ripe) continue;
                    int yield = YieldFor(plot.DaysTended, plot.DaysGrown);
                    // Skims 1–3 dan but always leaves at least 1. A yield of 1 cannot be skimmed.
                    // The theft is valued at today's rice price.
                    int skim = Steals(wk) ? Math.Min(yield - 1, 1 + rng.Next(3)) : 0;   // can't skim a harvest to nothing
                    if (skim > 0) wk.StolenUnnoticed += skim * Market.Price(Good.Rice, season);
                    Goods.Add(Good.Rice, yield - skim);
                    plot.Stage = CropStage.Fallow;
                    plot.DaysGrown = plot.DaysTended = 0;
                    Say($"{wk.Name} harvested {plot.Name}: {yield - skim} dan of rice.");
                    return;
                }
            }
            // One trip with the materials cart "goes missing" instead of arriving. Returns the fraction delivered.
            float StealMaterials(Worker wk)
            {
                // When the builder steals, the day's build contribution is halved and 15–34 wen of
                // theft is recorded.
                if (!Steals(wk)) return 1f;
                wk.StolenUnnoticed += 15 + rng.Next(20);
                return 0.5f;
            }
            // This is the full daily theft chance. With Honesty 0.8 and Loyalty 1, it is 0.2 ×
            // TheftChance × 0.5 = 0.1 × TheftChance.
            bool Steals(Worker wk) => rng.NextDouble() < (1 - wk.Honesty) * Balance.TheftChance * (1.5f - wk.Loyalty);

            // Pay the wages; people who are owed too much or too long leave.
            foreach (var wk in Workers.ToArray())
            {
                // The loop runs over a copy of Workers, so Workers.Remove below does not break the
                // enumeration. Wages are paid one by one in list order, so when money runs short,
                // workers later in the list go unpaid.
                wk.DaysEmployed++;
                if (w.TrySpend(wk.Wage))
                { wk.UnpaidDays = 0; wk.Loyalty = Math.Min(1f, wk.Loyalty + 0.02f); }
                else
                {
                    wk.UnpaidDays++;
                    wk.Loyalty -= 0.15f;
                    Say($"You couldn't pay {wk.Name}'s wage ({wk.Wage} wen).");
                    Social("unpaid", wk.NpcId, wk.Name, "failed to pay my wage", -6);
                    // A worker quits after UnpaidDaysBeforeQuit missed wages in a row, or sooner
                    // if repeated 0.15 loyalty losses drive loyalty to zero.
                    if (wk.UnpaidDays >= Balance.UnpaidDaysBeforeQuit || wk.Loyalty <= 0)
                    {
                        Workers.Remove(wk);
                        Say($"{wk.Name} has quit, cursing your name.");
                        Social("quit", wk.NpcId, wk.Name, "left me unpaid until I quit", -18, true);
                    }
                }
            }

            // Perishables first: any fish that survived yesterday's night turn sour now.
            string spoiled = SpoilFish(day);
            if (spoiled != null) Say(spoiled);

            // Work.
            int spareHands = 0;
            // Attendance ranges from 55% at Diligence 0 to 100% at Diligence 1. Absent farmhands
            // add no tending capacity.
            foreach (var wk in Workers)
            {
                if (rng.NextDouble() >= 0.55 + 0.45 * wk.Diligence) continue;      // someone either showed up or didn't
                switch (wk.Job)
                {
                    case WorkerJob.Porter: break;     // paid sack by sack at the docks
                    case WorkerJob.ShopGuard: break;   // they mind the shop by night; see below
                    case WorkerJob.Fisher: break;     // down at the jetty from FisherStart to FisherEnd
                    // Farm capacity is used later in the tending step. The harvest happens now.
                    case WorkerJob.Farmhand: spareHands += wk.FarmCapacity; HarvestFor(wk); break;
                    case WorkerJob.Builder:
                        // Builders work on the first site under construction. A finishing note
                        // goes to the report only.
                        var site = Properties.Find(p => p.UnderConstruction);
                        if (site != null) { var note = AddBuildProgress(site, wk.BuildRate * StealMaterials(wk), day); if (note != null) report.Add(note); }
                        break;
                }
            }

            // Shop takings. A clerk might slip a coin or two into their own pocket; a guard on the premises makes
            // that less likely. It only comes to light in an audit.
            foreach (var p in Properties)
            {
                // A shop with nothing in the till and no sales just has its daily counters
                // cleared.
                if (p.Till <= 0 && p.SoldToday == 0) { p.TakingsToday = p.SoldToday = 0; continue; }
                var clerk = StaffAt(p, WorkerJob.ShopClerk);
                // The payout comes from Till. TakingsToday and SoldToday are only reset, apart
                // from SoldToday appearing in the message.
                int rung = p.Till; int pocket = 0;
                // A clerk steals only if Steals succeeds. With a guard present, the theft also
                // needs a 40% roll to pass. The pocket is 15–35% of the till, truncated, so a till
                // of 100 loses 15 to 35 wen.
                if (clerk != null && rung > 0 && Steals(clerk) && (StaffAt(p, WorkerJob.ShopGuard) == null || rng.NextDouble() < 0.4))
                { pocket = (int)(rung * (0.15 + rng.NextDouble() * 0.2)); clerk.StolenUnnoticed += pocket; }
                if (rung > 0) { w.Earn(rung - pocket); Say($"{clerk?.Name ?? "Your shop"} sold {p.SoldToday} goods at the {p.Name}: +{rung - pocket} wen."); }
                p.Till = 0; p.TakingsToday = p.SoldToday = 0;
            }

            // The dark hours: anything sitting in unattended shops.
            foreach (var p in Properties)
            {
                // Only shops with something on the shelf are at risk, each with ShopBurglaryChance
                // per night.
                if (!IsShop(p) || p.Shelf.Total == 0 || rng.NextDouble() >= Balance.ShopBurglaryChance) continue;
                var guard = StaffAt(p, WorkerJob.ShopGuard);
                // A guard repels the thieves with a chance of 50% at Diligence 0, rising to 95% at
                // Diligence 1.
                if (guard != null && rng.NextDouble() < 0.5 + 0.45 * guard.Diligence)
                    Say($"Thieves tried the shutters of the {p.Name} in the night. {guard.Name} drove them off.");
                else
                {
                    // Thieves take the good with the most units. On a tie, the earlier good in
                    // ShopGoods wins. They take 30–60% of it, rounded up and at least 1, so a
                    // stack of 10 loses 3 to 6.
                    var taken = Good.Rice; int most = -1;
                    foreach (var g in Market.ShopGoods) if (p.Shelf.Get(g) > most) { most = p.Shelf.Get(g); taken = g; }
                    int n = Math.Max(1, (int)Math.Ceiling(most * (0.3 + rng.NextDouble() * 0.3)));
                    p.Shelf.Add(taken, -n);
                    Say($"Thieves broke into the {p.Name} in the night and made off with {Market.Qty(taken, n)}." + (guard != null ? $" {guard.Name} slept through it." : " A guard would have stopped them."));
                }
            }

            // Tending the fields: farmhands cover as many growing fields as they can manage.
            foreach (var p in Plots)
            {
                // Tending capacity is spent in plot order. Plots the player already tended today
                // cost no hands.
                if (spareHands <= 0) break;
                if (p.Tenure == Tenure.None || p.Stage != CropStage.Growing || p.TendedToday) continue;
                p.TendedToday = true;
                spareHands--;
            }
            // Crops.
            foreach (var p in Plots)
            {
                // Only growing plots advance. TendedToday is cleared here, which makes each tend
                // count for exactly one day.
                if (p.Stage != CropStage.Growing) continue;
                p.DaysGrown++;
                if (p.TendedToday) p.DaysTended++;
                p.TendedToday = false;
                // A crop ripens once DaysGrown reaches CropDays, whatever its tending. Tending
                // only changes the yield.
                if (p.DaysGrown >= Balance.CropDays) { p.Stage = CropStage.Ripe; Say($"The rice in {p.Name} is ripe."); }
            }

            // Every 30 days: frost in winter, and the rent falls due.
            if (day % GameClock.DaysPerSeason == 0)
            {
                // On a season's last day, frost is checked before rent. In winter every growing or
                // ripe crop withers even on plots that are then lost for unpaid rent.
                if (season == Season.Winter)
                    foreach (var p in Plots)
                        if (p.Stage == CropStage.Growing || p.Stage == CropStage.Ripe) { p.Stage = CropStage.Withered; Say($"Frost kills the rice in {p.Name}."); }

                foreach (var p in Plots)
                    if (p.Tenure == Tenure.Leased)
                    {
                        // Rent is charged at the full seasonal rate, plot by plot in list order. A
                        // plot that cannot be paid for reverts to its landlord with its crop
                        // wiped.
                        if (w.TrySpend(Balance.PlotLeaseRent)) Say($"Paid {Balance.PlotLeaseRent} wen rent for {p.Name}.");
                        else { p.Tenure = Tenure.None; p.Stage = CropStage.Fallow; p.DaysTended = p.DaysGrown = 0; Say($"You couldn't pay the rent. {p.Landlord} takes back {p.Name}."); Social("rent", -1, p.Landlord, $"couldn't pay the rent on {p.Name}", -8, true); }
                    }
                foreach (var p in Properties)
                    if (p.Tenure == Tenure.Leased)
                    {
                        // An unpaid property lease goes through LoseProperty. Owned properties
                        // that are rented out earn TenantRent instead.
                        if (w.TrySpend(p.LeaseRent)) Say($"Paid {p.LeaseRent} wen rent for the {p.Name}.");
                        else { LoseProperty(p); Say($"You couldn't pay the rent. {p.Landlord} takes back the {p.Name}."); Social("rent", -1, p.Landlord, $"couldn't pay the rent on the {p.Name}", -8, true); }
                    }
                    else if (p.Tenure == Tenure.Owned && p.Use == PropertyUse.RentedOut)
                    {
                        w.Earn(p.TenantRent);
                        Say($"Your tenant pays {p.TenantRent} wen rent for the {p.Name}.");
                    }
            }

            // Mid-season in summer and autumn: tax on what you own.
            if (day % GameClock.DaysPerSeason == 14 && (season == Season.Summer || season == Season.Autumn))
            {
                // On the fourteenth day of each summer and autumn season, tax is charged per owned
                // plot and property. A levy that cannot be paid is added to TaxArrears in full.
                int levy = 0;
                foreach (var p in Plots) if (p.Tenure == Tenure.Owned) levy += Balance.PlotTax;
                foreach (var p in Properties) if (p.Tenure == Tenure.Owned) levy += Balance.PropertyTax;
                if (levy > 0)
                {
                    string seasonName = season == Season.Summer ? "summer" : "autumn";
                    if (w.TrySpend(levy)) Say($"The tax clerk collects the {seasonName} levy: {levy} wen.");
                    else { TaxArrears += levy; Say($"You couldn't pay the {seasonName} levy of {levy} wen. You now owe the county {TaxArrears} wen."); }
                }
            }

            // Markets.
            string rumour = Market.NewDay(rng);
            // The market moves after everything else, so today's trades above use yesterday's
            // prices.
            if (rumour != null) Say(rumour);

            // The trader's arrival goes into the report but not the estate log.
            if (Market.TraderInTown(day))
            {
                Market.StockTrader(day);
                report.Add("A trading junk from the south has tied up at the docks today.");
            }
            return report;
        }

        private void ReturnShelf(Property p)
        {
            // Moves every shop good from the shelf back to the warehouse. A null shelf is skipped.
            if (p.Shelf == null) return;
            foreach (var g in Market.ShopGoods) { Goods.Add(g, p.Shelf.Get(g)); p.Shelf.Add(g, -p.Shelf.Get(g)); }
        }

        /// <summary>
        /// A lost property gives up its stock and its use. Fishers posted there switch to
        /// delivering to the warehouse. Any other worker assigned to it, such as a clerk or guard,
        /// is idled.
        /// </summary>
        public void LoseProperty(Property p)
        {
            ReturnShelf(p);
            p.Tenure = Tenure.None;
            p.Use = PropertyUse.Vacant;
            foreach (var w in Workers) if (w.AssignedTo == p.Id) { if (w.Job == WorkerJob.Fisher) w.AssignedTo = null; else { w.Job = WorkerJob.Idle; w.AssignedTo = null; } }
        }
    }
}
