/*
 * Builds the game's crime screens and journal pages: what the player can do to a targeted NPC, the
 * fence, the grievance drum, a trial, the magistrate's docket, the player's crime log, and facts
 * describing what an NPC knows about the player. Screens read case state from gm.Crimes, and their
 * buttons hand the actual work to gm.Law or gm.Wallet. These methods mostly decide which rows
 * appear and whether each button is enabled. Ids follow one convention throughout: -1 is the
 * player and -2 is nobody. Drum keeps one static field, the case being accused, across calls; its
 * buttons set and clear it, and ResetDrum clears it from outside.
 */
using System;
using System.Collections.Generic;
using Ancient.Core;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.Society;

namespace Ancient.UI
{
    public static class CrimeMenus
    {
        /// <summary>
        /// Turns an id into display text. -1 gives "you" and -2 gives "nobody". Any other id gives
        /// the NPC's name, or "someone" when the lookup returns null or the name is null.
        /// </summary>
        private static string Who(GameManager gm, int id)
        {
            return id == -1 ? "you" : id == -2 ? "nobody" : gm.Npcs.Get(id)?.Name ?? "someone";
        }

        /// <summary>
        /// Builds the options for a targeted NPC. The bribe section appears only for a constable
        /// while the player is wanted, and the hush section only if this NPC witnessed one of the
        /// player's crimes. The planting row appears only if the player carries something. The
        /// crime buttons always appear.
        /// </summary>
        public static Menu DarkDeeds(GameManager gm, NPCBody b)
        {
            var law = gm.Law; var state = gm.Crimes; var rec = b.Record;
            var m = new Menu(rec.Name + " (" + rec.Title + ")", state.Disguised ? "Your face is hidden under the bamboo hat and cloth." : "Your face is bare. Anyone watching will know you. (G puts on a disguise, if you have one.)");
            if (rec.Role == NpcRole.Constable && state.Wanted)
            {
                // The severity floor is 1, so an empty charge list still produces a price.
                // Otherwise the highest severity among the charges is used; charges of severity 2
                // and 4 price the bribe at 4.
                int sev = 1;
                foreach (var c in law.Charges()) sev = Math.Max(sev, c.Severity);
                int price = Justice.ConstableBribe(sev);
                m.Line("You are wanted by the yamen.", true);
                // The button is enabled only while the wallet covers the price. The outcome,
                // including refusal, is decided in law.BribeConstable.
                m.Row($"Press {price} wen into his hand and hope he loses the warrant. If he refuses, that's bribery on top.")
                 .Button($"Bribe him ({price} wen)", () => law.BribeConstable(b), gm.Wallet.Coins >= price);
            }
            CrimeCase against;
            // against is filled by the out parameter and is read only after checking that a
            // witness record was returned.
            var witness = law.WitnessAgainstYou(rec.Id, out against);
            if (witness != null)
            {
                var p = gm.Social.PersonaOf(rec);
                // The hush price depends on both the crime's severity and this NPC's social
                // persona, so the same crime can cost different amounts with different witnesses.
                int price = Justice.HushPrice(against.Severity, p);
                m.Line($"They saw your {Justice.KindLabel(against.Kind)} at the {against.Place}" + (witness.Reported ? " and have already been to the yamen." : "."), true);
                m.Row("Buy their silence, or frighten them into it. Fail, and they go straight to the constables.")
                 .Button($"Pay them to forget ({price} wen)", () => law.Hush(b, against, witness), gm.Wallet.Coins >= price)
                 .Button("Threaten them", () => law.Threaten(b, against, witness), true);
            }
            m.Line("Crimes", true);
            m.Row("Behind them, in a crowd or in the dark is best.")
             .Button("Pick their pocket", () => law.Pickpocket(b), true)
             .Button("Rob them (beat and take the purse)", () => law.Beat(b, true), true)
             .Button("Beat them", () => law.Beat(b, false), true);
            // Only the text depends on the knife. The kill button is enabled either way.
            m.Row(state.HasKnife ? "With your knife, it will be quick." : "With your bare hands. They may fight free.")
             .Button("Kill " + rec.Name, () => law.Kill(b), true);
            var items = Curios.Carried(state);
            if (items.Count > 0)
            {
                var r = m.Row("Slip something incriminating among their things:");
                // Each button's lambda captures its own item copy, so every button plants the item
                // it was built for.
                foreach (var it in items) { var item = it; r.Button("Plant the " + item.Name, () => law.Plant(b, item), true); }
            }
            m.Row().Button("Walk away", gm.CloseMenu, true);
            return m;
        }

