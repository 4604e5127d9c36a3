/*
 * Models a scholar's climb from illiteracy to county office, as game state plus static rules.
 * CareerState holds all progress: Learning, books, degree, office, merit, and day or year stamps
 * that allow each action only once per day or once per year. Learning comes from self-study,
 * lessons and copying, and sets exam scores. The prefectural exam needs a same-year registration,
 * and passing it opens the spring capital exam, whose pass grants office. Once in office, Judge
 * marks a day served and ProcessDay settles salary, neglect, promotion and corruption, while
 * ApplyTaxMood shifts farmer and shopkeeper feelings each day.
 */
using System;
using System.Collections.Generic;
using Ancient.Core;
using Ancient.NPC;
using Ancient.Player;
using Ancient.Society;

namespace Ancient.Career
{
    /// <summary>
    /// Serializable per-player career progress, changed only through the static Scholar methods.
    /// </summary>
    [Serializable]
    public class CareerState
    {
        public float Learning;          // 0..100
        public bool HasPrimer, HasClassics;
        public Degree Degree;
        public Office Office;
        /// <summary>
        /// -1 means never, so a new state matches no real day, including day 0.
        /// </summary>
        public int StudyDay = -1, LessonDay = -1, CopyDay = -1;
        /// <summary>
        /// RegisteredYear is compared with YearOf(day). GuarantorId -1 means no guarantor, and
        /// Register refuses while it is negative.
        /// </summary>
        public int RegisteredYear = -1, GuarantorId = -1;
        /// <summary>
        /// Each marks the year of the last sitting, which limits every exam to one attempt per
        /// year.
        /// </summary>
        public int SatPrefecturalYear = -1, CapitalYear = -1;
        /// <summary>
        /// OfficeSince feeds the promotion wait. LastDutyDay is stamped by Judge and read by
        /// ProcessDay to find unserved days.
        /// </summary>
        public int OfficeSince = -1, LastDutyDay = -1;
        /// <summary>
        /// MissedDuty rolls into a reprimand at 3 and resets; three reprimands end in dismissal.
        /// </summary>
        public int MissedDuty, Reprimands;
        /// <summary>
        /// Merit moves with judgements, reprimands and light tax. Corruption grows from heavy tax
        /// and bribes.
        /// </summary>
        public int Merit, Corruption;
        public TaxLevel Tax = TaxLevel.Normal;
        /// <summary>
        /// Running total of all salary paid by ProcessDay.
        /// </summary>
        public int SalaryEarned;
        /// <summary>
        /// Readable history lines added on exam results, appointment, promotion and dismissal.
        /// </summary>
        public List<string> Record = new List<string>();

        public string DegreeLabel => Degree == Degree.Recommended ? "Recommended Man (passed the prefectural exam)"
                                   : Degree == Degree.Jinshi ? "Jinshi (进士)" : "No degree";
        public string OfficeLabel => Office == Office.Registrar ? "County Registrar (主簿)"
                                   : Office == Office.Magistrate ? "County Magistrate (知县)" : "No office";

        /// <summary>
        /// Each threshold is an exclusive upper bound: 29.9 reads "Can read a contract" and 30
        /// reads "Reads the classics haltingly". 30 is also the primer's study cap.
        /// </summary>
        public static string LearningLabel(float l)
        {
            if (l < 5) return "Illiterate";
            if (l < 15) return "Knows a few hundred characters";
            if (l < 30) return "Can read a contract";
            if (l < 50) return "Reads the classics haltingly";
            if (l < 70) return "A fair scholar";
            if (l < 85) return "A fine scholar";
            return "A master of the classics";
        }
    }

    /// <summary>
    /// Built by PetitionFor and settled by Judge. The names and ids are copied from the two NPC
    /// records.
    /// </summary>
    public class Petition
    {
        public string Kind, Summary;
        public int PlaintiffId, DefendantId;
        public string Plaintiff, Defendant;
        /// <summary>
        /// The hidden truth of the case. It decides whether a verdict is right and which side the
        /// clues tend to favour.
        /// </summary>
        public bool PlaintiffRight;
        public List<string> Clues = new List<string>();
        public int Bribe;            // wen offered by the side in the wrong
        public int BribeFrom = -1;   // 0 plaintiff, 1 defendant, -1 no offer
    }

