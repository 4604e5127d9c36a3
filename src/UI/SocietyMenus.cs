/*
 * Builds the bookshop, school, yamen notice board and yamen hall menus, plus the journal's people
 * and career pages. Each builder turns GameManager state into lines and buttons. The button
 * callbacks call Scholar for the rules, then pass game time, adjust feelings through SocialWeb and
 * show a toast. Success is mostly recognised by the first words of Scholar's message ("You study",
 * "The schoolmaster", "You copy", "Three"), so time and energy are charged only on those. Random
 * outcomes use generators seeded from the world seed and the day, so they repeat within a day.
 */
using System;
using System.Collections.Generic;
using Ancient.Career;
using Ancient.Core;
using Ancient.NPC;
using Ancient.Society;

namespace Ancient.UI
{
    /// <summary>Bookshop, school, yamen, and the social-standing pages of the journal.</summary>
    public static class SocietyMenus
    {
        /// <summary>
        /// Every day number in these menus comes from the clock's DayIndex.
        /// </summary>
        private static int Day(GameManager gm) { return gm.Clock.DayIndex; }

        // ------------------------------------------------------------ bookshop

        public static Menu Bookshop(GameManager gm)
        {
            var c = gm.Career;
            var m = new Menu("Bookshop (书坊)", "\"Printed in Jianyang, every character clear. A man who can read can't be cheated so easily.\"");
            m.Row("The Thousand Character Classic, a primer. Takes you from nothing to reading a contract (learning up to 30).").Button(
                c.HasPrimer ? "Owned" : $"Buy ({Balance.PrimerPrice} wen)", () =>
                {
                    // The button condition is judged when the menu is built; TrySpend checks the
                    // wallet again at click time, and the book is granted only if the coins were
                    // actually taken.
                    if (gm.Wallet.TrySpend(Balance.PrimerPrice)) { c.HasPrimer = true; gm.Toast($"You buy the primer. (-{Balance.PrimerPrice} wen) Study it at the temple reading desk.", 4f); }
                },
                !c.HasPrimer && gm.Wallet.CanAfford(Balance.PrimerPrice));
            m.Row("The Four Books and Five Classics with commentary: everything the examiners ask (learning up to 100).").Button(
                c.HasClassics ? "Owned" : $"Buy ({Balance.ClassicsPrice} wen)", () =>
                {
                    if (gm.Wallet.TrySpend(Balance.ClassicsPrice)) { c.HasClassics = true; gm.Toast($"You buy the classics. (-{Balance.ClassicsPrice} wen)", 4f); }
                },
                !c.HasClassics && gm.Wallet.CanAfford(Balance.ClassicsPrice));
            m.Line($"Your learning: {c.Learning:0}/100 ({CareerState.LearningLabel(c.Learning)}).");
            return m;
        }

        public static string DoSelfStudy(GameManager gm)
        {
            var c = gm.Career;
            // Energy is checked before Scholar is called, so a tired player gets only this message
            // and nothing else changes.
            if (gm.Needs.Energy < Balance.StudyEnergy) return "You're too tired to take in a single character.";
            string result = Scholar.SelfStudy(c, gm.Needs, Day(gm));
            // Only a study session that happened, recognised by its opening words, spends time and
            // energy; any other message from Scholar costs nothing.
            if (result.StartsWith("You study", StringComparison.Ordinal)) gm.PassTime(Balance.StudyMinutes, Balance.StudyEnergy);
            return result;
        }

        // ------------------------------------------------------------ school

        public static Menu School(GameManager gm)
        {
            var c = gm.Career;
            // The first NPC with the Teacher role. If there is none, the name prints as empty and
            // the lesson gives no affinity.
            var teacher = gm.Npcs.All.Find(r => r.Role == NpcRole.Teacher);
            var m = new Menu("The Schoolmaster's School (私塾)", "Schoolmaster " + teacher?.Name + " looks up from a stack of copybooks. \"Fifteen wen a lesson. I teach the characters, the classics, and how to write an essay that doesn't bore an examiner to death.\"");
            m.Line($"Your learning: {c.Learning:0}/100 ({CareerState.LearningLabel(c.Learning)}).");
            // LessonMinutes / 60 is integer division, so the hours shown drop any leftover
            // minutes.
            m.Row($"A lesson takes {Balance.LessonMinutes / 60} hours. Lessons work best when you're fed and rested. You don't need your own books.").Button(
                $"Take a lesson ({Balance.LessonFee} wen)", () =>
                {
                    string r = Scholar.TakeLesson(c, gm.Needs, gm.Wallet, Day(gm));
                    // Time passes and the teacher warms by 1 only when a lesson took place, and
                    // that +1 counts against the teacher's 6-point daily cap in Nudge.
                    if (r.StartsWith("The schoolmaster", StringComparison.Ordinal))
                    {
                        gm.PassTime(Balance.LessonMinutes, Balance.LessonEnergy);
                        if (teacher != null && gm.Social != null) gm.Social.Nudge(teacher.Id, Day(gm), 1f);
                    }
                    gm.Toast(r, 6f);
                },
                c.LessonDay != Day(gm) && gm.Wallet.CanAfford(Balance.LessonFee) && gm.Needs.Energy >= Balance.LessonEnergy);
            m.Line("Talk to the schoolmaster himself if you need advice, or someone to vouch for you at the exams.");
            return m;
        }