        /// <summary>
        /// The fence screen sells the player's carried non-weapon items, offers the disguise and
        /// the knife, and summarises rumours about the player's own cases.
        /// </summary>
        public static Menu Fence(GameManager gm)
        {
            var state = gm.Crimes; var law = gm.Law;
            var m = new Menu("The fence's sampan (销赃)", "A lantern under an awning, a man who never asks where things came from.");
            m.Line("Sell hot goods (40% of their worth)", true);
            var sellable = Curios.Carried(state).FindAll(i => !i.Weapon);
            if (sellable.Count == 0) m.Line("You have nothing he'd want.");
            foreach (var it in sellable)
            {
                var item = it;
                // The shown price is 40% of value, rounded down, with a floor of 1: value 12 gives
                // 24/5 = 4, and value 2 gives 0, raised to 1. The amount actually paid is decided
                // by law.Fence, whose message is toasted.
                m.Row(item.Name ?? "").Button($"Sell ({Math.Max(1, item.Value * 2 / 5)} wen)", () => gm.Toast(law.Fence(item), 6f), true);
            }
            m.Line("Tools of the trade", true);
            // TrySpend is checked again inside the action, so the purchase only happens if the
            // coins are still there when the button is clicked. Once the item is owned, the button
            // is disabled and reads "Owned".
            m.Row("A bamboo hat and face cloth. Witnesses won't know your face (G to put it on or take it off).")
             .Button(state.HasDisguise ? "Owned" : "Buy (20 wen)", () => { if (gm.Wallet.TrySpend(Balance.DisguisePrice)) { state.HasDisguise = true; gm.Toast("You stuff the hat and cloth into your bundle. (G to wear them)", 4f); } }, !state.HasDisguise && gm.Wallet.Coins >= Balance.DisguisePrice);
            m.Row("A short butcher's knife. For when words won't do.")
             .Button(state.HasKnife ? "Owned" : "Buy (25 wen)", () => { if (gm.Wallet.TrySpend(Balance.KnifePrice)) { state.HasKnife = true; gm.Toast("You tuck the knife into your sash.", 4f); } }, !state.HasKnife && gm.Wallet.Coins >= Balance.KnifePrice);
            m.Line("Word on the street", true);
            int shown = 0;
            foreach (var c in state.Cases)
            {
                // Only cases where the player is the culprit feed the rumours.
                if (c.Culprit != -1) continue;
                // Closed cases drop out 10 days after the crime, while open cases stay regardless
                // of age. A crime on day 3 that is no longer open is hidden from day 13 on.
                if (!c.Open && gm.Clock.DayIndex - c.Day >= 10) continue;
                shown++;
                // eyes counts witnesses who name the player and have not been silenced.
                int eyes = c.Witnesses.FindAll(w => w.Accuses == -1 && !w.Silenced).Count;
                // A reported case reads differently depending on whether a warrant exists. For a
                // closed case, Accused of -1 means the player was punished; anyone else means a
                // scapegoat took the blame. Every other status falls through to "gone cold".
                string note = c.Status == CaseStatus.Unreported ? (eyes > 0 ? $"nobody's gone to the yamen yet, but {eyes} {(eyes == 1 ? "person knows" : "people know")} your face." : "nobody's talking.")
                            : c.Status == CaseStatus.Reported ? (gm.Crimes.Warrants.Contains(c.Id) ? "there's a warrant out with your name on it." : $"the constables are asking questions. {eyes} {(eyes == 1 ? "witness names" : "witnesses name")} you.")
                            : c.Status == CaseStatus.Closed ? (c.Accused == -1 ? "closed. You paid for it." : "closed. " + Who(gm, c.Accused) + " took the blame.")
                            : "gone cold.";
                m.Line("· The " + Justice.KindLabel(c.Kind) + " at the " + c.Place + ": " + note);
            }
            if (shown == 0) m.Line("\"Quiet nights. Nobody's looking for you, friend.\"");
            m.Row().Button("Leave", gm.CloseMenu, true);
            return m;
        }