    /// <summary>
    /// The ladder: literacy, books, exams, office.
    /// </summary>
    public static class Scholar
    {
        public const int PrefecturalDayOfYear = 69;   // autumn day 10
        public const int CapitalWindowEnd = 10;      // the trip leaves on year-days 0..9
        /// <summary>A self-study session at the temple desk; SocietyMenus passes 120 minutes for it.</summary>
        public const int StudyHours = 2;

        /// <summary>
        /// Years count from 0. Exam records show YearOf + 1 as the Yuanfeng year.
        /// </summary>
        public static int YearOf(int day) => day / GameClock.DaysPerYear;
        public static int DayOfYear(int day) => day % GameClock.DaysPerYear;
        /// <summary>
        /// Only the single year-day 69 counts, so a player who misses it waits a full year.
        /// </summary>
        public static bool IsPrefecturalDay(int day) => DayOfYear(day) == PrefecturalDayOfYear;
        /// <summary>Registration with the guarantor's bond: year-day 30..68.</summary>
        public static bool RegistrationOpen(int day) => DayOfYear(day) >= 30 && DayOfYear(day) < PrefecturalDayOfYear;
        /// <summary>The trip to Bianjing: spring days 0..9.</summary>
        public static bool CapitalTripOpen(int day) => DayOfYear(day) < CapitalWindowEnd;
        /// <summary>
        /// Day-of-year 69 gives 0. After the exam the difference turns negative, and adding
        /// DaysPerYear points it at next year's sitting.
        /// </summary>
        public static int DaysUntilPrefectural(int day) { int d = PrefecturalDayOfYear - DayOfYear(day); return d < 0 ? d + GameClock.DaysPerYear : d; }
        /// <summary>Every tenth day is rest.</summary>
        public static bool RestDay(int day) => day % 10 == 9;

        /// <summary>
        /// Study ceiling by books: the classics allow 100, a primer alone 30, and no books 0.
        /// </summary>
        public static float Cap(CareerState c) =>
            c.HasClassics ? 100f : c.HasPrimer ? 30f : 0f;

        /// <summary>
        /// Each need halves or trims focus, and the factors multiply: tired and sick gives 0.25,
        /// and tired, sick and hungry gives 0.15.
        /// </summary>
        private static float Focus(Needs n)
            => (n.Energy < 25 ? 0.5f : 1f) * (n.Sick ? 0.5f : 1f) * (n.Satiety < 15 ? 0.6f : 1f);

        /// <summary>
        /// Diminishing returns: at Learning 55 the factor 1 - 55/110 halves the rate. The result is
        /// clamped to [0, cap - Learning], so Learning never passes the cap.
        /// </summary>
        private static float Gain(CareerState c, float rate, Needs n, float cap)
            => Math.Max(0, Math.Min(cap - c.Learning, rate * (1f - c.Learning / 110f) * Focus(n)));

        // ---------------- self study ----------------

        public static string SelfStudy(CareerState c, Needs n, int day)
        {
            // Either book is enough to study; Cap then decides how far.
            if (!c.HasPrimer && !c.HasClassics) return "You have no books to study from. The bookshop sells a primer.";
            // StudyDay stamps the day, so a second session on the same day is refused.
            if (c.StudyDay == day) return "You've studied today already. Your eyes swim.";
            if (c.Learning >= Cap(c)) return c.HasClassics ? "You know the classics by heart. There is nothing more to learn alone." : "You know this primer by heart. You need the classics to go further.";
            float g = Gain(c, Balance.SelfStudyGain, n, Cap(c));
            c.Learning += g; c.StudyDay = day;
            return $"You study by lamplight for {StudyHours} hours. (Learning +{g:0.0}, now {c.Learning:0})";
        }

