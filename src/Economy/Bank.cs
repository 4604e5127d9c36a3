/*
 * Runs the counting house for the player, moving coin between a Wallet and a BankAccount through
 * deposits, withdrawals, loans, repayments and pawn tickets; each counter method returns the
 * clerk's reply or a refusal. A loan is secured by a deed key naming a plot or property in the
 * Estate, or by nothing at all. PledgeValue, Pledged and UnsecuredRoom decide how much may be
 * lent. ProcessDay is the once-a-day step: it credits deposit interest, compounds each loan, moves
 * overdue loans up a ladder of reminder, collection and then seizure or default, and drops expired
 * pawn tickets. The BankAccount keeps the deposit, loans and pawns between days.
 */
using System;
using System.Collections.Generic;
using Ancient.Core;
using Ancient.Player;

namespace Ancient.Economy
{
    // ------------------------------------------------------------------
    // The counting house. Deposits earn 0.1% a day; loans are taken against
    // the deed to a field or a building, or on your bare word. Repay in time,
    // or the counting house's men take your bank account and your purse,
    // then the deed that stands as surety -- or, on your word alone, they
    // beat you and strike your name from their books. Pawned goods are the
    // house's once the ticket runs out.
    // ------------------------------------------------------------------

    [Serializable]
    public class Loan
    {
        /// <summary>
        /// Taken from BankAccount.NextId, which pawns also draw on, so no loan shares an id with a
        /// pawn in the same account.
        /// </summary>
        public int Id;
        public int Principal;
        /// <summary>
        /// Fractional balance: ProcessDay compounds it upward and payments reduce it. Because
        /// payments are in rounded-up wen, it can end slightly below zero.
        /// </summary>
        public float Owed;
        /// <summary>
        /// Both are game day numbers, and DueDay is TakenDay plus LoanDays. HasOverdue treats the
        /// loan as overdue only from the day after DueDay.
        /// </summary>
        public int TakenDay, DueDay;
        /// <summary>
        /// How far up the runner's ladder the loan has gone: 0 untouched, 1 reminded, 2 collected
        /// from, 3 seized or defaulted. Each step is set once and never repeats.
        /// </summary>
        public int Stage;
        /// <summary>
        /// A set Pledge has the form plot:&lt;index&gt; or prop:&lt;id&gt;. PledgeName is the
        /// display name fixed when the loan was made.
        /// </summary>
        public string Pledge = "", PledgeName = "";   // "" and "" for a loan on your word alone
        /// <summary>
        /// Rounds up to whole wen after taking off a thousandth, so float noise does not add a wen:
        /// 112.7 gives 113, 100.0004 gives 100.
        /// </summary>
        public int OwedWen => (int)Math.Ceiling(Owed - 1e-3f);
        public bool Secured => !string.IsNullOrEmpty(Pledge);
    }

    [Serializable]
    public class Pawn
    {
        /// <summary>
        /// Drawn from the same NextId counter as loans.
        /// </summary>
        public int Id;
        public Good Good;
        /// <summary>
        /// Lent is the total paid out for the whole quantity, not a per-unit rate. DueDay is the
        /// pawning day plus PawnDays.
        /// </summary>
        public int Qty, Lent, DueDay;
        /// <summary>
        /// Worked example: Lent 25 gives 25 + 34/10 = 25 + 3 = 28.
        /// </summary>
        public int RedeemCost => Lent + (Lent + 9) / 10;   // +10%, rounded up
    }

    [Serializable]
    public class BankAccount
    {
        /// <summary>
        /// Whole wen on account. Repay and Collect also draw on it, as well as Withdraw.
        /// </summary>
        public int Deposit;
        public float InterestCarry;   // fractional wen credited daily
        /// <summary>
        /// Running total of interest credited. Only ProcessDay adds to it.
        /// </summary>
        public int InterestEarned;
        public List<Loan> Loans = new();
        public List<Pawn> Pawns = new();
        /// <summary>
        /// Set when an unsecured default ends at the third stage. It blocks Borrow and reduces
        /// UnsecuredRoom to zero.
        /// </summary>
        public bool Blacklisted;
        public int Defaults;
        /// <summary>
        /// Counts loans cleared on or before their due day. Each one adds 10 wen of unsecured room.
        /// </summary>
        public int LoansRepaid;
        /// <summary>
        /// Incremented for every loan and every pawn, so ids keep rising and are not reused.
        /// </summary>
        public int NextId = 1;