        // ------------------------------------------------------------ yamen

        public static Menu ExamBoard(GameManager gm)
        {
            var c = gm.Career;
            int day = Day(gm);
            var m = new Menu("Yamen Notice Board", "Notices in the magistrate's red ink: tax dates, wanted men, and the examination calendar.");
            m.Line("The examinations (科举)", true);
            m.Line("The prefectural exam (解试) sits here every autumn on day 10. Next sitting: " +
                   (Scholar.IsPrefecturalDay(day) ? "TODAY" : $"in {Scholar.DaysUntilPrefectural(day)} days") + ". " +
                   $"Registration is open through summer and autumn until the day before. Fee {Balance.ExamFee} wen, and a respectable local must stand guarantor.");
            m.Line($"Those who pass travel to Bianjing in the first ten days of spring for the departmental (省试) and palace (殿试) exams. Those who pass become jinshi and are appointed to office.");

            m.Line("Your standing", true);
            m.Line($"Learning {c.Learning:0}/100 ({CareerState.LearningLabel(c.Learning)}). Degree: {c.DegreeLabel}.");

            if (c.Degree == Degree.None)
            {
                // A GuarantorId below 0 means nobody has agreed to stand guarantor yet.
                string guarantor = c.GuarantorId >= 0 ? "Guarantor: " + gm.Npcs.Get(c.GuarantorId)?.Name + "." : "Guarantor: none yet. Ask someone who likes and trusts you: a shopkeeper, the schoolmaster, the bookseller, a monk, the innkeeper, a clerk...";
                m.Line(guarantor);
                // Registration is per year, so a name on last year's roll does not count.
                bool registered = c.RegisteredYear == Scholar.YearOf(day);
                m.Row(registered ? "Your name is on this autumn's roll." : "Put your name on the roll for this autumn.").Button(
                    $"Register ({Balance.ExamFee} wen)", () =>
                    {
                        gm.Toast(Scholar.Register(c, gm.Wallet, day, id => gm.Npcs.Get(id)?.Name), 7f);
                    },
                    !registered && Scholar.RegistrationOpen(day));

                if (Scholar.IsPrefecturalDay(day))
                {
                    bool hall = false;
                    // The hall opens only on exam day, to a candidate registered this year who has
                    // not sat yet, and only from hour 6 up to but not including 11. At hour 10 the
                    // button works; at hour 11 it does not.
                    if (registered && c.SatPrefecturalYear != Scholar.YearOf(day))
                    {
                        int h = gm.Clock.Hour;
                        hall = h >= 6 && h < 11;
                    }
                    m.Row($"The examination cells are open from the Hour of Mao until the Hour of Si. The exam lasts all day.").Button(
                        $"Enter the hall ({Balance.ExamMinutes / 60} hours)", () => SitPrefectural(gm), hall);
                }
            }
            else if (c.Degree == Degree.Recommended)
            {
                // CapitalTripCheck returns null when the trip is possible; otherwise it returns a
                // reason, which is shown under the disabled button.
                string trip = Scholar.CapitalTripCheck(c, gm.Wallet, day);
                m.Row($"Travel to Bianjing for the spring exams: {Balance.CapitalTripCost} wen for the road, lodging and fees; about {Balance.CapitalTripDays} days away from home. Your workers carry on without you.").Button(
                    "Set out for the capital", () => gm.TravelToCapital(), trip == null);
                if (trip != null) m.Line(trip);
            }

            if (c.Record.Count > 0)
            {
                m.Line("Your record", true);
                foreach (var line in c.Record) m.Line(line);
            }
            return m;
        }