        /// <summary>
        /// Lessons cap at 100 no matter which books are owned. The fee is charged only after the
        /// daily and mastery checks, so a refused lesson costs nothing.
        /// </summary>
        public static string TakeLesson(CareerState c, Needs n, Wallet w, int day)
        {
            if (c.LessonDay == day) return "\"One lesson a day. More will only confuse you.\"";
            if (c.Learning >= 100f) return "\"I have nothing left to teach you.\"";
            // The gain and the day stamp happen only when TrySpend succeeds.
            if (!w.TrySpend(Balance.LessonFee))
                return $"\"Lessons are {Balance.LessonFee} wen. Come back with the fee.\"";
            float g = Gain(c, Balance.LessonGain, n, 100f);
            c.Learning += g; c.LessonDay = day;
            return $"The schoolmaster drills you on characters and commentary. (-{Balance.LessonFee} wen, Learning +{g:0.0}, now {c.Learning:0})";
        }

        /// <summary>
        /// Base pay plus one wen per full 10 learning, truncated: Learning 47.5 gives base + 4.
        /// </summary>
        public static int CopyPay(CareerState c) => Balance.CopyBasePay + (int)(c.Learning / 10);

        public static string CopyDocuments(CareerState c, Wallet w, int day)
        {
            // Reading level is checked before the daily limit, so an unqualified player always
            // gets the reading message.
            if (c.Learning < Balance.CopyMinLearning)
                return "\"You can't copy what you can't read.\" (Needs learning " + Balance.CopyMinLearning + ")";
            if (c.CopyDay == day) return "\"That's all the copying for today.\"";
            int pay = CopyPay(c);
            // Copying also gives a little learning, capped at 100 regardless of which books are
            // owned.
            w.Earn(pay); c.CopyDay = day;
            c.Learning = Math.Min(100, c.Learning + 0.3f);
            // Integer division gives whole hours, rounding down any part hour of CopyMinutes.
            return $"You copy land deeds and tax rolls for {Balance.CopyMinutes / 60} hours. (+{pay} wen)";
        }

        // ---------------- registration ----------------

        public static bool CanVouch(NPCRecord r)
            => r.Role == NpcRole.Banker || r.Role == NpcRole.Shopkeeper || r.Role == NpcRole.Teacher
            || r.Role == NpcRole.Bookseller || r.Role == NpcRole.Monk || r.Role == NpcRole.Innkeeper
            || r.Role == NpcRole.Clerk || r.Role == NpcRole.DockForeman || r.Role == NpcRole.NoodleCook;

        /// <summary>
        /// A vouching role alone is not enough: affinity must reach Balance.GuarantorAffinity and
        /// trust must be at least 25.
        /// </summary>
        public static bool WouldVouch(NPCRecord r, Mind m)
            => CanVouch(r) && m.Affinity >= Balance.GuarantorAffinity && m.Trust >= 25;

        /// <summary>
        /// Checks run in order (degree, window, existing entry, guarantor, fee), so the fee is
        /// taken only when every other condition holds. nameOf turns the guarantor id into a
        /// display name.
        /// </summary>
        public static string Register(CareerState c, Wallet w, int day, Func<int, string> nameOf)
        {
            int yr = YearOf(day);
            if (c.Degree != Degree.None) return "You have already passed the prefectural exam.";
            if (!RegistrationOpen(day))
                return $"Registration for the prefectural exam opens in summer. The exam sits on autumn day 10 ({DaysUntilPrefectural(day)} days away).";
            if (c.RegisteredYear == yr) return "Your name is already on the roll for this autumn.";
            if (c.GuarantorId < 0) return "\"Every candidate needs a guarantor: a respectable local who vouches for your character.\" Ask someone who knows you well.";
            if (!w.TrySpend(Balance.ExamFee)) return $"The registration fee is {Balance.ExamFee} wen.";
            // Registration covers one year only; a candidate who fails must register and pay again
            // the next year.
            c.RegisteredYear = yr;
            return $"The clerk writes your name on the roll, guaranteed by {nameOf(c.GuarantorId)}. The exam sits on autumn day 10. (-{Balance.ExamFee} wen)";
        }