        public int TotalOwed()
        {
            int t = 0;
            // Sums each loan's rounded-up wen, so the total can exceed the sum of the raw Owed
            // values by under a wen per loan.
            foreach (var l in Loans) t += l.OwedWen;
            return t;
        }
        /// <summary>
        /// Returns null when no loan carries that id.
        /// </summary>
        public Loan Loan(int id) => Loans.Find(l => l.Id == id);
        // Each deed is good for one debt at a time.
        public bool Pledged(string pledge) => Loans.Exists(l => l.Pledge == pledge);

        /// <summary>
        /// Strictly past DueDay: a loan on its due day is not yet overdue.
        /// </summary>
        public bool HasOverdue(int day) => Loans.Exists(l => day > l.DueDay);
    }

    // The morning's outcome of the counting house's business.
    public class BankDay
    {
        /// <summary>
        /// Zero unless an unsecured debt is defaulted that morning, in which case it holds
        /// DefaultBeating.
        /// </summary>
        public float Beating;
        public bool Defaulted;
        public bool RepaidByForce;
        /// <summary>
        /// Every message ProcessDay produced this morning; Say writes the same text to the estate
        /// log.
        /// </summary>
        public readonly List<string> Report = new();
    }

    public static class Bank
    {
        public const int OpenHour = 7, CloseHour = 19;            // dawn to dusk
        public const float DepositRatePerDay = 0.001f;            // one thousandth of the account per day
        public const int MinDepositForInterest = 50;              // accounts under 50 wen earn nothing
        public const float LoanRatePerDay = 0.004f;               // compounding daily
        public const int LoanDays = 30;
        public const int UnsecuredBase = 40;
        public const int UnsecuredOffice = 200;       // office holders are good for more
        public const int PawnDays = 20;
        public const int RemindAfter = 1, CollectAfter = 5, SeizeAfter = 10;   // days overdue
        public const float DefaultBeating = 25f;

        // --- the clerk's counter ---------------------------------------

        public static string Deposit(BankAccount a, Wallet w, int n)
        {
            // Zero or negative amounts are refused before the wallet is touched.
            if (n <= 0) return "Nothing to deposit.";
            // The account grows only when the wallet reports it could pay.
            if (!w.TrySpend(n)) return "You don't have that much on you.";
            a.Deposit += n;
            return $"The clerk counts {n} wen onto the scale and writes you a receipt. On account: {a.Deposit} wen.";
        }

        public static string Withdraw(BankAccount a, Wallet w, int n)
        {
            if (n <= 0) return "Nothing to withdraw.";
            // Withdrawal is refused rather than partly paid, so the deposit cannot go below zero
            // here.
            if (a.Deposit < n) return $"Your account only holds {a.Deposit} wen.";
            a.Deposit -= n;
            w.Earn(n);
            return $"The clerk strings {n} wen and hands them over. On account: {a.Deposit} wen.";
        }

        // --- loans -------------------------------------------------------

        // What a deed will stand for: a field or a building, graded by kind.
        public static int PledgeValue(Estate e, string pledge)
        {
            // An empty pledge, meaning a loan on your word, has no deed value.
            if (string.IsNullOrEmpty(pledge)) return 0;
            if (pledge.StartsWith("plot:", StringComparison.Ordinal))
            {
                var p = e.Plot(int.Parse(pledge.Substring(5)));
                // Any owned field is worth a flat 120. A leased or unknown field is worth nothing.
                return p != null && p.Tenure == Tenure.Owned ? 120 : 0;
            }
            if (pledge.StartsWith("prop:", StringComparison.Ordinal))
            {
                var p = e.Prop(pledge.Substring(5));
                // Worth half the purchase price. A built lot also counts its cottage materials:
                // (price + materials) / 2, with integer division rounding down.
                return p != null && p.Tenure == Tenure.Owned ? (p.BuyPrice + (p.Kind == PropertyKind.Lot && p.Built ? Balance.CottageMaterials : 0)) / 2 : 0;
            }
            return 0;
        }

        public static string PledgeName(Estate e, string pledge)
        {
            // Missing plots or properties fall back to a generic name. Any key without either
            // prefix, including the empty string, reads "your word".
            if (pledge.StartsWith("plot:", StringComparison.Ordinal)) return e.Plot(int.Parse(pledge.Substring(5)))?.Name ?? "a field";
            if (pledge.StartsWith("prop:", StringComparison.Ordinal)) return $"the {e.Prop(pledge.Substring(5))?.Name ?? "house"}";
            return "your word";
        }