        /// <summary>
        /// Holds the id of the case chosen for accusation, or -1 for none. It is static, so the
        /// choice survives between calls to Drum until an accusation, a confession, leaving, or
        /// ResetDrum clears it.
        /// </summary>
        private static int _accuseCase = -1;
        public static void ResetDrum() => _accuseCase = -1;

        public static Menu Drum(GameManager gm)
        {
            var state = gm.Crimes; var law = gm.Law; int day = gm.Clock.DayIndex;
            var m = new Menu("The Grievance Drum (鸣冤鼓)", "Anyone may beat the drum to bring a wrong before the magistrate.");
            m.Line("Report a crime done to you", true);
            // Lists only cases where the player is the victim and nothing has been reported yet;
            // reporting goes through law.ReportTheft.
            var wronged = state.Cases.FindAll(c => c.Victim == -1 && c.Status == CaseStatus.Unreported);
            if (wronged.Count == 0) m.Line("Nobody has wronged you lately.");
            foreach (var c in wronged)
            {
                var cc = c;
                m.Row($"{Justice.KindLabel(c.Kind)} at the {c.Place}, day {c.Day + 1} ({c.Loot} wen)")
                 .Button("Report it", () => gm.Toast(law.ReportTheft(cc), 7f), true);
            }
            m.Line("Accuse someone", true);
            m.Line("Name a culprit for an open or unsolved case. Your word counts for more if people respect you. Lie, and if it comes out you take the punishment yourself (诬告反坐).", false);
            // Accusable cases are open cases, or unsolved ones less than 20 days old. False
            // accusation and bribery cases are excluded, and so are never-reported ones.
            // Unreported crimes committed against the player by someone else are also left out;
            // those appear in the report section above instead.
            var open = state.Cases.FindAll(c => c.Kind != CrimeKind.FalseAccusation && c.Kind != CrimeKind.Bribery &&
                (c.Open || (c.Status == CaseStatus.Unsolved && day - c.Day < 20)) && c.Status != CaseStatus.NeverReported &&
                !(c.Status == CaseStatus.Unreported && c.Culprit != -1 && c.Victim == -1));
            if (open.Count == 0) m.Line("There are no open cases to speak of.");
            foreach (var c in open)
            {
                var cc = c;
                // The selected case's button is disabled and reads "Choosing...". Days are stored
                // from zero, so they are shown plus one.
                m.Row($"{Justice.KindLabel(c.Kind)} at the {c.Place}, day {c.Day + 1}" + (c.Victim >= 0 ? " (victim: " + Who(gm, c.Victim) + ")" : "")).Button(_accuseCase == c.Id ? "Choosing..." : "Accuse someone", () => { _accuseCase = cc.Id; }, _accuseCase != c.Id);
            }
            var target = state.Case(_accuseCase);
            // Re-checks the stored case: if it has closed since it was chosen, the picker is
            // hidden, although _accuseCase keeps its value.
            if (target != null && (target.Open || target.Status == CaseStatus.Unsolved))
            {
                m.Line("Whom do you accuse of the " + Justice.KindLabel(target.Kind) + "?", true);
                var row = m.Row();
                int n = 0;
                foreach (var r in gm.Npcs.All)
                {
                    // Away NPCs, the victim and the magistrate can never be named.
                    if (r.Away(day) || r.Id == target.Victim || r.Role == NpcRole.Magistrate) continue;
                    // A candidate must either be known to the player or appear in the case, as a
                    // witness or as someone a witness accuses.
                    if (!gm.Social.Knows(r.Id) && !target.Witnesses.Exists(w => w.NpcId == r.Id || w.Accuses == r.Id)) continue;
                    var who = r;
                    row.Button(r.Name, () => { gm.Toast(law.Accuse(target, who), 10f); _accuseCase = -1; });
                    // Starts a new row after every fourth name, at n = 4, 8 and so on.
                    if (++n % 4 == 0) row = m.Row();
                }
                if (n == 0) m.Line("You don't know anyone well enough to name them. (Talk to people first.)");
            }
            m.Line("Confess", true);
            m.Row("Give yourself up for your open crimes. The court is lighter on those who confess.").Button("Confess", () => { _accuseCase = -1; law.Confess(); });
            m.Row().Button("Leave", () => { _accuseCase = -1; gm.CloseMenu(); });
            return m;
        }