        // ---------------- exams ----------------

        private static float Penalty(Needs n)
            => (n.Energy < 30 ? 8 : 0) + (n.Sick ? 10 : 0) + (n.Satiety < 20 ? 5 : 0);

        /// <summary>
        /// Four uniform draws minus 2 range from -2 to 2 and cluster around 0. Scaled by 8.5, noise
        /// falls in ±17 and is usually small.
        /// </summary>
        private static float Noise(Random rng) => (float)((rng.NextDouble() + rng.NextDouble() + rng.NextDouble() + rng.NextDouble() - 2) * 8.5);

        /// <summary>
        /// Learning plus noise minus a needs penalty of up to 23 points (8 tired, 10 sick, 5
        /// hungry).
        /// </summary>
        public static float PrefecturalScore(CareerState c, Needs n, Random rng)
            => c.Learning + Noise(rng) - Penalty(n);

        /// <summary>
        /// Only a same-year registration and a first sitting are checked here; the day passed in
        /// decides which year counts.
        /// </summary>
        public static string SitPrefectural(CareerState c, Needs n, int day, Random rng, out bool passed)
        {
            passed = false;
            int yr = YearOf(day);
            if (c.RegisteredYear != yr) return "Your name isn't on the roll. Candidates must register in advance.";
            if (c.SatPrefecturalYear == yr) return "You have already sat this year's exam.";
            // The year is stamped before scoring, so pass or fail uses up the year's attempt.
            c.SatPrefecturalYear = yr;
            float score = PrefecturalScore(c, n, rng);
            // Candidate count (180..259) and pass count (6..10) appear only in the message; they
            // do not affect the result.
            int candidates = 180 + rng.Next(80), take = 6 + rng.Next(5);
            // Passing depends only on the score reaching Balance.PrefecturalPass.
            passed = score >= Balance.PrefecturalPass;
            string rec = $"Prefectural exam, Yuanfeng {yr + 1}: score {score:0}";
            if (passed)
            {
                c.Degree = Degree.Recommended;
                c.Record.Add(rec + " — passed.");
                return $"Three days later the results are posted on the yamen wall. Of {candidates} candidates, {take} passed, and your name is among them! You may sit the exams in the capital next spring.";
            }
            c.Record.Add(rec + " — failed.");
            // Failure feedback bands: 54 and up is close, 40..53 a weak essay, below 40 poor
            // characters.
            string why = score >= 54 ? "You came close." : score >= 40 ? "Your essay on the classics was weak." : "The examiners could barely read your characters.";
            return $"Three days later the results are posted. Of {candidates} candidates, {take} passed. Your name is not among them. {why}";
        }

        /// <summary>
        /// Returns null when the trip may go ahead, otherwise the reason it can't. SitCapital
        /// relies on this contract.
        /// </summary>
        public static string CapitalTripCheck(CareerState c, Wallet w, int day)
        {
            // Jinshi holders get their own message; anyone without the prefectural degree is
            // refused.
            if (c.Degree != Degree.Recommended) return c.Degree == Degree.Jinshi ? "You already hold the jinshi degree." : "Only those who passed the prefectural exam may sit in the capital.";
            if (!CapitalTripOpen(day)) return "The capital exams are held in spring. Candidates set out in the first ten days of spring.";
            if (c.CapitalYear == YearOf(day)) return "You have already made the journey this year.";
            // CanAfford only checks the balance; the cost is taken in SitCapital.
            if (!w.CanAfford(Balance.CapitalTripCost)) return $"The journey to Bianjing, lodging and fees cost {Balance.CapitalTripCost} wen.";
            return null;
        }