        // Owned fields and built properties that could secure a loan. Each deed secures
        // one debt, so ones already pledged are left off.
        public static List<(string key, string name, int value)> Pledgeable(BankAccount a, Estate e)
        {
            var list = new List<(string, string, int)>();
            foreach (var p in e.Plots)
            {
                string key = $"plot:{p.Index}";
                // Only owned fields not already standing for a loan are listed.
                if (p.Tenure == Tenure.Owned && !a.Pledged(key)) list.Add((key, p.Name, PledgeValue(e, key)));
            }
            foreach (var p in e.Properties)
            {
                string key = $"prop:{p.Id}";
                // Properties must also be built, so an empty lot is not offered here.
                if (p.Tenure == Tenure.Owned && p.Built && !a.Pledged(key)) list.Add((key, $"the {p.Name}", PledgeValue(e, key)));
            }
            return list;
        }

        // The most a clerk will lend on your word alone: a base, more for office holders,
        // the banker's goodwill and 10 wen per loan repaid on time, less what is already
        // lent unsecured.
        public static int UnsecuredRoom(BankAccount a, bool holdsOffice, float bankerAffinity, int day)
        {
            // Being blacklisted or having any overdue loan leaves no unsecured room at all.
            if (a.Blacklisted || a.HasOverdue(day)) return 0;
            // Worked example: no office, affinity 30 and two loans repaid give 40 + 30 + 20 = 90.
            // Affinity is clamped to 0..60 and truncated.
            int r = UnsecuredBase + (holdsOffice ? UnsecuredOffice : 0)
                  + (int)Math.Clamp(bankerAffinity, 0f, 60f) + a.LoansRepaid * 10;
            // Subtracts each unsecured loan's principal, not what is owed, so accrued interest
            // does not shrink the room. An open 50-wen loan takes 90 down to 40.
            foreach (var l in a.Loans) if (!l.Secured) r -= l.Principal;
            return Math.Max(0, r);
        }

        // A loan on your word is capped by the room given; a secured loan by what the deed is worth.
        public static string Borrow(BankAccount a, Estate e, Wallet w, int day, int amount, string pledge, int unsecuredRoom)
        {
            if (amount <= 0) return "How much?";
            if (a.Blacklisted) return "\"Your name is struck from our books. We don't lend to men who don't pay.\"";
            if (a.HasOverdue(day)) return "\"Settle what you already owe us first.\"";

            if (string.IsNullOrEmpty(pledge))
            {
                // The room is supplied by the caller, computed by UnsecuredRoom, and is not
                // recomputed here.
                if (amount > unsecuredRoom)
                    return unsecuredRoom > 0 ? $"\"On your word alone, {unsecuredRoom} wen at most.\"" : "\"On your word alone? Not another wen.\"";
            }
            else
            {
                // One debt per deed: a deed already standing for a loan cannot back another.
                if (a.Pledged(pledge)) return "That deed is already in our strongbox.";
                int v = PledgeValue(e, pledge);
                // PledgeValue returns 0 for fields or buildings not owned, and for unknown keys.
                if (v <= 0) return "You don't own that.";
                if (amount > v) return $"\"That deed is good for {v} wen, no more.\"";
            }

            // Owed starts equal to the principal, and the loan comes due LoanDays (30) after
            // today.
            var loan = new Loan { Id = a.NextId++, Principal = amount, Owed = amount,
                TakenDay = day, DueDay = day + LoanDays, Pledge = pledge ?? "",
                PledgeName = string.IsNullOrEmpty(pledge) ? "" : PledgeName(e, pledge) };
            a.Loans.Add(loan);
            w.Earn(amount);
            e.AddLog(day, $"Borrowed {amount} wen from the counting house{(loan.Secured ? " against " + loan.PledgeName : "")}. Due day {loan.DueDay + 1}.");
            return $"You put your thumbprint on the contract and take {amount} wen" +
                   $"{(loan.Secured ? ". The deed to " + loan.PledgeName + " goes into their strongbox" : "")}. " +
                   $"Interest 4 wen per thousand a day. Repay within {LoanDays} days.";
        }

