using System.Linq;
using Ancient.Career;
using Ancient.Crime;
using Ancient.NPC;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>
    /// The scholar's ladder (jobs.md §1 group E): books and study, the exams, the office at the
    /// yamen and the bench, each through the desk or board a player walks up to and its buttons.
    /// </summary>
    public class CareerTests
    {
        private static T At<T>() where T : Component => Rig.Find<T>();

        /// <summary>Runs the clock forward to the given day and hour, through every midnight between.</summary>
        private static void GoTo(Rig rig, int day, float hour)
        {
            double t = day * 1440d + hour * 60d - rig.Gm.Clock.TotalMinutes;
            Assert.True(t >= 0, "the clock never runs back");
            rig.Gm.Clock.Advance(t);
            rig.Frames(1);
        }

        /// <summary>Fed, rested and well, so condition takes nothing off a study or an exam.</summary>
        private static void Fit(Rig rig)
        {
            var n = rig.Gm.Needs;
            n.Energy = 95f; n.Satiety = 95f; n.Health = 100f; n.Sick = false;
        }

        /// <summary>The first day from <paramref name="from"/> on that is not a rest day.</summary>
        private static int WorkDay(int from) => Scholar.RestDay(from) ? from + 1 : from;

        /// <summary>Buy the primer and the classics, study at the temple desk, take a lesson.</summary>
        [Fact]
        public void Learn_BooksStudyAndLesson()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var c = gm.Career;
            rig.SetHour(10);
            Fit(rig);
            gm.Wallet.Earn(190);

            rig.Use(At<BookshopCounter>());
            Assert.True(rig.Click("Buy (25 wen)"), rig.Screen);
            Assert.True(c.HasPrimer && gm.Wallet.Coins == 175, rig.Screen);
            rig.Click("Close");

            // The primer carries a reader only to 30; the classics lift the cap.
            c.Learning = 30f;
            rig.Use(At<StudyDesk>());
            Assert.Contains("by heart", rig.Screen);
            Assert.Equal(30f, c.Learning);

            rig.Use(At<BookshopCounter>());
            Assert.True(rig.Click("Buy (120 wen)"), rig.Screen);
            Assert.True(c.HasClassics && gm.Wallet.Coins == 55, rig.Screen);
            rig.Click("Close");

            double t0 = gm.Clock.TotalMinutes;
            rig.Use(At<StudyDesk>());
            Assert.True(c.Learning > 30f, rig.Screen);
            Assert.True(gm.Clock.TotalMinutes - t0 >= 120, "a session takes two hours");
            float studied = c.Learning;
            rig.Use(At<StudyDesk>());
            Assert.Contains("studied today already", rig.Screen);
            Assert.Equal(studied, c.Learning);

            t0 = gm.Clock.TotalMinutes;
            rig.Use(At<SchoolDesk>());
            Assert.True(rig.Click("Take a lesson (15 wen)"), rig.Screen);
            Assert.True(c.Learning > studied && gm.Wallet.Coins == 40, rig.Screen);
            Assert.True(gm.Clock.TotalMinutes - t0 >= 180, "a lesson takes three hours");
            // One lesson a day: the button stays but is greyed out.
            Assert.Contains("[Take a lesson (15 wen)]*", rig.Screen);
        }

        /// <summary>The refusals: a shut bookshop and school, an empty purse, no books, the dark, exhaustion.</summary>
        [Fact]
        public void Learn_Refusals()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var c = gm.Career;
            Fit(rig);

            rig.SetHour(20);
            rig.Use(At<BookshopCounter>());
            Assert.Null(gm.MenuBuilder);
            Assert.Contains("shuttered", rig.Screen);

            // Ten wen buys neither book nor lesson.
            rig.SetHour(10);
            rig.Use(At<BookshopCounter>());
            Assert.Contains("[Buy (25 wen)]*", rig.Screen);
            Assert.Contains("[Buy (120 wen)]*", rig.Screen);
            Assert.False(rig.Click("Buy (25 wen)"));
            rig.Click("Close");
            rig.Use(At<SchoolDesk>());
            Assert.False(rig.Click("Take a lesson (15 wen)"), rig.Screen);
            rig.Click("Close");
            Assert.Equal(10, gm.Wallet.Coins);

            rig.Use(At<StudyDesk>());
            Assert.Contains("no books", rig.Screen);

            c.HasPrimer = true;
            gm.Needs.Energy = 5f;
            rig.Use(At<StudyDesk>());
            Assert.Contains("too tired", rig.Screen);
            Fit(rig);
            rig.SetHour(23);
            rig.Use(At<StudyDesk>());
            Assert.Contains("too dark", rig.Screen);
            Assert.Equal(0f, c.Learning);
            Assert.Equal(-1, c.StudyDay);

            rig.SetHour(7);
            rig.Use(At<SchoolDesk>());
            Assert.Null(gm.MenuBuilder);
            Assert.Contains("schoolroom is empty", rig.Screen);
        }

        /// <summary>A guarantor by talk, the roll, the hall on autumn day 10, the road to the capital.</summary>
        [Fact]
        public void Exams_GuarantorRegisterHallCapital()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var c = gm.Career;
            // (through the hours, so the schoolmaster's day moves him to his school)
            GoTo(rig, gm.Clock.DayIndex, 10);
            gm.Wallet.Earn(40);

            // A stranger won't stand guarantor; the schoolmaster does once he likes and trusts you.
            var teacher = gm.Npcs.All.Find(r => r.Role == NpcRole.Teacher);
            TalkTo(rig, teacher);
            Assert.True(rig.Click("Ask them to vouch for you"), rig.Screen);
            Assert.True(rig.Until(() => !gm.Talk.Waiting));
            Assert.Equal(-1, c.GuarantorId);
            Assert.True(rig.Click("Leave (Esc)"), rig.Screen);
            Assert.False(gm.Talk.Active);
            var mind = gm.Social.MindOf(teacher.Id);
            mind.Affinity = 45f; mind.Trust = 50f;
            TalkTo(rig, teacher);
            Assert.True(rig.Click("Ask them to vouch for you"), rig.Screen);
            Assert.True(rig.Until(() => !gm.Talk.Waiting));
            Assert.Equal(teacher.Id, c.GuarantorId);
            Assert.True(rig.Click("Leave (Esc)"), rig.Screen);
            Assert.False(gm.Talk.Active);

            // The roll opens on year-day 30.
            var board = At<ExamBoard>();
            int year = Scholar.YearOf(gm.Clock.DayIndex);
            GoTo(rig, year * 120 + 20, 10);
            rig.Use(board);
            Assert.Contains("[Register (30 wen)]*", rig.Screen);
            rig.Click("Close");
            GoTo(rig, year * 120 + 32, 10);
            int coins = gm.Wallet.Coins;
            rig.Use(board);
            Assert.True(rig.Click("Register (30 wen)"), rig.Screen);
            Assert.Equal(year, c.RegisteredYear);
            Assert.Equal(coins - 30, gm.Wallet.Coins);
            rig.Click("Close");

            // The hall opens at the Hour of Mao; with learning 96 no roll of the dice can fail.
            c.Learning = 96f;
            GoTo(rig, year * 120 + Scholar.PrefecturalDayOfYear, 5);
            Fit(rig);
            rig.Use(board);
            Assert.Contains("[Enter the hall (9 hours)]*", rig.Screen);
            rig.Click("Close");
            rig.SetHour(7);
            double t0 = gm.Clock.TotalMinutes;
            rig.Use(board);
            Assert.True(rig.Click("Enter the hall (9 hours)"), rig.Screen);
            Assert.Equal(Degree.Recommended, c.Degree);
            Assert.True(gm.Clock.TotalMinutes - t0 >= 540, "the exam takes the day");

            // Next spring: the road costs 150 wen; with learning 100 the capital's 80 is certain.
            int spring = (year + 1) * 120 + 1;
            GoTo(rig, spring, 8);
            Fit(rig);
            c.Learning = 100f;
            gm.Wallet.TrySpend(gm.Wallet.Coins);
            gm.Wallet.Earn(100);
            rig.Use(board);
            Assert.Contains("[Set out for the capital]*", rig.Screen);
            rig.Click("Close");
            gm.Wallet.Earn(100);
            coins = gm.Wallet.Coins;
            rig.Use(board);
            Assert.True(rig.Click("Set out for the capital"), rig.Screen);
            Assert.True(rig.Until(() => gm.State == Ancient.Core.GameState.Playing && gm.Fade <= 0f, 3000));
            Assert.Equal(Degree.Jinshi, c.Degree);
            Assert.Equal(Office.Registrar, c.Office);
            Assert.True(gm.Clock.DayIndex >= spring + 25, "the journey takes weeks");
            // The result stands above the weeks' news, not replaced by it.
            Assert.Contains("You pass the departmental exam", rig.Screen);
            Assert.True(gm.Wallet.Coins <= coins - 150, "the road cost 150 wen");
        }

        /// <summary>
        /// Puts the player by the school in lesson hours and opens talk with the schoolmaster.
        /// The crosshair cannot follow a walking man, so each try waits till he stands still in
        /// his schoolroom; others may pass in front of him, hence the tries.
        /// </summary>
        private static void TalkTo(Rig rig, NPCRecord teacher)
        {
            var talk = rig.Gm.Talk;
            var school = new Vector3(-28f, 0f, 5.2f);
            rig.Gm.Controller.Teleport(new Vector3(-28f, 0.1f, 3f), 0f);
            // A crowded street can fill the body cap before he is drawn in.
            if (rig.Gm.Bubble.BodyOf(teacher.Id) == null) rig.Gm.Bubble.Summon(teacher, school);
            for (int i = 0; i < 6 && talk.Npc != teacher; i++)
            {
                if (talk.Active) rig.Click("Leave (Esc)");
                Vector3 last = Vector3.zero;
                Assert.True(rig.Until(() =>
                {
                    var b = rig.Gm.Bubble.BodyOf(teacher.Id);
                    bool still = b != null && (b.transform.position - last).sqrMagnitude < 1e-6f && Vector3.Distance(last, school) < 6f;
                    last = b != null ? b.transform.position : Vector3.zero;
                    return still;
                }, 3000), "the schoolmaster stands in his school");
                if (rig.Aim(rig.Gm.Bubble.BodyOf(teacher.Id))) rig.Key(UnityEngine.InputSystem.Key.E);
            }
            Assert.True(talk.Npc == teacher, rig.Screen);
        }

        /// <summary>The label of the first enabled button on the screen that starts with <paramref name="start"/>.</summary>
        private static string Button(string start)
        {
            string b = Host.GuiText.FirstOrDefault(t => t.StartsWith("[" + start) && t.EndsWith("]"));
            Assert.True(b != null, "no button " + start);
            return b.Substring(1, b.Length - 2);
        }

        /// <summary>Puts the player in office from today (a degree and years away in a real life), today's duty not yet done.</summary>
        private static void Appoint(Rig rig, Office office)
        {
            var c = rig.Gm.Career; int day = rig.Gm.Clock.DayIndex;
            c.Degree = Degree.Jinshi; c.Office = office; c.OfficeSince = day; c.LastDutyDay = day - 1;
        }

        /// <summary>A Registrar takes the purse, then rules, is paid, rests every tenth day; the desk is barred out of hours.</summary>
        [Fact]
        public void Office_PetitionBribeRestAndSalary()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var c = gm.Career;

            // A working day whose petition comes with a purse from the side in the wrong, read
            // on the morning itself, as the desk reads it.
            int day = gm.Clock.DayIndex;
            do GoTo(rig, ++day, 9);
            while (Scholar.RestDay(day) || Scholar.PetitionFor(day, gm.WorldSeed, gm.Npcs.All, gm.Social) is not { BribeFrom: >= 0 });
            Appoint(rig, Office.Registrar);
            var desk = At<YamenDesk>();
            rig.Use(desk);
            Assert.DoesNotContain("[Heavy]", rig.Screen);
            string take = Button("Take the ");
            int purse = int.Parse(take.Split(' ')[2]);
            int coins = gm.Wallet.Coins;
            Assert.True(rig.Click(take), rig.Screen);
            Assert.Equal(coins + purse, gm.Wallet.Coins);
            Assert.Equal(2, c.Corruption);
            Assert.Equal(day, c.LastDutyDay);
            Assert.Contains("heard today's petitions", rig.Screen);
            rig.Click("Close");

            // The next working day: an honest ruling moves merit one way or the other.
            int next = WorkDay(day + 1);
            GoTo(rig, next, 9);
            rig.Use(desk);
            int merit = c.Merit;
            double t0 = gm.Clock.TotalMinutes;
            Assert.True(rig.Click(Button("Rule for ")), rig.Screen);
            Assert.Equal(next, c.LastDutyDay);
            Assert.NotEqual(merit, c.Merit);
            Assert.True(gm.Clock.TotalMinutes - t0 >= 180, "a hearing takes three hours");
            rig.Click("Close");

            // The salary comes at midnight: 40 wen a day for a Registrar (a town thief may take
            // a share from a purse of 40, never all of it).
            Salary(rig, next + 1, 40);

            // Every tenth day no petitions are heard.
            int rest = next + 1;
            while (!Scholar.RestDay(rest)) rest++;
            GoTo(rig, rest, 9);
            rig.Use(desk);
            Assert.Contains("tenth-day rest", rig.Screen);
            Assert.DoesNotContain(Host.GuiText, t => t.StartsWith("[Rule for "));
            rig.Click("Close");

            // Out of office hours the gates are barred.
            rig.SetHour(18);
            rig.Use(desk);
            Assert.Null(gm.MenuBuilder);
            Assert.Contains("gates are barred", rig.Screen);
        }

        /// <summary>Empties the purse and runs to the given midnight: the day's pay lands in it.</summary>
        private static void Salary(Rig rig, int day, int pay)
        {
            var gm = rig.Gm;
            gm.Wallet.TrySpend(gm.Wallet.Coins);
            int earned = gm.Career.SalaryEarned;
            GoTo(rig, day, 0.5f);
            Assert.Equal(earned + pay, gm.Career.SalaryEarned);
            Assert.True(gm.Wallet.Coins >= pay * 3 / 4, "the pay reached the purse");
        }

        /// <summary>A Registrar with merit is promoted after thirty days; the Magistrate sets the levy.</summary>
        [Fact]
        public void Office_PromotionAndLevy()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var c = gm.Career;
            int day = gm.Clock.DayIndex;
            Appoint(rig, Office.Registrar);
            c.OfficeSince = day - 30; c.LastDutyDay = day; c.Merit = 30;
            GoTo(rig, WorkDay(day + 1), 9);
            Assert.Equal(Office.Magistrate, c.Office);

            rig.Use(At<YamenDesk>());
            Assert.Contains("[Normal]*", rig.Screen);
            Assert.True(rig.Click("Heavy"), rig.Screen);
            Assert.Equal(TaxLevel.Heavy, c.Tax);
            Assert.Contains("[Heavy]*", rig.Screen);
            rig.Click("Close");
            // A heavy levy puts 60 wen a day on top of the magistrate's 90.
            Salary(rig, gm.Clock.DayIndex + 1, 150);
        }

        /// <summary>A Magistrate convicts one case, dismisses another and buries his own.</summary>
        [Fact]
        public void Bench_ConvictDismissAndBury()
        {
            using var rig = new Rig();
            var gm = rig.Gm; var s = gm.Crimes;
            Appoint(rig, Office.Magistrate);
            int day = gm.Clock.DayIndex;
            var folk = gm.Npcs.All.FindAll(r => !r.Away(day) && r.Role == NpcRole.Townsfolk);
            CrimeCase Assault(int k)
            {
                var f = Justice.Open(s, CrimeKind.Assault, folk[k].Id, folk[k + 1].Id, day - 1, 600, "market_street", "market street", 0, false);
                f.VictimAware = true;
                Justice.AddWitness(f, folk[k + 1].Id, 0.95f, folk[k].Id).Reported = true;
                Justice.AddWitness(f, folk[k + 2].Id, 0.8f, folk[k].Id).Reported = true;
                Justice.MarkReported(f, day - 1, folk[k + 1].Id);
                return f;
            }
            var convict = Assault(0);
            var dismiss = Assault(3);
            // A day's investigating, and both land on the Magistrate's desk.
            GoTo(rig, WorkDay(day + 1), 8);
            Assert.True(convict.OnDocket && dismiss.OnDocket);
            // The player's own deed, already before him.
            var mine = Justice.Open(s, CrimeKind.Assault, -1, folk[6].Id, gm.Clock.DayIndex - 1, 600, "market_street", "market street", 0, false);
            Justice.MarkReported(mine, gm.Clock.DayIndex, folk[6].Id);
            mine.OnDocket = true; mine.DocketDay = gm.Clock.DayIndex;

            rig.Use(At<YamenDesk>());
            Assert.True(rig.Click(Button("Convict " + folk[0].Name)), rig.Screen);
            Assert.True(convict.Status == CaseStatus.Closed && convict.Accused == folk[0].Id);
            Assert.True(gm.Npcs.Get(folk[0].Id).Away(gm.Clock.DayIndex), "the guilty are punished");
            Assert.Equal(gm.Clock.DayIndex, gm.Career.LastDutyDay);

            // One "Dismiss" button per case still on the docket: the first is the second assault's.
            int corruption = gm.Career.Corruption;
            Assert.True(rig.Click("Dismiss for want of proof"), rig.Screen);
            Assert.True(dismiss.Status == CaseStatus.Unsolved && dismiss.Accused == -2 && !dismiss.Buried);
            Assert.Equal(corruption, gm.Career.Corruption);

            Assert.True(rig.Click("Bury the case"), rig.Screen);
            Assert.True(mine.Buried && mine.Status == CaseStatus.Unsolved);
            Assert.Equal(corruption + 3, gm.Career.Corruption);
        }
    }
}