        public static string SitCapital(CareerState c, Needs n, Wallet w, int day, Random rng, out bool passed)
        {
            passed = false;
            string why = CapitalTripCheck(c, w, day);
            if (why != null) return why;
            // The spend comes after CapitalTripCheck confirmed the balance, and the year is
            // stamped whether the exam is passed or failed.
            w.TrySpend(Balance.CapitalTripCost); c.CapitalYear = YearOf(day);
            // Needs penalties count half here, so a sick or tired traveller suffers less than at
            // the prefectural exam.
            float score = c.Learning + Noise(rng) - Penalty(n) * 0.5f;
            string rec = $"Departmental exam in Bianjing, Yuanfeng {YearOf(day) + 1}: score {score:0}";
            if (score < Balance.DepartmentalPass)
            {
                // A failure keeps the Recommended degree, so the player may try again in a later
                // spring window.
                c.Record.Add(rec + " — failed.");
                return $"You walk to Bianjing and sit the departmental exam among thousands. When the list is posted your name is missing. (-{Balance.CapitalTripCost} wen) You keep your prefectural degree and may try again next spring.";
            }
            passed = true;
            // Palace rank bands: 94 and up first class, 87..93 second, anything else that passed
            // third.
            string cls = score >= 94 ? "first class" : score >= 87 ? "second class" : "third class";
            c.Degree = Degree.Jinshi;
            c.Record.Add(rec + " — passed; palace exam, " + cls + ".");
            // The appointment day counts as served and missed duty starts at zero, so the first
            // ProcessDay does not count a miss.
            c.Office = Office.Registrar; c.OfficeSince = day; c.LastDutyDay = day; c.MissedDuty = 0;
            c.Record.Add($"Appointed County Registrar, day {day + 1}.");
            return $"You pass the departmental exam, and in the palace exam the Emperor himself ranks you jinshi, {cls}! The Ministry of Personnel appoints you Registrar (主簿) of your own county, to serve under the magistrate. (-{Balance.CapitalTripCost} wen)";
        }

        // ---------------- office ----------------

        public static int Salary(CareerState c) => c.Office switch
        {
            Office.Registrar => Balance.RegistrarSalary,
            Office.Magistrate => Balance.MagistrateSalary + (c.Tax == TaxLevel.Heavy ? Balance.HeavyTaxSkim : 0),
            _ => 0
        };

        /// <summary>Settles the ended day in office. Returns the messages for the player.</summary>
        public static List<string> ProcessDay(CareerState c, int endedDay, Wallet w)
        {
            // Messages go to the player in the order added; the salary line comes last.
            var msgs = new List<string>();
            // Without office there is no pay, duty or promotion.
            if (c.Office == Office.None) return msgs;
            // Salary is paid before the duty check, so even a day that ends in dismissal is paid,
            // although its salary message is not added.
            int pay = Salary(c); w.Earn(pay); c.SalaryEarned += pay;
            // Each day as magistrate under heavy tax adds 1 corruption, on top of the skim inside
            // Salary.
            if (c.Tax == TaxLevel.Heavy && c.Office == Office.Magistrate) c.Corruption++;
            // duty: holding office requires hearing petitions at the yamen; skipping
            // days brings a reprimand, then dismissal
            if (c.LastDutyDay != endedDay && !RestDay(endedDay))
            {
                // A miss needs both: no hearing stamped for that day, and a working day. Days
                // where day % 10 == 9 never count.
                c.MissedDuty++;
                // Only Judge or a reprimand resets the counter, so three unserved working days,
                // consecutive or not, bring a reprimand and -5 merit.
                if (c.MissedDuty >= 3)
                {
                    c.MissedDuty = 0; c.Reprimands++; c.Merit -= 5;
                    // Reprimands never reset, so the third one at any time dismisses. It returns
                    // at once, skipping promotion and the salary message.
                    if (c.Reprimands >= 3)
                    { c.Record.Add($"Dismissed from office for neglect, day {endedDay + 1}."); c.Office = Office.None; msgs.Add("A letter from the prefecture: you are dismissed from office for neglecting your duties."); return msgs; }
                    msgs.Add($"The prefect's office reprimands you for neglecting your duties ({c.Reprimands}/3). Hear petitions at the yamen each morning.");
                }
            }
            // Only a registrar can be promoted, and both merit and time served since appointment
            // must reach their Balance thresholds.
            if (c.Office == Office.Registrar && c.Merit >= Balance.PromotionMerit && endedDay - c.OfficeSince >= Balance.PromotionMinDays)
            {
                // The new rank counts from the next day, which resets the time served.
                c.Office = Office.Magistrate; c.OfficeSince = endedDay + 1;
                // +2 because the record is 1-based and the promotion takes effect the day after
                // the ended day.
                c.Record.Add($"Promoted to County Magistrate, day {endedDay + 2}.");
                msgs.Add("An edict arrives: the old magistrate is transferred, and you are promoted County Magistrate (知县)!");
            }
            msgs.Add($"Your salary: +{pay} wen.");
            return msgs;
        }

