/*
 * Simulates crime and its prosecution in a town. Cases are opened for NPC and player wrongdoing,
 * and witnesses and evidence are attached to them. Each day ProcessDay moves every open case from
 * unreported to reported, then through investigation to a conviction, a docket entry, a warrant or
 * closure. All state lives in the CrimeState passed in: cases, evidence, items, jail terms, the
 * gone, priors, warrants and news. JusticeContext supplies the day, the random source, the NPC
 * registry, social data and the player's office. Suspects is the shared scoring step, summing
 * testimony, collected evidence and priors per suspect id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Ancient.Career;
using Ancient.NPC;
using Ancient.Society;

namespace Ancient.Crime {

//  Justice by people and their perceptions. A crime is a record;
//  witnesses, evidence and a suspect emerge from perception, affinity
//  and reputation.

public static class Justice
{
    /// <summary>
    /// Sentinel ids are negative so that the `&gt;= 0` checks throughout can tell residents apart
    /// from the player and from no one.
    /// </summary>
    public const int Player    = -1;
    public const int Nobody    = -2;
    /// <summary>
    /// The player's arrest threshold; Threshold uses a fixed 1.0f for everyone else, so both bars
    /// currently sit at the same score.
    /// </summary>
    public const float ArrestScore    = 1.0f;
    /// <summary>
    /// Subtracted from the player's suspect score in Suspects whenever he holds any office.
    /// </summary>
    public const float OfficialShield = 0.30f;   // an officer is harder to pin on
    /// <summary>
    /// After InvestigationDays, a case of severity 3 or more convicts its top suspect at this score
    /// even below the threshold.
    /// </summary>
    public const float ScapegoatScore = 0.45f;   // unfavoured strangers fit the facts
    /// <summary>
    /// Scales witness certainty in ReportChance: the multiplier is 0.35 plus this times certainty,
    /// so a fully certain witness gives 1.1.
    /// </summary>
    public const float AccusationWeight = 0.75f; // a deputy trusts his superior's word
    /// <summary>
    /// Days after ReportDay before an unconvicted case is closed unsolved or a scapegoat is taken.
    /// </summary>
    public const int   InvestigationDays = 5;
    /// <summary>
    /// Days a case may sit on the player's docket before it is resolved without him.
    /// </summary>
    public const int   DocketDays = 3;

    /// <summary>
    /// Per-day chances, each rolled once in ProcessDay and only when NPC crime is enabled.
    /// </summary>
    public const float NpcCrimeChance   = 0.25f; // a wrongdoer per day
    public const float PlayerRobbedChance = 0.06f;

    // ---- perception ---------------------------------------------------

    public static float Light(int hour)
        => (hour >= 6 && hour < 18) ? 1.0f : (hour >= 18 && hour < 20) || hour == 5 ? 0.6f
           : 0.3f;
    /// <summary>
    /// Uses the same hour bands as Light: 30 from hour 6 to 17, 18 at dusk (18–19) and at hour 5,
    /// and 9 otherwise.
    /// </summary>
    public static float SightRange(int hour)
        => (hour >= 6 && hour < 18) ? 30f : (hour >= 18 && hour < 20) || hour == 5 ? 18f : 9f;

    // How sure a witness is of what they saw.
    public static float Certainty(float dist, float range, float light,
                                  bool disguised, bool attentive)
    {
        // At or beyond range nothing is seen, which also avoids a ratio of 1 or more below.
        if (dist >= range) return 0f;
        // Example: by day at distance 10 with range 30, (1 − 0.333) × 1.3 = 0.867. At night,
        // distance 3 of range 9 gives the same 0.867, times light 0.3 = 0.26, and an inattentive
        // witness drops that to 0.143.
        float c = Mathf.Clamp01((1f - dist / range) * 1.3f) * light
                  * (disguised ? 0.4f : 1f) * (attentive ? 1f : 0.55f);
        return Mathf.Clamp01(c);
    }

    // Who they think they saw. A little certainty earns the truth; if it
    // slips, the naming falls on a likely resident, or on no one.
    public static int Identify(float certainty, int truth, System.Random rng,
                               Func<int> lookalike)
    {
        // The first roll succeeds with probability equal to certainty, so a witness at 0.8 names
        // the culprit 80% of the time.
        if (rng.NextDouble() < certainty) return truth;
        // Only witnesses above 0.2 certainty risk misnaming. When they do, a lookalike is named
        // with 45% chance; otherwise they name no one.
        if (certainty > 0.2f && rng.NextDouble() < 0.45)
        {
            // Without a lookalike source the misnaming collapses to Nobody.
            int w = lookalike != null ? lookalike() : Nobody;
            // A lookalike that happens to be the true culprit is reported as Nobody, so this
            // branch never returns the truth.
            return w != truth ? w : Nobody;
        }
        // Low-certainty witnesses who fail the first roll, and any who miss the 45% roll, name no
        // one.
        return Nobody;
    }

    // ---- law and sentence ---------------------------------------------

    public static int Severity(CrimeKind k, int loot) => k switch {
        CrimeKind.Pickpocket => loot >= 100 ? 3 : loot >= 30 ? 2 : 1,
        CrimeKind.TillTheft  => loot >= 100 ? 3 : loot >= 30 ? 2 : 1,
        CrimeKind.Assault    => 2,
        CrimeKind.Bribery    => 2,
        CrimeKind.Robbery    => 3,
        CrimeKind.Murder     => 5,
        CrimeKind.Conspiracy => 4,
        _ => 2,
    };

    /// <summary>
    /// Keepsake names, drawn uniformly by Keepsake.
    /// </summary>
    static readonly string[] Keepsakes =
        { "jade pendant", "silver hairpin", "carved ivory comb",
          "embroidered purse", "bronze mirror", "string of prayer beads" };

    /// <summary>
    /// Maps severity to punishment; anything at or below 1 is the light cane, and 5 or more is
    /// death. Severity 2, for example a theft of 45 wen, gives the heavy stick.
    /// </summary>
    public static Punishment PunishmentFor(int severity) => severity switch {
        <= 1 => Punishment.LightCane,
        2 => Punishment.HeavyStick,
        3 => Punishment.PenalLabour,
        4 => Punishment.Exile,
        _ => Punishment.Death,
    };
    /// <summary>
    /// Steps one place down the enum's numeric order, falling back to Fine when the value is below
    /// LightCane.
    /// </summary>
    public static Punishment Lighter(Punishment p) =>
        p >= Punishment.LightCane ? (Punishment)((int)p - 1) : Punishment.Fine;
    /// <summary>
    /// Steps one place up the enum's numeric order, capped at Death for anything above PenalLabour.
    /// </summary>
    public static Punishment Heavier(Punishment p) =>
        p <= Punishment.PenalLabour ? (Punishment)((int)p + 1) : Punishment.Death;

    /// <summary>
    /// Human-readable crime names for notes, news and report lines.
    /// </summary>
    public static string KindLabel(CrimeKind k) => k switch {
        CrimeKind.Pickpocket      => "theft from the person",
        CrimeKind.TillTheft       => "theft",
        CrimeKind.Assault         => "assault",
        CrimeKind.Robbery         => "robbery",
        CrimeKind.Murder          => "murder",
        CrimeKind.FalseAccusation => "false accusation (诬告)",
        CrimeKind.Bribery         => "bribing an officer",
        CrimeKind.Conspiracy      => "plotting murder",
        _ => "crime",
    };

    /// <summary>
    /// Labels used in conviction lines; the default covers values not listed.
    /// </summary>
    public static string PunishmentLabel(Punishment p) => p switch {
        Punishment.Fine        => "a fine and restitution",
        Punishment.LightCane   => "the light cane (笞)",
        Punishment.HeavyStick  => "the heavy stick (杖)",
        Punishment.PenalLabour => "penal labour (徒)",
        Punishment.Exile       => "exile (流)",
        Punishment.Death       => "death (死)",
        _ => "nothing",
    };

    /// <summary>
    /// Verb phrases for crime kinds; kinds not listed fall back to "wrong".
    /// </summary>
    public static string Verb(CrimeKind k) => k switch {
        CrimeKind.Pickpocket => "pick the pocket of",
        CrimeKind.TillTheft  => "steal from",
        CrimeKind.Assault    => "beat",
        CrimeKind.Robbery    => "rob",
        CrimeKind.Murder     => "kill",
        _ => "wrong",
    };

    // What the town sees on a body, standing in for its carried coin.
    public static int Purse(NpcRole role, System.Random rng) => role switch {
        NpcRole.Magistrate => 60 + rng.Next(100),
        NpcRole.Banker     => 50 + rng.Next(90),
        NpcRole.Innkeeper or NpcRole.Shopkeeper => 20 + rng.Next(70),
        NpcRole.DockForeman or NpcRole.Teacher or NpcRole.Bookseller
            or NpcRole.Clerk => 12 + rng.Next(30),
        NpcRole.BunSeller or NpcRole.NoodleCook => 8 + rng.Next(20),
        _ => 2 + rng.Next(12),
    };

    /// <summary>
    /// Picks one keepsake uniformly; rng.Next excludes its upper bound, so the index is always in
    /// range.
    /// </summary>
    public static string Keepsake(System.Random rng) => Keepsakes[rng.Next(Keepsakes.Length)];

    // ---- cases --------------------------------------------------------

    public static CrimeCase Open(CrimeState s, CrimeKind kind, int culprit, int victim,
        int day, int minute, string loc, string place, int loot, bool disguised)
    {
        // Cases and evidence draw ids from the same NextId counter, so an id is unique across
        // both. Place falls back to the location id when no display name is given, and severity is
        // fixed here from kind and loot.
        var c = new CrimeCase { Id = s.NextId++, Kind = kind, Culprit = culprit,
            Victim = victim, Day = day, Minute = minute, LocationId = loc,
            Place = place ?? loc, Loot = loot, Disguised = disguised,
            Severity = Severity(kind, loot) };
        // The case is stored before it is returned, so callers may keep adding witnesses and
        // evidence to it.
        s.Cases.Add(c);
        return c;
    }

    /// <summary>
    /// Keeps at most one report per NPC on a case. A repeat sighting only counts when it is more
    /// certain than the stored one.
    /// </summary>
    public static WitnessReport AddWitness(CrimeCase c, int npcId, float certainty, int accuses)
    {
        // Reuses the NPC's existing report when there is one.
        var w = c.Witnesses.Find(x => x.NpcId == npcId)
             ?? new WitnessReport { NpcId = npcId };
        // Only a newly created report is appended, so the list never holds duplicates.
        if (!c.Witnesses.Contains(w)) c.Witnesses.Add(w);
        // A weaker sighting leaves both certainty and accusation unchanged.
        if (certainty > w.Certainty) { w.Certainty = certainty;
            // A surer sighting that names no one does not erase an earlier name. A named
            // accusation always replaces the stored one.
            if (accuses != Nobody || w.Accuses == Nobody) w.Accuses = accuses; }
        return w;
    }

    public static Evidence AddEvidence(CrimeState s, CrimeCase c, string kind,
        string label, string loc, Vector3 pos, int pointsTo, float strength, bool isVirtual = false)
    {
        // Physical evidence starts on the scene. Virtual evidence, such as a trace or a searched
        // item, never does, though Investigate can still collect it.
        var e = new Evidence { Id = s.NextId++, CaseId = c.Id, Kind = kind, Label = label,
            LocationId = loc, Position = pos, PointsTo = pointsTo, Strength = strength,
            Virtual = isVirtual, OnScene = !isVirtual };
        // Stored on the state rather than the case; Suspects and Investigate find it by CaseId.
        s.Evidence.Add(e);
        return e;
    }

    // How loudly an NPC will repeat what they saw. Severity, kinship,
    // personality and feelings about the player decide.
    public static float ReportChance(CrimeCase c, int reporterId, Persona p,
                                     Mind mindOfPlayer, bool isVictim, bool isKin)
    {
        // Base chance: severity 1 gives 0.32 and severity 5 gives 0.8, before modifiers.
        float t = 0.2f + 0.12f * c.Severity;
        // Victim and kin bonuses stack on the base.
        if (isVictim) t += 0.35f;
        if (isKin)    t += 0.25f;
        // Example: a severity 1 victim with Temper 0.5 and Greed 0.2 gets 0.32 + 0.35 + 0.075 −
        // 0.02 = 0.725.
        if (p != null) t += 0.15f * p.Temper - 0.1f * p.Greed;
        // The reporter's own sighting, if any, shapes the rest.
        var w = c.Witnesses.Find(x => x.NpcId == reporterId);
        // Feelings toward the player only matter when this reporter accuses the player. Fear and
        // positive affinity lower the chance, and negative affinity raises it.
        if (w != null && w.Accuses == Player && mindOfPlayer != null)
        {
            t -= mindOfPlayer.Fear / 140f;
            t -= Mathf.Max(0f, mindOfPlayer.Affinity) / 160f;
            t += Mathf.Max(0f, -mindOfPlayer.Affinity) / 250f;
        }
        // Witnesses scale by their certainty, so a 0.8 sighting multiplies by 0.95 and the example
        // above becomes about 0.689. Reporters with no sighting keep the unscaled value.
        if (w != null) t *= 0.35f + AccusationWeight * w.Certainty;
        // Clamped, so the result can be compared directly against a NextDouble roll.
        return Mathf.Clamp01(t);
    }

    // Suspect scores: testimony, physical evidence, and priors. The
    // player's own testimony is weighed by his standing.
    public static Dictionary<int, float> Suspects(CrimeCase c, CrimeState s, JusticeContext ctx)
    {
        // Scores are additive per suspect id, combining testimony, evidence and priors.
        var d = new Dictionary<int, float>();
        void Add(int who, float v) {
            // Unnamed testimony and evidence pointing at Nobody contribute nothing.
            if (who == Nobody) return;
            d[who] = (d.TryGetValue(who, out var old) ? old : 0f) + v;
        }
        // Only testimony given and not silenced counts. Untestified sightings wait for Investigate
        // to mark them.
        foreach (var w in c.Witnesses)
            if (w.Testified && !w.Silenced && w.Accuses != Nobody)
            {
                // The player's own accusation is weighted by his credibility, from 0.5 up to 1.3;
                // every other witness counts at face value.
                float weight = w.NpcId == Player ? AccuserCredibility(ctx) : 1f;
                Add(w.Accuses, w.Certainty * weight);
            }
        // Evidence counts only once collected, at its full strength.
        foreach (var e in s.Evidence)
            if (e.CaseId == c.Id && e.Collected) Add(e.PointsTo, e.Strength);

        // Iterates over a copy of the keys because the loop writes back into the dictionary.
        foreach (var k in new List<int>(d.Keys))
        {
            // Only suspects already named by testimony or evidence get these adjustments; someone
            // with priors alone is never scored.
            if (k == Player)
            {
                // bad blood with the victim adds something; office shields
                if (ctx?.Social != null && c.Victim >= 0
                    && ctx.Social.MindOf(c.Victim).Affinity < -30f)
                    d[k] += 0.15f;
                if (ctx != null && ctx.PlayerOffice != Office.None)
                    d[k] -= OfficialShield;
            }
            else d[k] += 0.15f * s.PriorsOf(k);
            // Scores are floored at zero, so the office shield cannot push the player below it.
            if (d[k] < 0f) d[k] = 0f;
        }
        return d;
    }

    // An official's testimony carries his rank; a commoner's is read
    // through his reputation.
    public static float AccuserCredibility(JusticeContext ctx)
    {
        // No context counts as a commoner of neutral reputation.
        if (ctx == null) return 0.8f;
        // Any office gives 1.3, regardless of rank or reputation.
        if (ctx.PlayerOffice != Office.None)
            return 1.3f;
        // Reputation shifts credibility by one hundredth per point, within 0.5 to 1.1; for
        // example, a reputation of 20 gives 1.0.
        return Mathf.Clamp(0.8f + ctx.PlayerReputation / 100f, 0.5f, 1.1f);
    }

    public static (int who, float score) Best(Dictionary<int, float> d)
    {
        // Starting at zero with a strict comparison means an empty map, or one holding only zero
        // scores, returns Nobody. Ties keep whichever key enumerates first.
        int who = Nobody; float score = 0f;
        foreach (var kv in d)
            if (kv.Value > score) { score = kv.Value; who = kv.Key; }
        return (who, score);
    }

    // ---- the day of crime ---------------------------------------------

    public static List<string> ProcessDay(CrimeState s, JusticeContext ctx)
    {
        // Collects lines for the player; the news log is kept separately in the state.
        var report = new List<string>();
        // The context must be non-null here, since its random source and day are read at once.
        var rng = ctx.Rng;
        int day = ctx.Day;

        // New NPC crimes are dated the previous day, so they are processed with the existing cases
        // in the same pass.
        if (ctx.NpcCrime && ctx.Npcs != null)
        {
            if (rng.NextDouble() < NpcCrimeChance) NpcCrime(s, ctx);
            if (rng.NextDouble() < PlayerRobbedChance)
            {
                string note = ThiefRobsPlayer(s, ctx);
                if (note != null) report.Add(note);
            }
        }

        // Iterates a snapshot because Investigate can open a false-accusation case. Such a case is
        // not handled in this pass, and its warrant keeps later passes skipping it.
        foreach (var c in s.Cases.ToArray())
        {
            // Cases with a warrant out for the player are frozen here.
            if (!c.Open || s.Warrants.Contains(c.Id)) continue;
            // A case reported just now falls through to the checks below on the same day.
            if (c.Status == CaseStatus.Unreported) TryReport(s, c, ctx, report);
            if (c.Status != CaseStatus.Reported) continue;

            // Docketed cases wait for the player. After DocketDays the deputy convicts the top
            // suspect if the score clears the threshold, and otherwise closes the case unsolved.
            if (c.OnDocket)
            {
                if (day - c.DocketDay >= DocketDays)
                {
                    var (who, score) = Best(Suspects(c, s, ctx));
                    if (score >= Threshold(who, ctx))
                    {
                        Convict(s, c, who, ctx, report);
                        report.Add($"The case of the {KindLabel(c.Kind)} at the {c.Place} sat on your desk too long; your deputy closed it.");
                    }
                    else Close(s, c, CaseStatus.Unsolved, ctx);
                }
                continue;
            }
            // Investigation begins the day after the report.
            if (day <= c.ReportDay) continue;   // investigate from the next morning
            // Investigate can change the status, for example through a false accusation, which
            // ends processing for this case.
            Investigate(s, c, ctx, report);
            if (c.Status != CaseStatus.Reported) continue;

            // Scored after Investigate, so testimony and evidence gathered today already count.
            var (suspect, sc) = Best(Suspects(c, s, ctx));
            bool enough = sc >= Threshold(suspect, ctx);
            // Example: five days after the report, a robbery (severity 3) whose top suspect scores
            // 0.5 is convicted even though 0.5 is below 1.0.
            bool scapegoat = (day - c.ReportDay >= InvestigationDays)
                          && c.Severity >= 3 && sc >= ScapegoatScore;
            if (enough || scapegoat)
            {
                // The player's office decides whether the case waits for him or is convicted at
                // once. A player suspect convicted here gets a warrant rather than a sentence.
                if (GoesToDocket(c, suspect, ctx)) { c.OnDocket = true; c.DocketDay = day;
                    report.Add($"A criminal case waits on your desk at the yamen: {KindLabel(c.Kind)} at the {c.Place}."); }
                else Convict(s, c, suspect, ctx, report);
                continue;
            }
            // Cases that reach the investigation limit without enough score close unsolved.
            if (day - c.ReportDay >= InvestigationDays) Close(s, c, CaseStatus.Unsolved, ctx);
        }

        // Frees jail terms ending today. Available treats a term as served from its Until day, so
        // the two agree.
        s.Jail.RemoveAll(j => j.Until <= day);
        // Keeps only the latest 30 news items.
        if (s.News.Count > 30) s.News.RemoveRange(0, s.News.Count - 30);
        return report;
    }

    /// <summary>
    /// The player's threshold comes from ArrestScore; everyone else needs 1.0.
    /// </summary>
    static float Threshold(int who, JusticeContext ctx)
        => who == Player ? ArrestScore : 1.0f;

    /// <summary>
    /// A magistrate gets every case. A registrar gets only cases in which the player is neither the
    /// top suspect nor the true culprit.
    /// </summary>
    public static bool GoesToDocket(CrimeCase c, int topSuspect, JusticeContext ctx)
        => ctx.PlayerOffice == Office.Magistrate
        || (ctx.PlayerOffice == Office.Registrar && topSuspect != Player && c.Culprit != Player);

    // ---- investigation and reporting ----------------------------------

    static void TryReport(CrimeState s, CrimeCase c, JusticeContext ctx, List<string> report)
    {
        // The 7-day window counts from the crime day, not the report day.
        int day = ctx.Day;
        if (day - c.Day > 7) { c.Status = CaseStatus.NeverReported; return; }
        var rng = ctx.Rng;
        // Null when there is no registry or no resident with that id, including the player as
        // victim.
        var victim = ctx.Npcs?.Get(c.Victim);

        // a theft is usually noticed by the next day
        if (!c.VictimAware && c.Kind is CrimeKind.Pickpocket or CrimeKind.TillTheft
            && day > c.Day && rng.NextDouble() < 0.8)
            c.VictimAware = true;

        // A body is evidence enough.
        if (c.Kind == CrimeKind.Murder && !c.BodyHidden && day > c.Day)
        { MarkReported(c, day, Player);
          // A visible body is reported the day after the murder with certainty, before any victim
          // or witness check.
          c.Notes.Add($"The body of {victim?.Name ?? "a stranger"} was found at the {c.Place}."); return; }
        // A hidden body has a 70% chance each day of being reported missing, from the second day
        // on, but only for a registered victim.
        if (c.Kind == CrimeKind.Murder && c.BodyHidden && day - c.Day >= 2
            && victim != null && rng.NextDouble() < 0.7)
        { MarkReported(c, day, Player);
          c.Notes.Add($"{victim.Name}'s family report them missing."); return; }

        // Only a resident victim who is still present can report; a player victim (id −1) never
        // reports through this branch.
        if (c.VictimAware && c.Victim >= 0 && !s.IsGone(c.Victim))
        {
            var p = victim != null && ctx.Social != null ? ctx.Social.PersonaOf(victim) : null;
            var vw = c.Witnesses.Find(x => x.NpcId == c.Victim);
            // A silenced victim's own sighting blocks this path, though other witnesses may still
            // come forward.
            if (vw == null || !vw.Silenced)
                if (rng.NextDouble() < ReportChance(c, c.Victim, p, ctx.Social?.MindOf(c.Victim), true, false))
                {
                    if (vw != null) vw.Reported = true;
                    MarkReported(c, day, c.Victim);
                    c.Notes.Add($"{victim?.Name ?? "The victim"} reported it to the yamen.");
                    return;
                }
        }

        // Witnesses are tried in list order and the first to report ends the attempt. Their chance
        // is the ReportChance result scaled by 0.6, so they come forward less readily than
        // victims.
        foreach (var w in c.Witnesses)
        {
            if (w.Silenced || w.NpcId < 0 || w.NpcId == c.Victim || s.IsGone(w.NpcId)) continue;
            var who = ctx.Npcs?.Get(w.NpcId);
            bool kin = ctx.Social != null && c.Victim >= 0
                   && ctx.Social.TieLabel(w.NpcId, c.Victim) == "family";
            float chance = ReportChance(c, w.NpcId,
                who != null ? ctx.Social?.PersonaOf(who) : null,
                ctx.Social?.MindOf(w.NpcId), false, kin) * 0.6f;
            if (rng.NextDouble() < chance)
            {
                w.Reported = true;
                MarkReported(c, day, w.NpcId);
                c.Notes.Add($"{who?.Name ?? "A witness"} came forward to the yamen.");
                return;
            }
        }
    }

    public static void MarkReported(CrimeCase c, int day, int by)
    {
        if (c.Status != CaseStatus.Unreported) return;
        c.Status = CaseStatus.Reported; c.ReportDay = day;
    }

    public static void Investigate(CrimeState s, CrimeCase c, JusticeContext ctx, List<string> report)
    {
        var rng = ctx.Rng;
        // Names for notes: the player appears as "you", and unknown ids as "someone".
        string N(int id) => id == Player ? "you" : ctx.Npcs?.Get(id)?.Name ?? "someone";

        // witnesses, in their own light
        foreach (var w in c.Witnesses)
        {
            // Each witness testifies at most once, and gone residents cannot testify.
            if (w.Testified || w.Silenced || (w.NpcId >= 0 && s.IsGone(w.NpcId))) continue;
            // Witnesses who reported always testify. Others testify with 65% chance on the first
            // visit and 15% on later visits.
            if (!w.Reported && rng.NextDouble() >= (c.Investigated ? 0.15 : 0.65)) continue;
            w.Testified = true;
            if (w.NpcId != Player)
                c.Notes.Add(w.Accuses == Nobody
                    ? $"{N(w.NpcId)} saw it happen but couldn't name anyone."
                    : $"{N(w.NpcId)} testified{(w.Certainty < 0.5f ? ", unsure," : "")} that it was {(w.Accuses == Player ? "YOU" : N(w.Accuses))}.");
        }
        // Scene evidence is gathered only on the first visit, each piece with 75% chance. Missed
        // pieces are not looked for again.
        foreach (var e in s.Evidence)
            if (e.CaseId == c.Id && !e.Collected && (e.OnScene || e.Virtual)
                && !c.Investigated && rng.NextDouble() <= 0.75)
            { e.Collected = true; e.OnScene = false; c.Notes.Add($"Constables found {e.Label} at the scene."); }
        // Set after both loops, so the first-visit odds above apply for exactly one call.
        c.Investigated = true;

        // A false report unravels when someone testifies alibi.
        foreach (var w in c.Witnesses.ToArray())
            if (w.NpcId == Player && w.Testified && w.Accuses != c.Culprit
                && w.Accuses >= 0 && rng.NextDouble() < 0.4)
            {
                // Silencing removes the lie from future scoring, and clearing Testified stops this
                // check from firing again.
                w.Testified = false; w.Silenced = true;
                c.Notes.Add($"{N(w.Accuses)} proved they were elsewhere. Your accusation is exposed as a lie.");
                // The falsely accused becomes the victim of a new case, with the player as culprit
                // and the same severity as the framed case.
                var fc = Open(s, CrimeKind.FalseAccusation, Player, w.Accuses, ctx.Day, 0, "yamen", "county yamen", 0, false);
                fc.Severity = c.Severity; fc.AccusedFalselyCase = c.Id;   // the yamen knows which case it framed
                // The falsely accused testifies with full certainty against the player.
                AddWitness(fc, w.Accuses, 1f, Player).Testified = true;
                fc.VictimAware = true;
                // Reported and convicted on the spot; since the player is convicted, the result is
                // a warrant rather than a sentence.
                MarkReported(fc, ctx.Day, w.Accuses);
                Convict(s, fc, Player, ctx, report);
            }

        // Scored once before the item search, so evidence found below does not affect who is named
        // in this loop.
        var probable = Suspects(c, s, ctx);
        foreach (var it in s.Items.ToArray())
            if (it.CaseId == c.Id)
            {
                // The carrier counts as named at a score of 0.25 or more.
                bool named = probable.TryGetValue(it.CarriedBy, out var v) && v >= 0.25f;
                // Random searches reach only resident carriers, so items held by the player are
                // found only when he is named.
                bool search = it.CarriedBy >= 0 && rng.NextDouble() < 0.5;
                if (named || search)
                {
                    // The loop runs over a copy, so the item can be removed from the list here;
                    // the evidence takes its place.
                    s.Items.Remove(it);
                    // The item becomes collected evidence pointing at its carrier: 0.9 for a
                    // weapon and 0.8 otherwise. It counts in ProcessDay's scoring that follows.
                    var e = AddEvidence(s, c, "item",
                        $"the {it.Name} in {(it.CarriedBy == Player ? "your possession" : N(it.CarriedBy) + "'s house")}",
                        c.LocationId, Vector3.zero, it.CarriedBy, it.Weapon ? 0.9f : 0.8f, true);
                    e.Collected = true; e.OnScene = false;
                    c.Notes.Add($"A search turned up {e.Label}.");
                    if (it.CarriedBy == Player)
                        report.Add($"Constables searched you and took the {it.Name}.");
                }
            }
    }

    public static void Convict(CrimeState s, CrimeCase c, int who, JusticeContext ctx, List<string> report, bool judgedByPlayer = false)
    {
        // The accused is recorded before the branch, so even a warrant leaves a wrongful flag when
        // the player did not commit the crime.
        c.Accused = who; c.Wrongful = who != c.Culprit; c.OnDocket = false;
        if (who == Player)
        {
            // The warrant is added once per case; the case itself stays Reported and is skipped by
            // ProcessDay while the warrant stands.
            if (!s.Warrants.Contains(c.Id)) s.Warrants.Add(c.Id);
            report?.Add($"The yamen has issued a warrant for you: {KindLabel(c.Kind)} at the {c.Place}. Constables are looking for you.");
            return;
        }
        c.Status = CaseStatus.Closed;
        // The sentence comes from severity only; whether the conviction is wrongful does not
        // change it.
        c.Sentence = PunishmentFor(c.Severity);
        var npc = ctx.Npcs?.Get(who);
        // Runs before news is added, so priors and jail time take effect even when the name is
        // unknown.
        PunishNpc(s, who, c.Sentence, ctx.Day);
        string name = npc?.Name ?? "someone";
        string line = $"{name} was convicted of {KindLabel(c.Kind)} at the {c.Place} and sentenced to {PunishmentLabel(c.Sentence)}.";
        AddNews(s, ctx.Day, line);
        // A theft you report returns the stolen goods with the sentence.
        if (c.Victim == Player && !c.Wrongful && c.Loot > 0)
        {
            s.Restitution += c.Loot;
            report?.Add($"{name} is convicted of robbing you. The yamen will return {c.Loot} wen.");
        }
        else if (c.Culprit == Player && c.Wrongful)
            report?.Add($"{name} has been convicted of your {KindLabel(c.Kind)} at the {c.Place}, and sentenced to {PunishmentLabel(c.Sentence)}. The real culprit walks free.");
        else if (c.Severity >= 3 || c.Victim == Player)
            report?.Add(line);
    }

    public static void Close(CrimeState s, CrimeCase c, CaseStatus status, JusticeContext ctx)
    {
        // Leaves the case on no docket whatever status it closes with.
        c.Status = status; c.OnDocket = false;
        // Only serious unsolved cases reach the news.
        if (status == CaseStatus.Unsolved && c.Severity >= 3)
            AddNews(s, ctx.Day, $"The {KindLabel(c.Kind)} at the {c.Place} remains unsolved. People lock their doors at night.");
    }

    public static void PunishNpc(CrimeState s, int npcId, Punishment p, int day)
    {
        // Every conviction adds a prior, including fines and the light cane.
        s.Priors.Add(npcId);
        switch (p)
        {
            // Fine and light cane hold the NPC for one day, the heavy stick for three days, and
            // penal labour for thirty.
            case Punishment.Fine: case Punishment.LightCane: Jail(s, npcId, day + 1); break;
            case Punishment.HeavyStick:  Jail(s, npcId, day + 3); break;
            case Punishment.PenalLabour: Jail(s, npcId, day + 30); break;
            // Exile and death both remove the NPC permanently through Gone.
            case Punishment.Exile: s.Gone.Add(new GoneNpc { NpcId = npcId, Reason = "exiled", Day = day }); break;
            case Punishment.Death: s.Gone.Add(new GoneNpc { NpcId = npcId, Reason = "executed", Day = day }); break;
        }
    }

    static void Jail(CrimeState s, int npcId, int until)
    {
        // A second term never shortens an existing one; the later end day wins.
        var j = s.Jail.Find(x => x.NpcId == npcId);
        if (j == null) s.Jail.Add(new JailTerm { NpcId = npcId, Until = until });
        else j.Until = Math.Max(j.Until, until);
    }

    public static void AddNews(CrimeState s, int day, string text)
        => s.News.Add(new NewsItem { Day = day, Text = text });

    // Missing or jailed residents are away from their stations.
    public static void ApplyNpcStatus(CrimeState s, NPCRegistry reg, int day)
    {
        if (reg == null) return;
        // Every flag is reset first, so residents whose term ended or who left Gone are restored.
        foreach (var r in reg.All) { r.Dead = false; r.JailedUntil = -1; }
        foreach (var g in s.Gone)
        {
            var r = reg.Get(g.NpcId);
            // Both exile and execution show as Dead.
            if (r != null) r.Dead = true;
        }
        foreach (var j in s.Jail)
        {
            var r = reg.Get(j.NpcId);
            // Only terms still running set JailedUntil.
            if (r != null && j.Until > day) r.JailedUntil = j.Until;
        }
    }

    static bool Available(CrimeState s, NPCRecord r, int day)
        => r != null && !s.IsGone(r.Id) && !s.Jail.Exists(j => j.NpcId == r.Id && j.Until > day);

    // A stranger for someone to have mistaken him for.
    static int Lookalike(JusticeContext ctx, CrimeState s, int except)
    {
        // Only available porters, townsfolk and farmers can be mistaken for someone, never the
        // witness themself.
        var pool = new List<int>();
        foreach (var r in ctx.Npcs.All)
            if (r.Id != except && available(r)) pool.Add(r.Id);
        bool available(NPCRecord q) => Available(s, q, ctx.Day)
            && (q.Role == NpcRole.Porter || q.Role == NpcRole.Townsfolk || q.Role == NpcRole.Farmer);
        // An empty pool yields Nobody, which Identify turns into no accusation.
        return pool.Count > 0 ? pool[ctx.Rng.Next(pool.Count)] : Nobody;
    }

    // A wrongdoer among the residents, chosen by temperament and need.
    public static CrimeCase NpcCrime(CrimeState s, JusticeContext ctx)
    {
        var rng = ctx.Rng;
        var wrongdoers = new List<NPCRecord>();
        foreach (var r in ctx.Npcs.All)
        {
            // Only available porters, townsfolk, farmers and dock foremen can offend.
            if (!Available(s, r, ctx.Day)) continue;
            if (r.Role is not (NpcRole.Porter or NpcRole.Townsfolk
                or NpcRole.Farmer or NpcRole.DockForeman)) continue;
            var p = ctx.Social?.PersonaOf(r);
            // Greedy and cold personas qualify. A resident with no persona data counts as a
            // wrongdoer.
            if (p == null || (p.Greed > 0.6f && p.Warmth < 0.45f)) wrongdoers.Add(r);
        }
        if (wrongdoers.Count == 0) return null;
        var culprit = wrongdoers[rng.Next(wrongdoers.Count)];

        NPCRecord victim = null;
        // Up to 50 random draws for a victim who is available, is not the culprit and is not the
        // magistrate; failing that, no crime happens today.
        for (int tries = 0; tries < 50; tries++)
        {
            var v = ctx.Npcs.All[rng.Next(ctx.Npcs.All.Count)];
            if (v != culprit && Available(s, v, ctx.Day) && v.Role != NpcRole.Magistrate)
            { victim = v; break; }
        }
        if (victim == null) return null;

        // Victims in these trades suffer till theft instead of pickpocketing.
        bool rich = victim.Role is NpcRole.Banker or NpcRole.BunSeller or NpcRole.NoodleCook
            or NpcRole.Shopkeeper or NpcRole.Bookseller or NpcRole.Innkeeper;
        // The crime is a theft 75% of the time and an assault otherwise.
        var kind = rng.NextDouble() < 0.75
            ? (rich ? CrimeKind.TillTheft : CrimeKind.Pickpocket)
            : CrimeKind.Assault;
        string at = victim.WorkLocation ?? victim.HomeLocation;
        // Example: a shopkeeper's purse of 20 to 89 wen plus 15 for the till gives 35 to 104, so
        // severity 2 or 3.
        int loot = kind == CrimeKind.Assault ? 0 : Purse(victim.Role, rng)
                 + (kind == CrimeKind.TillTheft ? 15 : 0);
        // Dated the previous day, at a minute from 480 to 1199; a null location still yields a
        // null place.
        var c = Open(s, kind, culprit.Id, victim.Id, ctx.Day - 1,
            480 + rng.Next(720), at, at?.Replace('_', ' '), loot, false);
        // An assault victim always knows; a theft is noticed at once 70% of the time.
        c.VictimAware = kind == CrimeKind.Assault || rng.NextDouble() < 0.7;

        if (kind == CrimeKind.Assault)
        {
            // The assault victim saw the attacker, with certainty from 0.5 to 0.95.
            float certainty = 0.5f + (float)rng.NextDouble() * 0.45f;
            AddWitness(c, victim.Id, certainty, Identify(certainty, culprit.Id, rng,
                () => Lookalike(ctx, s, victim.Id)));
        }
        // Zero to two bystander draws. A draw that hits the culprit, the victim or an unavailable
        // resident is skipped, not retried.
        int others = rng.Next(3);
        for (int k = 0; k < others; k++)
        {
            var w = ctx.Npcs.All[rng.Next(ctx.Npcs.All.Count)];
            if (w == culprit || w == victim || !Available(s, w, ctx.Day)) continue;
            float wc = 0.15f + (float)rng.NextDouble() * 0.7f;
            AddWitness(c, w.Id, wc, Identify(wc, culprit.Id, rng,
                () => Lookalike(ctx, s, w.Id)));
        }
        // Half of crimes leave a virtual trace of strength 0.3 to 0.65 pointing at the real
        // culprit. It stays uncollected until Investigate's first visit.
        if (rng.NextDouble() < 0.5)
        {
            var trace = rng.NextDouble() < 0.5
                ? $"a sandal print that matches {culprit.Name}'s"
                : $"a scrap of cloth from {culprit.Name}'s jacket";
            AddEvidence(s, c, "item", trace, at, Vector3.zero, culprit.Id,
                0.3f + (float)rng.NextDouble() * 0.35f, true);
        }
        return c;
    }

    // A thief who works where the player walks, taking a few wen.
    static string ThiefRobsPlayer(CrimeState s, JusticeContext ctx)
    {
        // Needs social data, since thief selection reads personas.
        if (ctx.Social == null) return null;
        int coins = ctx.PlayerCoins?.Invoke() ?? 0;
        // A player with fewer than 40 coins is not targeted.
        if (coins < 40) return null;
        var rng = ctx.Rng;
        var thieves = ctx.Npcs.All.FindAll(r =>
            Available(s, r, ctx.Day)
            && r.Role is NpcRole.Porter or NpcRole.Townsfolk
            && ctx.Social.PersonaOf(r).Greed > 0.55f);
        if (thieves.Count == 0) return null;
        var thief = thieves[rng.Next(thieves.Count)];
        // Takes 10 to 25% of coins, clamped to 5–80; for example, 200 coins with a roll of 0.5
        // gives 35.
        int taken = Math.Min(80, Math.Max(5, (int)(coins * (0.1 + rng.NextDouble() * 0.15))));
        // If the coins cannot be taken, no case is opened.
        if (!(ctx.TakeCoins?.Invoke(taken) ?? false)) return null;
        // The case is dated the previous day at the market street, minute 600 to 1079, with the
        // victim already aware.
        var c = Open(s, CrimeKind.Pickpocket, thief.Id, Player, ctx.Day - 1,
            600 + rng.Next(480), "market_street", "market street", taken, false);
        c.VictimAware = true;
        // A single bystander draw with 40% chance, skipped if it lands on the thief or an
        // unavailable resident.
        if (rng.NextDouble() < 0.4)
        {
            var w = ctx.Npcs.All[rng.Next(ctx.Npcs.All.Count)];
            if (w != thief && Available(s, w, ctx.Day))
            {
                float wc = 0.3f + (float)rng.NextDouble() * 0.6f;
                AddWitness(c, w.Id, wc, Identify(wc, thief.Id, rng,
                    () => Lookalike(ctx, s, w.Id)));
            }
        }
        return $"Your purse is {taken} wen lighter. Someone in the market crowd had quick fingers. You can report it at the grievance drum outside the yamen.";
    }

    // How strongly the record points at the player.
    public static float CaseAgainstPlayer(CrimeCase c, CrimeState s, JusticeContext ctx)
        => Suspects(c, s, ctx).TryGetValue(Player, out var v) ? v : 0f;

    // ---- trials, bribes and silence -----------------------------------

    public static float AcquitChance(float score)
        => Mathf.Clamp(1.35f - score, 0.05f, 0.6f);

    /// <summary>
    /// Grows with the square of severity: 60 for severity 1 and 540 for severity 3.
    /// </summary>
    public static int TrialBribe(int severity) => 60 * severity * severity;

    /// <summary>
    /// Example: a judge with greed 0.5 facing severity 3 gives 0.3 + 0.3 − 0.3 = 0.3.
    /// </summary>
    public static float BribeChance(float judgeGreed, int severity)
        => Mathf.Clamp01(0.3f + 0.6f * judgeGreed - 0.1f * severity);

    /// <summary>
    /// Linear in severity: 120 for severity 2.
    /// </summary>
    public static int ConstableBribe(int severity) => 40 + 40 * severity;

    /// <summary>
    /// A missing persona is read as greed 0.5. Kin and victims are harder to hush, and a greedy
    /// victim's kin at greed 0.9 get 0.25 + 0.585 − 0.3 − 0.25 = 0.285.
    /// </summary>
    public static float HushChance(Persona p, bool kinOfVictim, bool isVictim)
        => Mathf.Clamp01(0.25f + 0.65f * (p != null ? p.Greed : 0.5f)
            - (kinOfVictim ? 0.3f : 0f) - (isVictim ? 0.25f : 0f));

    /// <summary>
    /// Example: severity 2 with greed 0.5 costs 30 + 20 = 50.
    /// </summary>
    public static int HushPrice(int severity, Persona p)
        => 15 * severity + (int)(40f * (p != null ? p.Greed : 0.5f));

    /// <summary>
    /// Fear and low pride raise the chance, while temper lowers it. Defaults are fear 0, pride 0.5
    /// and temper 0.5, which give 0.325.
    /// </summary>
    public static float ThreatChance(Persona p, Mind m)
        => Mathf.Clamp01(0.3f + (m != null ? m.Fear : 0f) / 100f
            + 0.3f * (1f - (p != null ? p.Pride : 0.5f))
            - 0.25f * (p != null ? p.Temper : 0.5f));
}
}
