using System.Collections.Generic;
using Ancient.Core;
using Ancient.Enemies;
using Ancient.NPC;

namespace Ancient.UI
{
    /// <summary>The encounter menu and the "people who hate you" page.</summary>
    public static class EnemyMenus
    {
        public static Menu Encounter(GameManager gm, EnemyDirector d)
        {
            var e = d.Fight;
            if (e == null) return new Menu("...", null);
            // The title depends on whether he caught you in bed; e.Last is passed through to the
            // Menu constructor unchanged.
            var menu = new Menu(e.InBed ? "In the dark (夜袭)" : "Ambush! (伏击)", e.Last);
            menu.Line(string.Format("Health {0:0} · {1}", gm.Needs.Health,
                    gm.Crimes.HasKnife ? "you have your knife" : "bare hands")
                + (d.GuardHere ? " · your bodyguard is with you" : ""));

            // While he is still fighting, the menu offers ways to survive. Once he is subdued, it
            // offers only ways to deal with him.
            if (!e.Subdued)
            {
                // Odds is scaled by 100 and rounded for display, so 0.35 shows as "35%" next to
                // the label from Feuds.OddsLabel.
                float odds = d.Odds(e);
                menu.Row($"Your chances in a fight: {Feuds.OddsLabel(odds)} ({odds * 100f:0}%).")
                    .Button("Fight back", d.DoFight);
                // Running is offered only in a street ambush, never when he is at your bed.
                if (!e.InBed)
                    menu.Row("Run for it. He's fast, but you know these streets.")
                        .Button("Run", d.DoRun);
                menu.Row($"Shout for help. Chance someone comes: {d.HelpChance(e) * 100f:0}%.")
                    .Button("Shout \"Murder!\"", d.DoShout);
                // Buying off applies only to a hired blade. The button receives CanAfford(price)
                // as its third argument, so it reflects whether the wallet covers the price at the
                // moment the menu is built.
                if (e.Plot.Kind == PlotKind.HiredBlade)
                {
                    int price = d.BuyOffPrice(e);
                    menu.Row("He's only in it for money. Offer more than he was paid, and he may tell you who sent him.")
                        .Button($"Offer {price} wen", d.DoBuyOff, gm.Wallet.CanAfford(price));
                }
                // Begging is offered only when the plot's kind is Revenge.
                if (e.Plot.Kind == PlotKind.Revenge)
                    menu.Row("Fall to your knees and beg forgiveness.")
                        .Button("Beg for your life", d.DoBeg);
            }
            else
            {
                menu.Line("He's beaten. What now?", true);
                menu.Row("The yamen will beat the truth out of him, and punish whoever paid him.")
                    .Button("Drag him to the yamen", d.TakeToYamen);
                // Interrogation is hidden once the plot is exposed, because you already know who
                // paid.
                if (e.Plot.Kind == PlotKind.HiredBlade && !e.Plot.Exposed)
                    menu.Row("Make him talk first.").Button("\"Who sent you?\"", d.Interrogate);
                menu.Row("Let him crawl away. He'll owe you.").Button("Let him go", d.LetGo);
            }
            return menu;
        }