        // ---------------- petitions ----------------

        public enum Verdict { Plaintiff, Defendant, Split, TakeBribe }

        // (kind, summary with {P} plaintiff and {D} defendant, clues for plaintiff, clues for defendant)
        private static readonly (string, string, string[], string[])[] Cases = {
        ("Boundary dispute",
         "{P} says {D} moved the boundary stones of their paddy a full pace.",
         new[] { "The stones sit in fresh earth.", "The old land register favours {P}'s line." },
         new[] { "Moss covers the stones on every side.", "Three neighbours say the stones have not moved in years." }),
        ("Unpaid debt",
         "{P} lent {D} 300 wen at New Year and has not been repaid.",
         new[] { "{P} produces a contract with {D}'s mark.", "{D} was seen buying wine the week after." },
         new[] { "The mark on the contract does not match {D}'s other papers.", "{D} has a receipt for 300 wen, witnessed by the tea house owner." }),
        ("Trampled crop",
         "{P} says {D}'s ox broke loose and trampled a field of seedlings.",
         new[] { "Hoof prints lead from {D}'s pen to the field.", "{D}'s ox has mud up to its belly." },
         new[] { "{D}'s ox was tethered at the market that whole day.", "The prints are too small for an ox." }),
        ("Short weight",
         "{P} says {D} sold rice with sand mixed in.",
         new[] { "The sack {P} brought holds a fist of sand.", "Two other buyers complain of the same." },
         new[] { "{P} kept the sack for a week before complaining.", "{D}'s other sacks are clean." }),
        ("Slander",
         "{P} says {D} spread lies that {P}'s daughter is unchaste.",
         new[] { "The washerwomen name {D} as the source.", "{D} has a grudge after losing a betrothal." },
         new[] { "The rumour was going round before {D} came to town.", "{P} and {D} have quarrelled for years over a well." }),
    };