        /// <summary>
        /// Shows the trial. With no charges it offers only a Leave button that closes the modal.
        /// Otherwise it lists the charges, rates the evidence, and offers confession or denial, a
        /// bribe, and, for office holders, giving up rank.
        /// </summary>
        public static Menu Trial(GameManager gm, string how)
        {
            var law = gm.Law;
            var charges = law.Charges();
            var m = new Menu("Before the Magistrate (公堂)", how + " You are forced to kneel on the stone floor of the hall.");
            if (charges.Count == 0) { m.Row().Button("Leave", gm.CloseModal); return m; }
            m.Line("The charges", true);
            foreach (var c in charges)
            {
                m.Line($"{Justice.KindLabel(c.Kind)} at the {c.Place}, day {c.Day + 1}" + (c.Victim >= 0 ? ", against " + Who(gm, c.Victim) : ""));
                foreach (var n in c.Notes) m.Line("   · " + n);
            }
            float strength = law.CaseStrength(charges);
            var punish = law.SentenceFor(charges, law.Confessed);
            m.Line("The judgement", true);
            // Maps strength onto a word: 1.4 and above is "overwhelming", from 1 up to 1.4
            // "strong", from 0.6 up to 1 "thin", and below that "almost nothing". A strength of
            // 0.8 reads "thin".
            m.Line("The case against you is " + (strength >= 1.4f ? "overwhelming" : strength >= 1f ? "strong" : strength >= 0.6f ? "thin" : "almost nothing") +
                ". The law prescribes " + Justice.PunishmentLabel(punish) + ".");
            // The sentence was already computed with the confession flag, so a player who has
            // confessed is only offered that sentence. Otherwise confessing now gives
            // Justice.Lighter of it.
            if (law.Confessed)
            {
                m.Row("You have confessed. The court is lenient with a penitent.").Button("Accept " + Justice.PunishmentLabel(punish), () => law.Sentence(charges, punish, "You confessed."));
            }
            else
            {
                var lighter = Justice.Lighter(punish);
                m.Row("Confess and throw yourself on the court's mercy: " + Justice.PunishmentLabel(lighter) + ".").Button("Confess", () => law.Sentence(charges, lighter, "You confess and beg for mercy."));
                // The acquittal chance is shown as a whole percent; 0.35 displays as 35%.
                m.Row($"Deny everything. They will beat you to get the truth; if the proof is thin you may go free (about {Justice.AcquitChance(strength) * 100f:0}%). If not: {Justice.PunishmentLabel(punish)}.")
                 .Button("Plead innocent", law.PleadInnocent);
            }
            // Only the first charge's severity sets the judge's bribe. charges[0] exists because
            // an empty list returned earlier.
            int bribe = Justice.TrialBribe(charges[0].Severity);
            string jname = law.Judge != null ? "Magistrate " + law.Judge.Name : "the prefect's judge";
            m.Row($"Have a purse of {bribe} wen passed to {jname}. If he refuses, the sentence gets heavier.")
             .Button($"Bribe the judge ({bribe} wen)", law.BribeJudge, gm.Wallet.Coins >= bribe);
            // Giving up rank is offered only to an office holder, and only when the punishment
            // ranks below Exile in the Punishment order.
            if (gm.Career.Office != Ancient.Career.Office.None && punish < Punishment.Exile)
                m.Row("Under 官当 an official may give up his rank instead of taking the punishment.").Button("Surrender your office", law.TradeRank);
            return m;
        }