        public static string Repay(BankAccount a, Estate e, Wallet w, Loan loan, int amount, int day)
        {
            // Refuses null loans and loans belonging to another account.
            if (loan == null || !a.Loans.Contains(loan)) return "No such loan.";
            // Caps the payment at the rounded-up balance, so an overpayment is trimmed rather than
            // lost.
            amount = Math.Min(amount, loan.OwedWen);
            if (amount <= 0) return "Nothing owed.";
            // The purse and the account together must cover the whole payment, otherwise nothing
            // is taken.
            if (w.Coins + a.Deposit < amount)
                return $"You have {w.Coins} wen on you and {a.Deposit} on account. Not enough.";
            // The purse pays first and the account covers the rest. Owing 113 with 80 coins and 50
            // on account takes 80 from hand and 33 from the account.
            int fromHand = Math.Min(w.Coins, amount);
            w.TrySpend(fromHand);
            a.Deposit -= amount - fromHand;
            // Since amount is the rounded-up figure, Owed can go below zero: 112.3 paid with 113
            // leaves -0.7, and OwedWen reads 0.
            loan.Owed -= amount;
            string how = fromHand == amount ? "" : $" ({amount - fromHand} from your account)";
            if (loan.OwedWen <= 0)
            {
                a.Loans.Remove(loan);
                // Only loans cleared by their due day raise LoansRepaid and, with it, future
                // unsecured room.
                if (day <= loan.DueDay) a.LoansRepaid++;   // paid before the runner came
                e.AddLog(day, $"Repaid the counting house loan of {loan.Principal} wen.");
                return $"You pay {amount} wen{how}. The loan is cleared{(loan.Secured ? " and the deed to " + loan.PledgeName + " is handed back" : "")}.";
            }
            return $"You pay {amount} wen{how}. Still owed: {loan.OwedWen} wen.";
        }

        // --- pawning: goods lent against at half the granary's price ----------

        public static int PawnRate(int granarySellPrice) => Math.Max(1, granarySellPrice / 2);

        public static string PawnGoods(BankAccount a, Estate e, Wallet w, Good g, int qty, int granarySellPrice, int day)
        {
            // Refuses both non-positive quantities and more than the stores hold.
            if (qty <= 0 || e.Goods.Get(g) < qty) return "You don't have that many.";
            int rate = PawnRate(granarySellPrice);
            // Worked example: a granary price of 7 gives a rate of 3, so 5 units lend 15 wen and
            // redeem for 17.
            int lent = qty * rate;
            // The goods leave the stores now. Only Redeem puts them back.
            e.Goods.Add(g, -qty);
            var p = new Pawn { Id = a.NextId++, Good = g, Qty = qty, Lent = lent, DueDay = day + PawnDays };
            a.Pawns.Add(p);
            w.Earn(lent);
            return $"The pawn clerk weighs your {Market.Name(g)} and writes a ticket: {lent} wen. " +
                   $"Redeem it for {p.RedeemCost} wen within {PawnDays} days.";
        }

        public static string Redeem(BankAccount a, Estate e, Wallet w, Pawn p)
        {
            if (p == null || !a.Pawns.Contains(p)) return "No such ticket.";
            // The redeem cost comes from the purse alone, never from the account.
            if (!w.TrySpend(p.RedeemCost)) return $"Redeeming that ticket costs {p.RedeemCost} wen.";
            a.Pawns.Remove(p);
            e.Goods.Add(p.Good, p.Qty);
            return $"You hand over the ticket and {p.RedeemCost} wen. Your {Market.Name(p.Good)} is back in your stores.";
        }

        // --- morning: interest, the runner's ladder, forcing the issue ----