        /// <summary>
        /// Unlike Encounter, this method appends sections to a menu the caller owns: protection,
        /// enemies, unnamed schemes, confessions, then recent notes.
        /// </summary>
        public static void EnemiesPage(GameManager gm, Menu m)
        {
            EnemyState s = gm.Enemies;
            EnemyDirector d = gm.Foes;
            int day = gm.Clock.DayIndex;
            m.Line("Your protection", true);
            // A guard id of -1 or below means no bodyguard; the encounter menu's GuardHere also
            // needs him not to be away.
            if (s.Guard >= 0)
            {
                NPCRecord g = gm.Npcs.Get(s.Guard);
                // The null-conditional access means a guard id with no NPC record still produces
                // the row, just with blank name and title.
                m.Row($"Bodyguard: {g?.Name} ({g?.Title}), {s.GuardWage} wen a day. He walks at your shoulder and sleeps across your door.")
                    .Button("Dismiss him", () => gm.Toast(d.DismissGuard(), 4f));
            }
            else
            {
                // The hire button's condition needs both a candidate and the daily wage in hand. A
                // null candidate also switches the row text.
                NPCRecord c = d.GuardCandidate();
                m.Row(c != null
                        ? $"No bodyguard. {c.Name} ({c.Title}, {c.Age}) would take the work for {Feuds.GuardWagePerDay} wen a day."
                        : "No bodyguard, and nobody suitable is free.")
                    .Button($"Hire a bodyguard ({Feuds.GuardWagePerDay} wen/day)",
                        () => gm.Toast(d.HireGuard(), 6f), c != null && gm.Wallet.CanAfford(Feuds.GuardWagePerDay));
            }
            // The fallbacks run in order: no sleep location gives "nowhere yet", and an id that
            // Locations cannot resolve is shown raw.
            string lair = s.SleepLoc == null ? "nowhere yet" : gm.Locations.Get(s.SleepLoc)?.Name ?? s.SleepLoc;
            // SleepSince is zero-based and negative when unset, so a value of 0 is shown as "since
            // day 1".
            m.Line($"You sleep at: {lair}" + (s.SleepSince >= 0 ? $" (since day {s.SleepSince + 1})" : "")
                + ". Someone who wants you dead will find out where. Sleeping somewhere new throws them off.");
            // The comparison includes the last day, so alertness still shows on the day AlertUntil
            // equals today.
            m.Line(s.AlertUntil >= day
                ? "You're on your guard after the warnings: sleeping light, a hand near your knife."
                : "You're not expecting trouble.");
            m.Line("Defences: a bodyguard, loyal workers who refuse bribes, a knife (the fence sells one), "
                + "moving where you sleep, making peace, or striking first.");

            m.Line("People who hate you", true);
            int shown = 0;
            foreach (Enemy e in s.Enemies)
            {
                NPCRecord who = gm.Npcs.Get(e.NpcId);
                // Enemies whose NPC record is missing are skipped and are not counted in shown.
                if (who == null) continue;
                // Only active, exposed plots by this enemy mark them as plotting. Hidden plots are
                // counted separately further down.
                bool plotting = s.Plots.Exists(p => p.Enemy == e.NpcId && s.Active(p) && p.Exposed);
                // Hatred picks the wording: 80 reads "would see you dead", 60 reads "bitter
                // enemy", and 40 reads "holds a grudge".
                string standing = e.Hatred >= 75f ? "would see you dead"
                    : e.Hatred >= 55f ? "bitter enemy" : "holds a grudge";
                // Unknown enemies under 55 hatred get the vaguer "cold toward you" line, though
                // their grievance is still quoted.
                string line = e.Known || e.Hatred >= 55f
                    ? $"{who.Name} ({who.Title}) — {standing}. They remember: \"{e.Grievance}\"."
                      + (plotting ? " KNOWN TO BE PLOTTING AGAINST YOU." : "")
                    : $"{who.Name} ({who.Title}) — cold toward you. (\"{e.Grievance}\")";
                int price = Feuds.PeacePrice(e);
                MenuRow row = m.Row(line);
                // The peace offer is hidden for an enemy once PeaceTriedDay equals today.
                if (e.PeaceTriedDay != day)
                    row.Button($"Send a go-between with {price} wen",
                        () => gm.Toast(d.MakePeace(e), 8f), gm.Wallet.CanAfford(price));
                shown++;
            }
            // This message also appears when enemies exist but none have an NPC record.
            if (shown == 0) m.Line("Nobody, as far as you know. Wrong people, ruin them, or get rich too fast, and that will change.");

            // These are schemes that are active and still unexposed but have already produced at
            // least one warning.
            List<Plot> unknown = s.Plots.FindAll(p => s.Active(p) && !p.Exposed && p.Warnings > 0);
            if (unknown.Count > 0)
                m.Line($"Someone you can't name is moving against you ({unknown.Count} {(unknown.Count == 1 ? "scheme" : "schemes")}). Listen to what people tell you.");

            if (s.Confessions.Count > 0)
            {
                m.Line("Confessions you hold", true);
                // Iterating a snapshot lets stale ids be removed from Confessions inside the loop
                // without changing the collection being enumerated.
                foreach (int id in s.Confessions.ToArray())
                {
                    Plot plot = s.Plot(id);
                    // Rendering the page also prunes confessions whose plot can no longer be
                    // found.
                    if (plot == null) { s.Confessions.Remove(id); continue; }
                    NPCRecord hired = gm.Npcs.Get(plot.Hired);
                    NPCRecord ordered = gm.Npcs.Get(plot.Enemy);
                    // The button is enabled only when NearYamen is true. Otherwise its label tells
                    // the player where and when to go.
                    m.Row(hired?.Name + " named " + ordered?.Name + " as the one who paid him to kill you.")
                        .Button(d.NearYamen ? "Lay it before the yamen"
                                : "File at the yamen (go there, 08:00-17:00)",
                            () => gm.Toast(d.ReportConfession(plot), 8f), d.NearYamen);
                }
            }

            m.Line("Warnings and events", true);
            if (s.Notes.Count == 0) m.Line("Nothing yet.");
            // Notes are listed newest first and capped at ten. With 15 notes, i runs from 14 down
            // to 5.
            for (int i = s.Notes.Count - 1; i >= 0 && i >= s.Notes.Count - 10; i--)
                m.Line($"Day {s.Notes[i].Day + 1}: {s.Notes[i].Text}");
        }
    }
}