        private static void SitPrefectural(GameManager gm)
        {
            var c = gm.Career;
            int day = Day(gm);
            // Seeded from the world seed and the day, so sitting on the same day gives the same
            // draw.
            var rng = new Random(gm.WorldSeed * 53 + day);
            string result = Scholar.SitPrefectural(c, gm.Needs, day, rng, out bool impressed);
            // The menu closes before any outcome is shown, whether or not the exam was sat.
            gm.CloseMenu();
            // Only a result opening with "Three" means the exam was sat. Anything else is shown
            // briefly and costs no time.
            if (!result.StartsWith("Three", StringComparison.Ordinal))
            {
                gm.Toast(result, 4f);
                return;
            }
            gm.PassTime(Balance.ExamMinutes, Balance.ExamEnergy);
            gm.Toast("You spend the day in a narrow cell with a brush, an inkstone and a cold bun. " + result, 14f);
            // An impressive pass makes every teacher and every NPC marked as guarantor remember it
            // at +8 affinity and +5 trust. It is juicy, since 8 meets the threshold, so it can
            // spread as gossip, but kin are not told directly. MindOf runs for every NPC here and
            // gives each one a mind; minds without memories stay out of Reputation.
            if (impressed && gm.Social != null)
            {
                foreach (var r in gm.Npcs.All)
                    if (r.Role == NpcRole.Teacher || gm.Social.MindOf(r.Id).Guarantor)
                        gm.Social.Remember(r.Id, day, "exam", "passed the prefectural exam", 8f, 5f, 0f, true, false);
            }
        }

        public static Menu Yamen(GameManager gm)
        {
            var c = gm.Career;
            int day = Day(gm);
            var m = new Menu("County Yamen (县衙)", c.Office == Office.None
                ? "Clerks bent over ledgers. A constable dozes by the gate. The magistrate's hall is beyond, behind a screen."
                : "The clerks rise and bow as you come in. " + c.OfficeLabel + ".");

            // Without an office, only copying is offered, and the method returns before petitions
            // or levies.
            if (c.Office == Office.None)
            {
                m.Line("Copying work", true);
                m.Row($"The clerks pay literate men to copy deeds and tax rolls: {Scholar.CopyPay(c)} wen for {Balance.CopyMinutes / 60} hours. Needs learning {Balance.CopyMinLearning} (yours: {c.Learning:0}).").Button(
                    "Copy documents", () =>
                    {
                        string r = Scholar.CopyDocuments(c, gm.Wallet, day);
                        if (r.StartsWith("You copy", StringComparison.Ordinal)) gm.PassTime(Balance.CopyMinutes, Balance.CopyEnergy);
                        gm.Toast(r, 5f);
                    },
                    c.Learning >= Balance.CopyMinLearning && c.CopyDay != day && gm.Needs.Energy >= Balance.CopyEnergy);
                return m;
            }

            m.Line($"Merit {c.Merit} · Salary {Scholar.Salary(c)} wen a day · Reprimands {c.Reprimands}/3" +
                   (c.Office == Office.Registrar ? $" · Promotion at merit {Balance.PromotionMerit}" : ""));

            m.Line("Petitions", true);
            // The rest day is checked first, then whether today's petitions have already been
            // heard.
            if (Scholar.RestDay(day))
                m.Line("Today is the tenth-day rest (旬休). No petitions are heard.");
            else if (c.LastDutyDay == day)
                m.Line("You have heard today's petitions. Come back tomorrow morning.");
            else
            {
                // Scholar picks the day's petition from the day and the world seed; null means
                // there are none.
                var p = Scholar.PetitionFor(day, gm.WorldSeed, gm.Npcs.All, gm.Social);
                if (p == null) m.Line("No petitions today.");
                else
                {
                    m.Line(p.Kind + ": " + p.Summary);
                    foreach (var clue in p.Clues) m.Line("  · " + clue);
                    // A BribeFrom of 0 makes the plaintiff the briber and any other non-negative
                    // value makes it the defendant; a negative value means no bribe was offered.
                    if (p.BribeFrom >= 0)
                        m.Line($"  · Before the hearing, {(p.BribeFrom == 0 ? p.Plaintiff : p.Defendant)} presses a purse of {p.Bribe} wen into your sleeve.");
                    // One generator per menu build, used by whichever verdict button is clicked.
                    var rng = new Random(gm.WorldSeed * 61 + day);
                    // Every verdict, taking the bribe included, passes duty time without checking
                    // the result, unlike the other actions here.
                    void H(Scholar.Verdict v)
                    {
                        string r = Scholar.Judge(c, p, v, day, gm.Wallet, gm.Social, rng);
                        gm.PassTime(Balance.DutyMinutes, Balance.DutyEnergy);
                        gm.Toast(r, 9f);
                    }
                    m.Row($"Hearing the case takes {Balance.DutyMinutes / 60} hours.").Button("Rule for " + p.Plaintiff, () => H(Scholar.Verdict.Plaintiff))
                     .Button("Rule for " + p.Defendant, () => H(Scholar.Verdict.Defendant))
                     .Button("Split the loss", () => H(Scholar.Verdict.Split));
                    if (p.BribeFrom >= 0)
                        m.Row("Or keep the purse...").Button($"Take the {p.Bribe} wen", () => H(Scholar.Verdict.TakeBribe));
                }
            }

            // Only a magistrate sets levies, and the button for the current rate is disabled.
            if (c.Office == Office.Magistrate)
            {
                m.Line("County levies", true);
                m.Line($"Current rate: {c.Tax}. Light levies win the farmers' hearts and slowly build merit; heavy levies fill your purse and make enemies.");
                m.Row(null).Button("Light", () => gm.Toast(Scholar.SetTax(c, TaxLevel.Light), 7f), c.Tax != TaxLevel.Light)
                 .Button("Normal", () => gm.Toast(Scholar.SetTax(c, TaxLevel.Normal), 7f), c.Tax != TaxLevel.Normal)
                 .Button("Heavy", () => gm.Toast(Scholar.SetTax(c, TaxLevel.Heavy), 7f), c.Tax != TaxLevel.Heavy);
            }
            // The crime docket is added to the same menu for any office holder.
            CrimeMenus.Docket(gm, m);
            return m;
        }