        /// <summary>
        /// Appends the magistrate's docket to an existing menu: reported cases placed on the
        /// player's desk, each with conviction buttons for the suspects, a dismiss button, and
        /// sometimes a bury option.
        /// </summary>
        public static void Docket(GameManager gm, Menu m)
        {
            var state = gm.Crimes; var law = gm.Law; int day = gm.Clock.DayIndex;
            // The fixed seed gives the same random sequence on every call, so with unchanged
            // inputs the suspect list does not change between builds.
            var ctx = law.Context(day, new Random(1));
            m.Line("Criminal cases", true);
            var pending = state.Cases.FindAll(c => c.OnDocket && c.Status == CaseStatus.Reported);
            if (pending.Count == 0) m.Line("No criminal cases wait for you. The constables bring them as they come.");
            foreach (var c in pending)
            {
                m.Line($"{Justice.KindLabel(c.Kind)} at the {c.Place}, day {c.Day + 1}" + (c.Victim >= 0 ? " — victim " + Who(gm, c.Victim) : "") + (c.Culprit == -1 ? "   (you know who really did this)" : ""));
                foreach (var n in c.Notes) m.Line("   · " + n);
                var suspects = Justice.Suspects(c, state, ctx);
                // Hours come from integer division; a DutyMinutes value of 150 would display as 2
                // hours.
                var row = m.Row($"Hearing it takes {Balance.DutyMinutes / 60} hours. Sentence by law: {Justice.PunishmentLabel(Justice.PunishmentFor(c.Severity))}.");
                var cc = c;
                foreach (var kv in suspects)
                {
                    // The player is never offered as a suspect here, and suspects weighted 0.05 or
                    // less are dropped. The rest are labelled strong at 1 or more, fair at 0.5 or
                    // more, and weak otherwise.
                    if (kv.Key == -1 || kv.Value <= 0.05f) continue;
                    int who = kv.Key;
                    row.Button($"Convict {Who(gm, who)} ({(kv.Value >= 1f ? "strong" : kv.Value >= 0.5f ? "fair" : "weak")} case)", () => Hear(gm, law.JudgeCase(cc, who)));
                }
                // Judging against -2, the "nobody" id, is how a case is dismissed.
                row.Button("Dismiss for want of proof", () => Hear(gm, law.JudgeCase(cc, -2)));
                // Burying is offered when the player is among the suspects or is the true culprit.
                if (suspects.ContainsKey(-1) || c.Culprit == -1)
                    m.Row("The file points at you. A magistrate can make files disappear.").Button("Bury the case", () => Hear(gm, law.BuryCase(cc)));
            }
        }

        /// <summary>
        /// Every docket decision costs duty time and energy. It records today as a duty day and
        /// resets the missed-duty counter before showing the verdict. The verdict string is
        /// computed by the caller before this runs, so judgement happens before time passes.
        /// </summary>
        private static void Hear(GameManager gm, string msg)
        {
            gm.PassTime(Balance.DutyMinutes, Balance.DutyEnergy);
            gm.Career.LastDutyDay = gm.Clock.DayIndex;
            gm.Career.MissedDuty = 0;
            gm.Toast(msg, 9f);
        }