        public static BankDay ProcessDay(BankAccount a, Estate e, Wallet w, int day)
        {
            var r = new BankDay();
            // Each message goes both to the morning report and to the estate log.
            void Say(string s) { r.Report.Add(s); e.AddLog(day, s); }

            // Deposits under 50 earn nothing, and the carry is left as it stands.
            if (a.Deposit >= MinDepositForInterest)
            {
                // A 50-wen account adds 0.05 a day, so its first wen is credited after 20 days.
                // The carry keeps the remainder.
                a.InterestCarry += a.Deposit * DepositRatePerDay;
                int credited = (int)a.InterestCarry;
                if (credited > 0)
                {
                    a.Deposit += credited;
                    a.InterestEarned += credited;
                    a.InterestCarry -= credited;
                }
            }

            // Iterates over a copy because loans are removed inside the loop.
            foreach (var loan in a.Loans.ToArray())
            {
                // Compounds before the overdue checks, and keeps compounding after the due day.
                // 100 wen grows to about 112.7 over 30 days.
                loan.Owed += loan.Owed * LoanRatePerDay;
                // Zero or negative until the day after DueDay.
                int over = day - loan.DueDay;
                // The Stage guards make each step fire once. If a call lands several days late,
                // more than one step can fire in the same call, in this order.
                if (over >= RemindAfter && loan.Stage < 1)
                {
                    loan.Stage = 1;
                    Say($"A runner from the counting house: your loan of {loan.Principal} wen was due. {loan.OwedWen} wen, and it grows every day.");
                }
                if (over >= CollectAfter && loan.Stage < 2)
                {
                    loan.Stage = 2;
                    // Collect takes the rounded-up balance from the account, then the purse.
                    int taken = Collect(a, w, loan);
                    if (taken > 0) Say($"The counting house's men empty {taken} wen from your account and purse against your debt.");
                    if (loan.OwedWen <= 0)
                    {
                        // The loan is removed and continue skips the seizure check for it.
                        a.Loans.Remove(loan);   // settled before the seizure, so nothing is taken
                        r.RepaidByForce = true;
                        Say("The debt is settled, by force.");
                        continue;
                    }
                    else Say($"Still owed: {loan.OwedWen} wen. In {SeizeAfter - CollectAfter} days they come for {(loan.Secured ? "the deed to " + loan.PledgeName : "you")}.");
                }
                if (over >= SeizeAfter && loan.Stage < 3)
                {
                    loan.Stage = 3;
                    int taken = Collect(a, w, loan);
                    if (taken > 0) Say($"The counting house takes another {taken} wen from your account and purse.");
                    // The loan leaves the books at this stage whatever the outcome below.
                    a.Loans.Remove(loan);
                    if (loan.OwedWen <= 0)
                    {
                        r.RepaidByForce = true;
                        Say("The debt is settled, by force.");
                    }
                    else if (loan.Secured && PledgeValue(e, loan.Pledge) > 0)
                    {
                        // Reached only while the deed still values above zero. A deed no longer
                        // owned falls through to the default branch.
                        Seize(e, loan.Pledge);
                        r.RepaidByForce = true;
                        Say($"You never paid. The counting house keeps the deed to {loan.PledgeName}: it is no longer yours.");
                    }
                    else
                    {
                        // Unsecured loans, and secured ones whose deed no longer counts, end in
                        // blacklisting, a recorded default and a beating.
                        a.Blacklisted = true;
                        a.Defaults++;
                        r.Defaulted = true;
                        r.Beating = DefaultBeating;
                        Say($"You never paid the {loan.OwedWen} wen. The counting house's men find you and beat you in the street, then strike your name from their books. The whole market hears of it.");
                    }
                }
            }

            foreach (var p in a.Pawns.ToArray())
            {
                // Expires the morning after DueDay. The goods already left the stores when pawned,
                // so only the ticket is dropped.
                if (day > p.DueDay)
                {
                    a.Pawns.Remove(p);
                    Say($"Your pawn ticket for {p.Qty} {Market.Unit(p.Good)}{(p.Qty > 1 ? "s" : "")} of {Market.Name(p.Good)} ran out. The goods are the house's now.");
                }
            }
            return r;
        }

        // Account first, then the purse.
        static int Collect(BankAccount a, Wallet w, Loan loan)
        {
            int owed = loan.OwedWen;
            // The account pays first. Owing 113 with 40 on account and 50 in the purse takes 90
            // and leaves 23 owed.
            int fromAccount = Math.Min(a.Deposit, owed);
            a.Deposit -= fromAccount;
            int fromHand = Math.Min(w.Coins, owed - fromAccount);
            w.TrySpend(fromHand);
            loan.Owed -= fromAccount + fromHand;
            return fromAccount + fromHand;
        }

        static void Seize(Estate e, string pledge)
        {
            if (pledge.StartsWith("plot:", StringComparison.Ordinal))
            {
                var p = e.Plot(int.Parse(pledge.Substring(5)));
                if (p != null)
                {
                    // The field leaves your hands and any crop is cleared, with growth and tending
                    // counts reset.
                    p.Tenure = Tenure.None;
                    p.Stage = CropStage.Fallow;
                    p.DaysGrown = p.DaysTended = 0;
                    p.Landlord = "Fang's counting house";
                }
            }
            else if (pledge.StartsWith("prop:", StringComparison.Ordinal))
            {
                var p = e.Prop(pledge.Substring(5));
                if (p != null)
                {
                    // Buildings are handed to Estate.LoseProperty rather than reset here.
                    e.LoseProperty(p);
                    p.Landlord = "Fang's counting house";
                }
            }
        }

        public static int Confiscate(BankAccount a)
        {
            // Returns the wen lost from the deposit. Loans, Defaults and the blacklist are left
            // untouched.
            int gone = a.Deposit;
            a.Deposit = 0;
            a.InterestCarry = 0;
            a.Pawns.Clear();
            return gone;
        }
    }
}