        // ------------------------------------------------------------ journal pages

        /// <summary>Relationships and social standing: who remembers what, and how.</summary>
        public static void People(GameManager gm, Menu m)
        {
            var web = gm.Social;
            // Without a social web, the page is left as it is.
            if (web == null) return;
            var (rep, aware) = web.Reputation();
            m.Line($"Reputation: {SocialWeb.ReputationLabel(rep, aware)} ({aware} people know of you).", true);
            var notable = new List<Mind>();
            foreach (var mind in web.State.Minds) if (mind.Memories.Count > 0) notable.Add(mind);
            // Sorted by strength of feeling in either direction, so a bitter enemy ranks beside a
            // close friend.
            notable.Sort((a, b) => Math.Abs(b.Affinity).CompareTo(Math.Abs(a.Affinity)));
            if (notable.Count == 0) m.Line("Nobody in town knows you yet. Talk to people (look at them and press E).");
            int shown = 0;
            foreach (var mind in notable)
            {
                // The counter rises before the missing-NPC check, so skipped entries still use up
                // the 30 slots.
                if (shown++ >= 30) break;
                var npc = gm.Npcs.Get(mind.NpcId);
                if (npc == null) continue;
                // The last entry is the most recent memory, because Add appends and never evicts
                // the newest one.
                var latest = mind.Memories[mind.Memories.Count - 1];
                // Being a guarantor takes precedence over working for the player in the tag.
                string tag = mind.Guarantor ? " · your guarantor" : gm.Estate.WorkerFor(npc.Id) != null ? " · works for you" : "";
                // The "+0;-0;0" format rounds to a whole number and shows a sign on both sides:
                // 12.6 prints as +13 and -20 as -20.
                m.Line($"{npc.Name} ({npc.Title}): {SocialWeb.Attitude(mind.Affinity)} [{mind.Affinity:+0;-0;0}]{tag}\n" +
                       $"   Latest: they remember you {latest.Text}.", false);
            }
        }

        public static void CareerPage(GameManager gm, Menu m)
        {
            var c = gm.Career;
            m.Line("Learning", true);
            // Owning the classics takes precedence over the primer in the books shown.
            m.Line($"{c.Learning:0}/100: {CareerState.LearningLabel(c.Learning)}. Books: {(c.HasClassics ? "the classics" : c.HasPrimer ? "a primer" : "none")}.");
            m.Line("Study for free at the temple reading desk (you need books), take lessons at the school on the north side of the street, and once you can read, earn coins copying documents at the yamen (south of the granary).");
            m.Line("Examinations", true);
            m.Line($"{c.DegreeLabel}. Next prefectural exam in {Scholar.DaysUntilPrefectural(Day(gm))} days (autumn day 10).");
            // The guarantor line appears only before the first degree.
            if (c.Degree == Degree.None)
                m.Line(c.GuarantorId >= 0 ? "Guarantor: " + gm.Npcs.Get(c.GuarantorId)?.Name + "." : "No guarantor yet.");
            m.Line("Office", true);
            m.Line(c.Office == Office.None ? "You hold no office." : $"{c.OfficeLabel}. Merit {c.Merit}, salary {Scholar.Salary(c)} wen a day, {c.SalaryEarned} wen earned so far.");
            foreach (var line in c.Record) m.Line("· " + line);
        }
    }
}