        /// <summary>
        /// Randomness is seeded only from seed and day, so the same save and day always give the
        /// same petition, clues and bribe. Returns null when fewer than two eligible NPCs are
        /// available.
        /// </summary>
        public static Petition PetitionFor(int day, int seed, IList<NPCRecord> people, SocialWeb social)
        {
            var candidates = new List<NPCRecord>();
            foreach (var r in people)
            {
                if (r.Unavailable) continue;
                // Only farmers, townsfolk, shopkeepers and porters bring or face petitions.
                if (r.Role == NpcRole.Farmer || r.Role == NpcRole.Townsfolk || r.Role == NpcRole.Shopkeeper || r.Role == NpcRole.Porter)
                    candidates.Add(r);
            }
            // Two distinct parties are needed; this guard also lets the defendant loop below end.
            if (candidates.Count < 2) return null;
            var rng = new Random(seed * 389 + day * 1013);
            var plain = candidates[rng.Next(candidates.Count)];
            NPCRecord def;
            // Redraws until the defendant is a different record from the plaintiff.
            do { def = candidates[rng.Next(candidates.Count)]; } while (def == plain);
            var c = Cases[rng.Next(Cases.Length)];
            var p = new Petition
            {
                Kind = c.Item1,
                PlaintiffId = plain.Id, DefendantId = def.Id,
                Plaintiff = plain.Name, Defendant = def.Name,
                PlaintiffRight = rng.NextDouble() < 0.55
            };
            // Replaces the {P} and {D} placeholders with the chosen names in the summary and
            // clues.
            string Fill(string s) => s.Replace("{P}", plain.Name).Replace("{D}", def.Name);
            p.Summary = Fill(c.Item2);
            // two clues in a day-specific order, each pointing to the side in the right
            // three times in four
            int a = rng.Next(2), b = rng.Next(2);
            // The offsets a and b pick which clue of each side comes first. With a = 1, the
            // plaintiff's clues are taken as index 1 and then 0, so two clues from the same side
            // are never repeated.
            for (int i = 0; i < 2; i++)
            {
                bool forPlaintiff = rng.NextDouble() < 0.75 ? p.PlaintiffRight : !p.PlaintiffRight;
                p.Clues.Add(Fill(forPlaintiff ? c.Item3[(a + i) % 2] : c.Item4[(b + i) % 2]));
            }
            // Only the side in the wrong may offer a bribe.
            var payer = p.PlaintiffRight ? def : plain;
            // The payer must be greedy (over 0.45), and even then offers only 60% of the time.
            // Without a SocialWeb there is never a bribe.
            if (social != null && social.PersonaOf(payer).Greed > 0.45f && rng.NextDouble() < 0.6)
            {
                p.BribeFrom = p.PlaintiffRight ? 1 : 0;
                // Bribes run from 30 to 100 wen in steps of 10.
                p.Bribe = 30 + rng.Next(8) * 10;
            }
            return p;
        }

        /// <summary>
        /// A verdict stamps the day as served, which is what ProcessDay checks. TakeBribe is turned
        /// into a ruling for whoever paid.
        /// </summary>
        public static string Judge(CareerState c, Petition p, Verdict v, int day, Wallet w, SocialWeb social, Random rng)
        {
            if (c.LastDutyDay == day) return "You've heard today's petitions already.";
            // A bribe verdict with no offer is refused before the day is stamped, so the player
            // can still hear the case.
            if (v == Verdict.TakeBribe && p.BribeFrom < 0) return "No one offered you anything.";
            // Also clears missed duty, so one hearing wipes out earlier misses that had not yet
            // become a reprimand.
            c.LastDutyDay = day; c.MissedDuty = 0;
            if (v == Verdict.TakeBribe)
            {
                w.Earn(p.Bribe); c.Corruption += 2;
                // BribeFrom 0 means the plaintiff paid, so the ruling goes to the plaintiff.
                v = p.BribeFrom == 0 ? Verdict.Plaintiff : Verdict.Defendant;
                // loserId is the party who loses the ruling. The string loser holds the payer's
                // name and is used as the briber in the messages and memory.
                int loserId = v == Verdict.Plaintiff ? p.DefendantId : p.PlaintiffId;
                string loser = v == Verdict.Plaintiff ? p.Plaintiff : p.Defendant;
                // With bribed true, Rule gives no right-or-wrong merit and adds no clerk comment,
                // and its message is replaced by the bribe messages below.
                Rule(c, p, v, day, social, true);
                // Suspicion is rolled independently; when it hits, the losing party keeps a
                // strongly negative memory and merit drops by 3.
                if (rng.NextDouble() < Balance.BribeSuspicionChance)
                {
                    social?.Remember(loserId, day, "bribe", "took a bribe from " + loser + " to rule against me", -25, -30, 0, true);
                    c.Merit -= 3;
                    return $"{loser} slips you {p.Bribe} wen, and you rule in their favour. The loser stares at you a long moment. They know. (+{p.Bribe} wen)";
                }
                return $"{loser} slips you {p.Bribe} wen, and you rule in their favour. No one seems to notice. (+{p.Bribe} wen)";
            }
            return Rule(c, p, v, day, social, false);
        }

