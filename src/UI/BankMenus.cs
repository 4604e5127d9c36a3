/*
 * Builds the counting-house screens from the game state. Counter assembles a fresh Menu with
 * sections for deposits and withdrawals, existing loans, new borrowing and pawning; BankPage
 * writes a read-only summary into a menu the caller supplies. Each button's action calls a Bank
 * method with the account, estate, wallet and current day, then shows the returned message as a
 * toast. Enabled flags and shown amounts come from balances at the moment the menu is built.
 * Repayments go through Repaid, which shows the message and has the banker remember the payment
 * when the loan is cleared.
 */
using System.Linq;
using Ancient.Core;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.Player;

namespace Ancient.UI
{
    public static class BankMenus
    {
        /// <summary>
        /// Current day index from the game clock; all due days and overdue counts below are
        /// measured against it.
        /// </summary>
        private static int Day(GameManager gm) => gm.Clock.DayIndex;

        public static Menu Counter(GameManager gm)
        {
            Estate e = gm.Estate;
            BankAccount a = e.Bank;
            Wallet w = gm.Wallet;
            int day = Day(gm);
            NPCRecord b = gm.Banker;
            // Falls back to a generic title when no banker NPC is set.
            string banker = b != null ? "Master " + b.Name : "The master";
            // The blacklist flag picks the greeting here and also hides the new-loan offers
            // further down.
            Menu m = new Menu("Fang's Counting House (柜坊)", a.Blacklisted
                ? banker + " looks at you the way a cat looks at a rat that once bit it. \"Deposits, yes. Loans, never again.\""
                : banker + " sets down his abacus. \"Coin in the strongbox sleeps safer than coin in your sleeve.\"");

            // --- Account -------------------------------------------------------
            m.Line($"Your account: {a.Deposit} wen      On you: {w.Coins} wen", true);
            m.Line($"Coin on account can't be picked from your sleeve or taken by robbers. " +
                   $"Balances of {Bank.MinDepositForInterest} wen or more earn about 1 wen per 100 every ten days." +
                   (a.InterestEarned > 0 ? $" Earned so far: {a.InterestEarned} wen." : ""));
            MenuRow dep = m.Row("Deposit:");
            // Each fixed-amount button is disabled unless the purse holds at least that amount
            // when the menu is built.
            foreach (int n in new[] { 10, 50, 100 })
                dep.Button($"Deposit {n}", () => gm.Toast(Bank.Deposit(a, w, n), 4), w.Coins >= n);
            // The lambda reads w.Coins when clicked, so it deposits whatever is in the purse at
            // that moment.
            dep.Button("Deposit all", () => gm.Toast(Bank.Deposit(a, w, w.Coins), 4), w.Coins > 0);
            MenuRow wd = m.Row("Withdraw:");
            // Withdraw buttons are gated on the account balance in the same way.
            foreach (int n in new[] { 10, 50, 100 })
                wd.Button($"Withdraw {n}", () => gm.Toast(Bank.Withdraw(a, w, n), 4), a.Deposit >= n);
            wd.Button("Withdraw all", () => gm.Toast(Bank.Withdraw(a, w, a.Deposit), 4), a.Deposit > 0);

            // --- Existing loans ------------------------------------------------
            m.Line($"Loans: 4 wen per 100 every ten days, repay within {Bank.LoanDays} days", true);
            foreach (Loan l in a.Loans)
            {
                // A per-iteration copy so each row's lambdas act on their own loan.
                Loan loan = l;
                // Positive means days remaining, zero is the due day, negative counts days late:
                // with DueDay 12, day 10 shows "due in 2 days" and day 13 shows "1 day OVERDUE".
                int overdue = loan.DueDay - day;
                string when = overdue > 0 ? $"due in {overdue} day{(overdue == 1 ? "" : "s")}"
                    : overdue == 0 ? "due TODAY" : $"{-overdue} day{(overdue == -1 ? "" : "s")} OVERDUE";
                MenuRow row = m.Row($"Borrowed {loan.Principal} wen{(loan.Secured ? " against " + loan.PledgeName : " on your word")}: owe {loan.OwedWen} wen, {when}.");
                // The enable check counts deposit together with purse coin. It asks only for the
                // smaller of 10 and the amount owed, so a loan owing 6 wen can still be paid with
                // 6.
                row.Button("Repay 10", () => Repaid(gm, Bank.Repay(a, e, w, loan, 10, day)), w.Coins + a.Deposit >= System.Math.Min(10, loan.OwedWen));
                // Both buttons pass through Repaid, which has the banker remember only a payment
                // that clears the loan.
                row.Button($"Repay all ({loan.OwedWen})", () => { Repaid(gm, Bank.Repay(a, e, w, loan, loan.OwedWen, day)); }, w.Coins + a.Deposit >= loan.OwedWen);
            }

            // --- New loans -----------------------------------------------------
            if (a.Blacklisted)
            {
                m.Line("The house will not lend to you again.");
            }
            else if (a.HasOverdue(day))
            {
                m.Line("\"Settle what you owe before you ask for more.\"");
            }
            else
            {
                // The second argument is true when the player holds any office.
                int room = Bank.UnsecuredRoom(a, gm.Career.Office != Ancient.Career.Office.None, gm.BankerAffinity(), day);
                MenuRow on = m.Row(room > 0
                    ? $"On your word alone, up to {room} wen. (Holding office, paying back on time and his good opinion raise it.)"
                    : "On your word alone: nothing more.");
                // Only the fixed amounts that fit within room get buttons. These pass an empty
                // pledge id, while the deed rows below pass the pledged item's id.
                foreach (int n in new[] { 20, 50, 100, 200 })
                    if (n <= room) on.Button($"Borrow {n}", () => gm.Toast(Bank.Borrow(a, e, w, day, n, "", room), 7), true);

                foreach ((string pid, string pname, int value) in Bank.Pledgeable(a, e))
                {
                    string pl = pid;
                    MenuRow against = m.Row($"Against the deed to {pname}: up to {value} wen.");
                    // Integer division rounds down: a deed worth 75 wen offers buttons for 37 and
                    // 75.
                    int half = value / 2;
                    against.Button($"Borrow {half}", () => { gm.Toast(Bank.Borrow(a, e, w, day, half, pl, room), 7); }, true);
                    against.Button($"Borrow {value}", () => { gm.Toast(Bank.Borrow(a, e, w, day, value, pl, room), 7); }, true);
                }
                // Pledgeable is called a second time only to decide whether to show the hint.
                if (Bank.Pledgeable(a, e).Count == 0)
                    m.Line("Own a field or a house and the house will lend against the deed: half its price.");
            }
            m.Line("Late payers get a reminder, then the house's men take what's in your account and purse, and after ten days the pledged deed. Those who borrowed on their word get a beating.");

            // --- Pawning -------------------------------------------------------
            m.Line($"Pawn counter (质库): half the granary price, redeem within {Bank.PawnDays} days for a tenth more", true);
            Season season = gm.Clock.Season;
            foreach (Good g in Market.AllGoods)
            {
                Good good = g;
                int have = e.Goods.Get(g);
                int sell = e.Market.SellPrice(g, season);
                int each = Bank.PawnRate(sell);
                // Goods the estate holds none of get no row. "Pawn all" uses the count captured
                // when the menu was built, while the price is looked up again at click time.
                if (have > 0)
                    m.Row($"{Market.Name(g)}: {each} wen per {Market.Unit(g)} (you have {have}).")
                        .Button("Pawn 1", () => gm.Toast(Bank.PawnGoods(a, e, w, good, 1, e.Market.SellPrice(good, season), day), 6), true)
                        .Button($"Pawn all {have}", () => gm.Toast(Bank.PawnGoods(a, e, w, good, have, e.Market.SellPrice(good, season), day), 6), true);
            }
            if (e.Goods.Total == 0) m.Line("You have no rice, tea or cloth to pawn.");
            foreach (Pawn p in a.Pawns)
            {
                Pawn pawn = p;
                // Days left on the ticket; a negative value is shown as lapsed.
                int left = pawn.DueDay - day;
                // Redeeming is gated on purse coin alone, unlike loan repayment, which also counts
                // the deposit.
                m.Row($"Ticket: {pawn.Qty} {Market.Unit(pawn.Good)}{(pawn.Qty > 1 ? "s" : "")} of {Market.Name(pawn.Good)}, lent {pawn.Lent} wen. {(left >= 0 ? $"{left} days left" : "lapsed")}.")
                    .Button($"Redeem ({pawn.RedeemCost} wen)", () => gm.Toast(Bank.Redeem(a, e, w, pawn), 4), w.Coins >= pawn.RedeemCost);
            }
            return m;
        }