        /// <summary>
        /// Appends the player's crime journal: warrant warning, gear, incriminating items, up to 15
        /// of the player's crimes, crimes against the player, the latest town news, and the
        /// conviction record.
        /// </summary>
        public static void CrimesPage(GameManager gm, Menu m)
        {
            var state = gm.Crimes; var law = gm.Law; int day = gm.Clock.DayIndex;
            if (state.Wanted)
                m.Line("WANTED: the yamen has a warrant out for you. Constables will seize you on sight. Bribe one (F), wear a disguise (G), or give yourself up at the grievance drum.", true);
            m.Line("Disguise: " + (state.HasDisguise ? (state.Disguised ? "worn" : "carried (G)") : "none") + " · Knife: " + (state.HasKnife ? "yes" : "no") + (state.Record.Count > 0 ? $" · Convictions: {state.Record.Count}" : ""));
            m.Line("What you carry that could hang you", true);
            var carried = state.ItemsOn(-1);
            if (carried.Count == 0) m.Line("Nothing incriminating.");
            foreach (var it in carried)
            {
                var item = it;
                // Items on display in the player's shop are only listed. Anything else gets a
                // disposal button, whose wording depends on whether the player is at the river.
                if (Curios.OnShelf(item))
                {
                    m.Line($"{item.Name} (in the curio tray at your {gm.Estate.Prop(item.Shelf)?.Name ?? "shop"}, asking {item.ShelfPrice} wen)");
                }
                else
                {
                    m.Row(item.Name + (item.Weapon ? " (evidence of murder)" : $" (worth about {item.Value} wen; the fence buys at night, or display it in your shop)"))
                        .Button(law.AtRiver ? (item.Weapon ? "Wash it in the river" : "Throw it in the river") : "Bury it here", () => gm.Toast(law.Dispose(item), 6f), true);
                }
            }
            m.Line("Your crimes", true);
            int shown = 0;
            // Walks the cases from newest to oldest. shown only counts the player's own crimes, so
            // the limit of 15 applies to lines displayed, not to cases scanned.
            for (int i = state.Cases.Count - 1; i >= 0 && shown < 15; i--)
            {
                var c = state.Cases[i];
                if (c.Culprit != -1) continue;
                shown++;
                // Unlike the fence's count, this one also requires an NPC id of 0 or more.
                int eyes = c.Witnesses.FindAll(w => w.Accuses == -1 && !w.Silenced && w.NpcId >= 0).Count;
                // For unsolved cases, "bought off" takes precedence over "buried". Any status not
                // matched falls through to "never reported".
                string st = c.Status == CaseStatus.Unreported ? (eyes > 0 ? $"not reported yet; {eyes} {(eyes == 1 ? "witness knows" : "witnesses know")} it was you" : "not reported")
                          : c.Status == CaseStatus.Reported ? (state.Warrants.Contains(c.Id) ? "WARRANT ISSUED" : c.OnDocket ? "on your own desk at the yamen" : "under investigation")
                          : c.Status == CaseStatus.Closed ? (c.Accused == -1 ? "you were sentenced to " + Justice.PunishmentLabel(c.Sentence) : Who(gm, c.Accused) + " was convicted in your place (" + Justice.PunishmentLabel(c.Sentence) + ")")
                          : c.Status == CaseStatus.Unsolved ? (c.BoughtOff ? "bought off" : c.Buried ? "buried by you" : "unsolved")
                          : "never reported";
                m.Line($"Day {c.Day + 1}: {Justice.KindLabel(c.Kind)} at the {c.Place}" + (c.Victim >= 0 ? " (" + Who(gm, c.Victim) + ")" : "") + " — " + st);
            }
            if (shown == 0) m.Line("Your hands are clean. (Look at someone or a stall and press F for darker work.)");
            m.Line("Crimes against you", true);
            // Crimes against the player are listed regardless of age.
            var wronged = state.Cases.FindAll(c => c.Victim == -1);
            if (wronged.Count == 0) m.Line("None.");
            foreach (var c in wronged)
                m.Line($"Day {c.Day + 1}: {Justice.KindLabel(c.Kind)} ({c.Loot} wen) — " +
                       (c.Status == CaseStatus.Unreported ? "not reported (beat the grievance drum at the yamen)" :
                        c.Status == CaseStatus.Reported ? "under investigation" :
                        c.Status == CaseStatus.Closed ? Who(gm, c.Accused) + " convicted" : "unsolved"));
            m.Line("Town news", true);
            if (state.News.Count == 0) m.Line("A quiet town.");
            // Shows at most the last 8 news items, newest first; with 20 items, i runs from 19
            // down to 12.
            for (int i = state.News.Count - 1; i >= 0 && i >= state.News.Count - 8; i--)
                m.Line($"Day {state.News[i].Day + 1}: {state.News[i].Text}");
            foreach (var r in state.Record) m.Line("Your record: " + r);
        }