        /// <summary>
        /// Applies a verdict's merit and the memories of both parties, and returns the ruling
        /// message. Judge calls it for every verdict.
        /// </summary>
        private static string Rule(CareerState c, Petition p, Verdict v, int day, SocialWeb social, bool bribed)
        {
            if (v == Verdict.Split)
            {
                // A split earns a little merit whoever was right. The party who was in the right
                // is left with a negative memory (-6) and the other with a mild positive one (2).
                c.Merit += 1;
                social?.Remember(p.PlaintiffId, day, "judged", "split our case down the middle when I was in the right", p.PlaintiffRight ? -6 : 2);
                social?.Remember(p.DefendantId, day, "judged", "split our case down the middle", p.PlaintiffRight ? 2 : -6);
                return $"You order {p.Plaintiff} and {p.Defendant} to share the loss. Neither is happy, but the matter is closed.";
            }
            // right is true when the verdict sides with the hidden truth.
            bool forP = v == Verdict.Plaintiff, right = forP == p.PlaintiffRight;
            // Honest verdicts earn +3 when right and -2 when wrong. Bribed verdicts change merit
            // only through the bribe branch in Judge.
            if (!bribed) c.Merit += right ? 3 : -2;
            int winnerId = forP ? p.PlaintiffId : p.DefendantId, loserId = forP ? p.DefendantId : p.PlaintiffId;
            string winner = forP ? p.Plaintiff : p.Defendant;
            social?.Remember(winnerId, day, "judged", "ruled for me in the " + p.Kind.ToLower(), 10, 10, 0, true);
            // A correct ruling leaves the loser mildly aggrieved (-6); a wrong one hits harder
            // (-14) and takes the further -10 argument as well.
            social?.Remember(loserId, day, "judged", "ruled against me in the " + p.Kind.ToLower(), right ? -6 : -14, right ? 0 : -10, 0, !right);
            return $"You rule for {winner}. " + (bribed ? "" : right ? "The clerks nod: a sound judgement." : "Later, a clerk mutters that the evidence pointed the other way.");
        }

        // ---------------- office: tax policy ----------------

        public static string SetTax(CareerState c, TaxLevel t)
        {
            // Registrars and officeless players cannot set tax; the policy stays as it was.
            if (c.Office != Office.Magistrate) return "Only the magistrate sets the county's levies.";
            c.Tax = t;
            return t switch
            {
                TaxLevel.Light => $"You lighten the county levies. The farmers will bless your name, but the prefecture will expect results.",
                TaxLevel.Heavy => $"You raise the levies, and the surplus finds its way into your own purse (+{Balance.HeavyTaxSkim} wen a day). The farmers will curse you.",
                _ => "The levies return to the customary rate."
            };
        }

        /// <summary>Daily effect of current policy on farmer and shopkeeper feelings.</summary>
        public static void ApplyTaxMood(CareerState c, SocialWeb social, IList<NPCRecord> people, int day)
        {
            // Normal tax, no office as magistrate, or no SocialWeb means no effect.
            if (c.Office != Office.Magistrate || c.Tax == TaxLevel.Normal || social == null) return;
            // Each day light tax raises affinity by 0.4 and heavy tax lowers it by 0.6.
            float d = c.Tax == TaxLevel.Light ? 0.4f : -0.6f;
            // Only farmers and shopkeepers are affected, and each affinity is clamped to [-100,
            // 100].
            foreach (var r in people)
                if (r.Role == NpcRole.Farmer || r.Role == NpcRole.Shopkeeper)
                    social.MindOf(r.Id).Affinity = Math.Clamp(social.MindOf(r.Id).Affinity + d, -100, 100);
            // Light tax also earns 1 merit on days divisible by 5.
            if (c.Tax == TaxLevel.Light && day % 5 == 0) c.Merit += 1;
        }
    }
}