        private static void Repaid(GameManager gm, string msg)
        {
            gm.Toast(msg, 6);
            // The banker remembers the repayment only when the returned message contains
            // "cleared".
            if (msg.Contains("cleared")) gm.BankerRemembers("repaid", "paid back a loan in full");
        }

        /// <summary>
        /// Appends lines to a menu the caller owns and adds no buttons.
        /// </summary>
        public static void BankPage(GameManager gm, Menu m)
        {
            BankAccount a = gm.Estate.Bank;
            int day = Day(gm);
            m.Line("Fang's counting house (north side of the market street, 07:00–19:00)", true);
            m.Line($"On account: {a.Deposit} wen (interest earned {a.InterestEarned} wen) · On you: {gm.Wallet.Coins} wen");
            m.Line($"Owed to the house: {a.TotalOwed()} wen"
                + (a.Blacklisted ? " · Your name is struck from their books." : ""));
            if (a.Loans.Count == 0) m.Line("No loans.");
            foreach (Loan l in a.Loans)
            {
                int overdue = l.DueDay - day;
                // Day indexes are shown one-based, so TakenDay and DueDay are displayed plus one.
                m.Line($"· {l.Principal} wen{(l.Secured ? " against " + l.PledgeName : " on your word")}, taken day {l.TakenDay + 1}: owe {l.OwedWen} wen, {(overdue >= 0 ? $"due in {overdue} days" : $"{-overdue} days overdue")}.");
            }
            foreach (Pawn p in a.Pawns)
                m.Line($"· Pawn ticket: {p.Qty} {Market.Name(p.Good)}, redeem for {p.RedeemCost} wen by day {p.DueDay + 1}.");
        }
    }
}