        /// <summary>
        /// Collects facts for NPC r about the player. It adds at most three case facts from the
        /// last 20 days, then up to two recent news items, then the wanted notice. fearsPlayer is
        /// set when r knows the player harmed them or saw the player commit a crime without being
        /// silenced.
        /// </summary>
        public static void Facts(GameManager gm, NPCRecord r, List<string> facts, out bool fearsPlayer)
        {
            fearsPlayer = false;
            var state = gm.Crimes; if (state == null) return;
            int day = gm.Clock.DayIndex; int added = 0;
            foreach (var c in state.Cases)
            {
                // Uses continue rather than break, so the loop still runs to the end but adds
                // nothing once three facts exist.
                if (day - c.Day > 20 || added >= 3) continue;
                var w = c.Witnesses.Find(x => x.NpcId == r.Id);
                string vic = c.Victim == r.Id ? "you" : Who(gm, c.Victim);
                if (c.Victim == r.Id && c.VictimAware)
                {
                    // If the victim also witnessed the player, they know it was the person in
                    // front of them; a pickpocketing then reads as an attempted robbery. Otherwise
                    // they recall only "someone", plus any NPC a witness record has them accusing.
                    facts.Add(w != null && w.Accuses == -1
                        ? "The person in front of you " + (c.Kind == CrimeKind.Pickpocket ? "tried to rob" : Justice.Verb(c.Kind)) + " you at the " + c.Place + " " + Ago(day - c.Day) + ". You are frightened and furious."
                        : "Someone " + Past(c.Kind) + " you at the " + c.Place + " " + Ago(day - c.Day) + (w != null && w.Accuses >= 0 ? "; you think it was " + Who(gm, w.Accuses) + "." : "; you don't know who."));
                    if (w != null && w.Accuses == -1) fearsPlayer = true;
                    added++;
                }
                else if (w != null && w.Accuses == -1 && !w.Silenced)
                {
                    facts.Add("You saw the person in front of you " + Justice.Verb(c.Kind) + " " + vic + " at the " + c.Place + " " + Ago(day - c.Day) + ". You are wary of them and keep your distance.");
                    fearsPlayer = true;
                    added++;
                }
                else if (w != null && w.Silenced && w.Accuses == -1)
                {
                    // A silenced witness still knows, but is told to stay quiet unless the player
                    // raises it.
                    facts.Add("You saw the person in front of you " + Justice.Verb(c.Kind) + " " + vic + ", but you have agreed to say nothing. Do not mention it unless they do.");
                    added++;
                }
            }
            for (int i = state.News.Count - 1; i >= 0 && i >= state.News.Count - 2; i--)
                if (day - state.News[i].Day <= 10) facts.Add(state.News[i].Text.Replace("the player", "a young commoner"));
            if (state.Wanted) facts.Add("The constables are hunting a wanted criminal; the description fits the person in front of you.");
        }

        /// <summary>
        /// Zero or negative day gaps both read "today".
        /// </summary>
        private static string Ago(int d) { return d <= 0 ? "today" : d == 1 ? "yesterday" : d + " days ago"; }
        /// <summary>
        /// Supplies the victim-side verb when the culprit is unknown. Murder reads "tried to kill"
        /// because the victim is speaking, and any kind not listed reads "beat".
        /// </summary>
        private static string Past(CrimeKind k)
        {
            switch (k)
            {
                case CrimeKind.Pickpocket: return "picked the pocket of";
                case CrimeKind.TillTheft: return "stole from";
                case CrimeKind.Robbery: return "robbed";
                case CrimeKind.Murder: return "tried to kill";
                default: return "beat";
            }
        }
    }
}
