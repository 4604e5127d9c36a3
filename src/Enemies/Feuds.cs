namespace Ancient.Enemies
{
    using System;
    using System.Collections.Generic;
    using Ancient.Career;
    using Ancient.Crime;
    using Ancient.Economy;
    using Ancient.NPC;
    using Ancient.Society;
    using UnityEngine;
    using Random = System.Random;

    /// <summary>
    /// Where grudges come from and what they become. Hatred is
    /// computed from how a man feels about you; deep enough grudges
    /// become revenge plots; revenge plots act through things you have
    /// already met: whispers, the yamen, your estate, a hired knife.
    /// Every plot can be foiled by information: a friend's warning,
    /// a loyal servant, bought peace, and -- when you see them coming --
    /// a fight of your own.
    /// </summary>
    public static class Feuds
    {
        public const float EnemyAt = 40f;
        public const float CooledAt = 18f;
        public const int PlotGap = 9; // days between plots by the same enemy
        public const int GuardWagePerDay = 12;

        /// <summary>
        /// 0..100. Grows with how much a man dislikes you once affinity
        /// turns negative; temper and pride sharpen it, fear dulls it.
        /// </summary>
        public static float Hatred(Mind m, Persona p)
        {
            // Zero or positive affinity never yields hatred, whatever the persona.
            if (m == null || m.Affinity >= 0f) return 0f;
            float temper = p != null ? p.Temper : 0.5f;
            float pride = p != null ? p.Pride : 0.5f;
            // Example: affinity -50, temper 0.8, pride 0.4 gives 50 * (0.75 + 0.28 + 0.10) = 56.5
            // before fear; 20 fear takes off 6, leaving 50.5.
            float h = -m.Affinity * (0.75f + 0.35f * temper + 0.25f * pride);
            h -= m.Fear * 0.3f; // a man afraid of you is resentful but careful
            return Math.Clamp(h, 0f, 100f);
        }

        /// <summary>The single event they nurse, for their own line.</summary>
        public static string Grievance(Mind m)
        {
            Memory worst = null;
            foreach (var mem in m.Memories)
                if (mem.Weight < 0f && (worst == null || mem.Weight < worst.Weight)) worst = mem;
            // Falls back to a generic grievance when no memory is negative, for example for a
            // hater made by hearsay alone.
            return worst?.Text ?? "they despise you";
        }

        /// <summary>What a man can spend on his hatred.</summary>
        public static int Means(NpcRole role)
        {
            switch (role)
            {
                case NpcRole.Magistrate: return 1500;
                case NpcRole.Banker: return 900;
                case NpcRole.Innkeeper:
                case NpcRole.Shopkeeper: return 400;
                case NpcRole.DockForeman:
                case NpcRole.Bookseller: return 260;
                case NpcRole.BunSeller:
                case NpcRole.NoodleCook:
                case NpcRole.Teacher:
                case NpcRole.Clerk: return 160;
                case NpcRole.Monk: return 5;
                case NpcRole.Ruffian: return 60;
                default: return 90;
            }
        }

        public static int BladeFee(Random rng) => 60 + rng.Next(70);

        // ------------------------------------------------------------------
        // Daily

        public static List<string> ProcessDay(EnemyState s, FeudContext ctx)
        {
            var lines = new List<string>();
            // Order matters: blood feuds and envy write memories first, so today's hatred in
            // UpdateEnemies already reflects them, and enemies must be current before MaybeHatch
            // reads them.
            DeclareBloodFeuds(s, ctx);
            Envy(ctx);
            UpdateEnemies(s, ctx, lines);
            PayGuard(s, ctx, lines);
            // Iterates over a snapshot because MaybeHatch can add plots and UpdateEnemies already
            // removed enemies; enumerating the live lists while they change would throw.
            foreach (var e in s.Enemies.ToArray()) MaybeHatch(s, e, ctx, lines);
            // Snapshot again, since Act can change a plot's kind and Hatch may have added plots
            // this same day; new plots are due at least one day later, so they never act on the
            // day they are hatched.
            foreach (var p in s.Plots.ToArray())
            {
                if (!s.Active(p)) continue;
                // A hired man who is dead or gone ends the plot just as the enemy's own absence
                // does; the -2 placeholder for an unnamed hand is skipped by the >= 0 test.
                if (Gone(ctx, p.Enemy) || (p.Hired >= 0 && Gone(ctx, p.Hired)))
                {
                    Abandon(s, p, ctx.Day, "the plotter is gone");
                    continue;
                }
                Signs(s, p, ctx, lines);
                if (p.Stage == PlotStage.Preparing && ctx.Day >= p.Due) Act(s, p, ctx, lines);
            }
            return lines;
        }

        static bool Gone(FeudContext ctx, int id)
        {
            if (ctx.Crimes != null && ctx.Crimes.IsGone(id)) return true;
            return ctx.Npcs?.Get(id)?.Dead == true;
        }

        /// <summary>
        /// Murdering a man with witnesses: his kin inherit the feud.
        /// A grudge over honour, not friction: it escalates straight
        /// into revenge plots via the existing engine. Only the dead
        /// man's kin are angered.
        /// </summary>
        static void DeclareBloodFeuds(EnemyState s, FeudContext ctx)
        {
            if (ctx.Crimes == null || ctx.Social == null) return;
            foreach (var cc in ctx.Crimes.Cases)
            {
                if (cc.Kind != CrimeKind.Murder || cc.Victim < 0 || s.FeudsDone.Contains(cc.Id)) continue;
                // A murder the yamen already lays on the player (Accused == -1) counts as witnessed;
                // otherwise at least one unsilenced witness other than the player must be pointing
                // at the player (Accuses == -1).
                bool anyWitness = cc.Accused == -1 || cc.Witnesses.Exists(
                    w => w.Accuses == -1 && !w.Silenced && w.NpcId >= 0);
                if (!anyWitness) continue;
                // A case closed with a different accused is treated as settled, so no feud is
                // declared and the case id is not recorded; it is checked again every day.
                if (cc.Status == CaseStatus.Closed && cc.Accused != -1) continue; // someone died for it
                // Recorded before the kin loop so each murder raises a feud only once, even if it
                // has no living kin.
                s.FeudsDone.Add(cc.Id);
                string victimName = ctx.Npcs?.Get(cc.Victim)?.Name ?? "my kin";
                foreach (int kin in ctx.Social.KinOf(cc.Victim))
                {
                    if (Gone(ctx, kin)) continue;
                    // The -55 memory alone pushes a neutral kinsman toward enemy: with average
                    // temper and pride, -55 affinity gives about 55 * 1.05 = 58 hatred, above
                    // EnemyAt.
                    ctx.Social.Remember(kin, ctx.Day, "bloodfeud",
                        "murdered my family, " + victimName, -55f, -40f, 0f, true, false);
                }
            }
        }

        /// <summary>
        /// Rivals: envy of success. A shopkeeper or bookseller who sees
        /// you keep a shop, or a clerk who sees you hold office, may come
        /// to resent you if greed and pride run high. No wrong is needed
        /// for envy; the resentment is only a memory, and the usual
        /// hatred and plot engine decides the rest.
        /// </summary>
        public static void Envy(FeudContext ctx)
        {
            if (ctx.Social == null || ctx.Npcs == null) return;
            bool shopAbove = ctx.Estate != null && ctx.Estate.Properties.Exists(
                p => p.Use == PropertyUse.Shop && p.Usable);
            bool officeAbove = ctx.PlayerOffice != Office.None;
            if (!shopAbove && !officeAbove) return;
            foreach (var n in ctx.Npcs.All)
            {
                if (Gone(ctx, n.Id)) continue;
                // Only a tradesman looking up at another trade's rung:
                // a row of shops, or a clerk under an official.
                bool above = (shopAbove && (n.Role == NpcRole.Shopkeeper || n.Role == NpcRole.Bookseller))
                    || (officeAbove && n.Role == NpcRole.Clerk);
                if (!above) continue;
                var p = ctx.Social.PersonaOf(n);
                // Greed + pride of at least 1.1 means only men above the middle on both traits,
                // taken together, ever feel envy.
                if (p.Greed + p.Pride < 1.1f) continue;
                var m = ctx.Social.MindOf(n.Id);
                // Below -25 affinity, rival memories would only pile onto an existing grudge;
                // hatred takes over from there.
                if (m.Affinity < -25f) continue; // already hostile: Hatred owns him
                // At most one rival memory per six days per man; the
                // threshold separates greedy vain men from steady ones.
                if (m.Memories.Exists(x => x.Kind == "rival" && ctx.Day - x.Day < 6)) continue;
                // A 0.35 daily chance, on top of the six-day gap, so envy builds slowly rather
                // than every eligible day.
                if (ctx.Rng.NextDouble() > 0.35) continue; // of those, some pluck up spite one day at a time
                ctx.Social.Remember(n.Id, ctx.Day, "rival",
                    n.Role == NpcRole.Clerk ? "an upstart who was raised over my head"
                    : "their shop steals my customers",
                    -5f, -2f, 0f, false, false);
            }
        }

        /// <summary>Opinion crosses the line: a named enemy, with a reason.</summary>
        static void UpdateEnemies(EnemyState s, FeudContext ctx, List<string> lines)
        {
            if (ctx.Social == null || ctx.Npcs == null) return;
            foreach (var n in ctx.Npcs.All)
            {
                var e = s.EnemyOf(n.Id);
                // The player's own bodyguard is struck off the enemy list while he serves, even if
                // he dislikes the player.
                if (Gone(ctx, n.Id) || n.Id == s.Guard)
                {
                    if (e != null) s.Enemies.Remove(e);
                    continue;
                }
                // Strangers never become enemies; someone already listed is still tracked after he
                // drops out of the known set.
                if (!ctx.Social.Knows(n.Id) && e == null) continue;
                var m = ctx.Social.MindOf(n.Id);
                float hatred = Hatred(m, ctx.Social.PersonaOf(n));
                // The gap between EnemyAt (40) and CooledAt (18) is hysteresis: an enemy whose
                // hatred sits between them stays listed but no new one is added.
                if (e == null && hatred >= EnemyAt)
                {
                    s.Enemies.Add(new Enemy { NpcId = n.Id, Hatred = hatred, Grievance = Grievance(m), Since = ctx.Day });
                    s.Note(ctx.Day, n.Name + " (" + n.Title + ") now hates you: " + Grievance(m) + ".");
                    continue;
                }
                if (e == null) continue;
                e.Hatred = hatred;
                e.Grievance = Grievance(m);
                if (hatred < CooledAt)
                {
                    s.Enemies.Remove(e);
                    // Cooled anger calls off his own plots; a hired man
                    // already paid goes on with the job.
                    foreach (var p in s.Plots)
                    {
                        // A HiredBlade plot survives its employer cooling down; only the
                        // employer's own plots end.
                        if (p.Enemy != n.Id || !s.Active(p) || p.Kind == PlotKind.HiredBlade) continue;
                        Abandon(s, p, ctx.Day, "their anger cooled");
                    }
                    // The player is told only if this enemy had been named to him; otherwise the
                    // grudge ends in the journal only.
                    if (e.Known) lines.Add(n.Name + " seems to have let go of their grudge against you.");
                    s.Note(ctx.Day, n.Name + " no longer bears you a grudge.");
                }
            }
        }

        static void PayGuard(EnemyState s, FeudContext ctx, List<string> lines)
        {
            if (s.Guard < 0) return;
            var g = ctx.Npcs?.Get(s.Guard);
            // Jail, death or a missing record dismisses the guard at once, with no wage owed.
            if (g == null || Gone(ctx, s.Guard) || g.JailedUntil > ctx.Day)
            {
                // Collapses the double space left when g is null and its name is missing.
                lines.Add(("Your bodyguard " + g?.Name + " can no longer serve you.").Replace("  ", " "));
                // -2 marks no guard; every check in this file treats any negative value that way.
                s.Guard = -2;
                return;
            }
            // Wages are charged only after the paid-through day; nothing here moves
            // GuardPaidThrough forward, so that is left to TakeCoins or its caller.
            if (ctx.Day <= s.GuardPaidThrough) return;
            // With no TakeCoins hook the guard is always unpaid and leaves.
            if (ctx.TakeCoins != null && ctx.TakeCoins(s.GuardWage)) return;
            lines.Add($"You couldn't pay {g.Name}'s {s.GuardWage} wen, so your bodyguard has walked off.");
            ctx.Social?.Remember(g.Id, ctx.Day, "unpaid", "left me unpaid as a bodyguard",
                -10f, -10f, 0f, false, true);
            s.Guard = -2;
        }

        // ------------------------------------------------------------------
        // Plots

        public static float HatchChance(float hatred)
            => Math.Clamp((hatred - 30f) / 120f, 0f, 0.5f);

        static void MaybeHatch(EnemyState s, Enemy e, FeudContext ctx, List<string> lines)
        {
            // At most one plot per enemy every PlotGap days, counted from the day the last one was
            // hatched.
            if (ctx.Day - e.LastPlotDay < PlotGap) return;
            // An enemy never runs two plots at once.
            if (s.Plots.Exists(p => p.Enemy == e.NpcId && s.Active(p))) return;
            if (ctx.Rng.NextDouble() >= HatchChance(e.Hatred)) return;
            var r = ctx.Npcs.Get(e.NpcId);
            var kind = ChooseKind(s, e, r, ctx);
            if (kind == null) return; // nothing plausible this season
            Hatch(s, e, kind.Value, ctx);
            // No message: the signs will tell the story when you are ready
            // for them (a man is allowed to plot without you knowing).
        }

        /// <summary>
        /// What a man hits you with: whispers are free, a suit needs
        /// paper-work (magistrates can do it for themselves), a hired knife
        /// needs money and a free ruffian, revenge by his own hand needs
        /// nerve. Picked by weighted chance.
        /// </summary>
        public static PlotKind? ChooseKind(EnemyState s, Enemy e, NPCRecord r, FeudContext ctx)
        {
            var rng = ctx.Rng;
            var p = ctx.Social.PersonaOf(r);
            // Spending is cumulative over this enemy's life, so repeated plots use up his means;
            // it can go negative.
            int avail = Means(r.Role) - e.Spent;
            var pool = new List<(PlotKind kind, float w)>();
            pool.Add((PlotKind.Slander, 1f + p.Gossip));
            // Paperwork comes from a witnessed crime, a legal office, or at least 30 coins to hire
            // a writer.
            bool papers = WitnessedYou(ctx, e.NpcId) != null
                || r.Role == NpcRole.Magistrate || r.Role == NpcRole.Clerk || avail >= 30;
            // A witnessed crime makes a lawsuit almost four times as likely, 3 against 0.8.
            if (papers) pool.Add((PlotKind.Lawsuit, WitnessedYou(ctx, e.NpcId) != null ? 3f : 0.8f));
            if (HasSabotageTarget(ctx.Estate)) pool.Add((PlotKind.Sabotage, 1.2f + p.Greed));
            // Violence is possible only from 60 hatred; below that only slander, suits or sabotage
            // are in the pool.
            if (r.Role != NpcRole.Monk && e.Hatred >= 60f)
            {
                if (avail >= 60 && Ruffian(ctx, e.NpcId, s) != null)
                    pool.Add((PlotKind.HiredBlade, (e.Hatred - 50f) / 12f));
                int age = r.Age;
                bool manner = r.Male || p.Temper > 0.8f; // hot-tempered women hold a grudge too
                // Revenge by his own hand needs an age of 17 to 49 and a temper above 0.5.
                if (age >= 17 && age < 50 && manner && p.Temper > 0.5f)
                    pool.Add((PlotKind.Revenge, (e.Hatred - 50f) / 15f * p.Temper));
            }
            float total = 0; foreach (var k in pool) total += k.w;
            // Weighted roulette pick; slander is always in the pool, so the final fallback only
            // covers floating-point leftovers.
            double pick = rng.NextDouble() * total;
            foreach (var k in pool)
            {
                pick -= k.w;
                if (pick <= 0) return k.kind;
            }
            return pool.Count > 0 ? pool[pool.Count - 1].kind : (PlotKind?)null;
        }

        public static Plot Hatch(EnemyState s, Enemy e, PlotKind kind, FeudContext ctx)
        {
            var rng = ctx.Rng;
            var p = new Plot { Id = s.NextId++, Enemy = e.NpcId, Kind = kind, Stage = PlotStage.Preparing, Started = ctx.Day };
            p.Due = ctx.Day + (kind switch
            {
                PlotKind.Slander => 1 + rng.Next(2),
                PlotKind.Lawsuit => 2 + rng.Next(2),
                PlotKind.Sabotage => 2 + rng.Next(3),
                PlotKind.HiredBlade => 3 + rng.Next(4),
                _ => 3 + rng.Next(4)
            });
            if (kind == PlotKind.HiredBlade)
            {
                var ruffian = Ruffian(ctx, e.NpcId, s);
                // -2 means no named ruffian was free at hatching; the plot still goes ahead with
                // an unnamed hand.
                p.Hired = ruffian != null ? ruffian.Id : -2; // abstract footpad
                p.Fee = BladeFee(rng);
                // The fee, 60 to 129, is charged at hatching whether or not the plot is later
                // called off.
                e.Spent += p.Fee;
            }
            // Suits and sabotage cost a flat 15; slander and personal revenge cost nothing.
            if (kind == PlotKind.Lawsuit || kind == PlotKind.Sabotage) e.Spent += 15;
            e.LastPlotDay = ctx.Day;
            s.Plots.Add(p);
            return p;
        }

        /// <summary>The day-book gift: a case against you that this man saw.</summary>
        public static WitnessReport WitnessedYou(FeudContext ctx, int npcId)
        {
            if (ctx.Crimes == null) return null;
            foreach (var c in ctx.Crimes.Cases)
            {
                if (!c.Open) continue;
                // Only an unreported sighting of the player counts, so one witness statement feeds
                // at most one suit.
                var w = c.Witnesses.Find(x => x.NpcId == npcId && x.Accuses == -1 && !x.Silenced && !x.Reported);
                if (w != null) return w;
            }
            return null;
        }

        static bool HasSabotageTarget(Estate est) =>
            est != null && (est.Plots.Exists(p => p.Tenure != Tenure.None && p.Stage == CropStage.Growing)
                || est.Goods.Rice + est.Goods.Tea + est.Goods.Cloth >= 3);

        public static NPCRecord Ruffian(FeudContext ctx, int employer, EnemyState s)
        {
            if (ctx.Npcs == null) return null;
            NPCRecord best = null;
            foreach (var r in ctx.Npcs.All)
            {
                if (r.Role != NpcRole.Ruffian || r.Id == employer || r.Id == s.Guard) continue;
                if (Gone(ctx, r.Id) || r.JailedUntil > ctx.Day) continue;
                if (s.Plots.Exists(p => p.Hired == r.Id && s.Active(p))) continue;
                // A ruffian who likes the player with 40 affinity or more refuses the job.
                if (ctx.Social != null && ctx.Social.MindOf(r.Id).Affinity >= 40f) continue; // not for hire
                best = r;
                // Takes the first fitting ruffian in record order, not a random one.
                break; // the docks are small enough that one or two names suffice
            }
            return best;
        }

        // ------------------------------------------------------------------
        // The signs

        static void Signs(EnemyState s, Plot p, FeudContext ctx, List<string> lines)
        {
            var rng = ctx.Rng;
            var enemy = ctx.Npcs.Get(p.Enemy);
            var hand = ctx.Npcs.Get(p.Hired);
            bool sneaky = p.Kind == PlotKind.HiredBlade || p.Kind == PlotKind.Revenge;
            // Happens once per plot, the first time the roll succeeds; after that the target is
            // fixed even if the player moves.
            if (sneaky && string.IsNullOrEmpty(p.TargetSleep) && !string.IsNullOrEmpty(s.SleepLoc) && rng.NextDouble() < 0.6)
            {
                p.TargetSleep = s.SleepLoc;
                string who = p.Kind == PlotKind.HiredBlade ? "a broad-shouldered man from the docks" : enemy.Name;
                string telling = Teller(ctx, s.SleepLoc, rng);
                // With 0.7 the scouting is noticed; otherwise the enemy learns the sleeping place
                // unseen.
                if (rng.NextDouble() < 0.7)
                {
                    Warn(s, p, ctx, lines, telling + " mentions that " + who + " was asking where you sleep.",
                        nameIt: p.Kind == PlotKind.Revenge);
                    // The hand is named only from the second warning on, and naming him does not
                    // expose the employer.
                    if (p.Kind == PlotKind.HiredBlade && p.Warnings >= 2 && hand != null)
                        Warn(s, p, ctx, lines, "Someone says the man asking about you was " + hand.Name + ", who drinks with the porters.", nameIt: false);
                }
            }
            // An inside man, once ever per plot.
            if (sneaky && p.InsideMan == -2 && ctx.Estate != null && ctx.Estate.Workers.Count > 0 && rng.NextDouble() < 0.5)
            {
                var w = ctx.Estate.Workers[rng.Next(ctx.Estate.Workers.Count)];
                if (w.NpcId != p.Enemy && w.NpcId != s.Guard)
                {
                    float fond = ctx.Social?.MindOf(w.NpcId).Affinity ?? 0f;
                    // Loyalty plus affinity / 200: loyalty 0.4 with affinity 40 gives 0.6, enough
                    // to refuse.
                    if (w.Loyalty + fond / 200f >= 0.55f)
                    {
                        // Encodes a refusal as -100 - id, which stays below -2 and keeps the
                        // worker's id.
                        p.InsideMan = -100 - w.NpcId; // bought, refused
                        Warn(s, p, ctx, lines, "Your " + w.JobLabel + " " + w.Name + " takes you aside: \"" + (enemy != null ? enemy.Name : "Someone") + " offered me silver to leave your door unbarred one night. I told them where to go.\"", true);
                    }
                    else
                    {
                        p.InsideMan = w.NpcId; // he can let them in
                        if (!string.IsNullOrEmpty(s.SleepLoc)) p.TargetSleep = s.SleepLoc;
                    }
                }
            }
            // No tattler once a plot has drawn three warnings.
            if (ctx.Social != null && p.Warnings < 3 && rng.NextDouble() < (sneaky ? 0.35 : 0.25))
            {
                // A tattler: a friend of the plotter who likes you, or anyone fond of you.
                NPCRecord tattler = null;
                foreach (int f in Shuffled(ctx.Social.FriendsOf(p.Enemy), rng))
                {
                    var friend = ctx.Npcs.Get(f);
                    if (friend != null && !Gone(ctx, f) && ctx.Social.MindOf(f).Affinity >= 30f) { tattler = friend; break; }
                }
                if (tattler == null)
                    foreach (var m in ctx.Social.State.Minds)
                        if (m.Affinity >= 50f && m.NpcId != p.Enemy && !Gone(ctx, m.NpcId) && rng.NextDouble() < 0.3)
                        { tattler = ctx.Npcs.Get(m.NpcId); break; }
                if (tattler != null && enemy != null)
                {
                    string line;
                    switch (p.Kind)
                    {
                        case PlotKind.Slander: line = "has been telling lies about you to anyone who'll listen"; break;
                        case PlotKind.Lawsuit: line = "has been to see a pettifogger about bringing a suit against you"; break;
                        case PlotKind.Sabotage: line = "has been talking about ruining your business"; break;
                        case PlotKind.HiredBlade: line = hand != null
                            ? "was seen pressing coins on " + hand.Name + " at the docks, and your name came up"
                            : "has been looking for a hired blade"; break;
                        default: line = "swears they'll make you bleed for what you did"; break;
                    }
                    Warn(s, p, ctx, lines, tattler.Name + " warns you quietly: \"" + enemy.Name + " " + line + ". Watch your back.\"", nameIt: true);
                }
            }
        }

        static void Warn(EnemyState s, Plot p, FeudContext ctx, List<string> lines, string text, bool nameIt)
        {
            p.Warnings++;
            // Raises the alert window to four days ahead and never shortens a longer one.
            s.AlertUntil = Math.Max(s.AlertUntil, ctx.Day + 4);
            if (nameIt)
            {
                // Only a naming warning exposes the plotter; anonymous ones still count toward
                // Warnings.
                p.Exposed = true;
                var e = s.EnemyOf(p.Enemy);
                if (e != null) e.Known = true;
            }
            lines.Add(text);
            s.Note(ctx.Day, text);
        }

        static string Teller(FeudContext ctx, string loc, Random rng)
        {
            NpcRole role;
            switch (loc)
            {
                case "inn": role = NpcRole.Innkeeper; break;
                case "temple": role = NpcRole.Monk; break;
                default: role = NpcRole.BunSeller; break;
            }
            // Takes the first living NPC of that role; any other location falls back to the bun
            // seller.
            var r = ctx.Npcs.All.Find(x => x.Role == role && !Gone(ctx, x.Id));
            return r != null ? r.Name + " the " + r.Title : "A neighbour";
        }

        static IEnumerable<int> Shuffled(IReadOnlyList<int> list, Random rng)
        {
            var l = new List<int>(list);
            // Fisher-Yates shuffle on a copy, so the social graph's list is left unchanged.
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (l[i], l[j]) = (l[j], l[i]);
            }
            return l;
        }

        // ------------------------------------------------------------------
        // Acts

        static readonly string[] Lies =
        {
            "cheats the people who work for you", "is a thief from another county",
            "insulted the magistrate's family", "sleeps with river bandits",
            "poisoned a dog for sport", "owes money all over town"
        };

        static void Act(EnemyState s, Plot p, FeudContext ctx, List<string> lines)
        {
            var rng = ctx.Rng;
            var enemy = ctx.Npcs.Get(p.Enemy);
            switch (p.Kind)
            {
                case PlotKind.Slander:
                {
                    string what = Lies[rng.Next(Lies.Length)];
                    int n = Slander(ctx, p.Enemy, "heard from " + enemy.Name + " that you " + what,
                        8 + rng.Next(6), 8 + rng.Next(5));
                    Finish(s, p, ctx.Day, $"slander reached {n} people");
                    lines.Add("People are looking at you sideways. A rumour is going round that you " + what + (p.Exposed ? ". It started with " + enemy.Name + "." : "."));
                    break;
                }
                case PlotKind.Lawsuit:
                {
                    var w = WitnessedYou(ctx, p.Enemy);
                    if (w != null)
                    {
                        var c = ctx.Crimes.Cases.Find(x => x.Witnesses.Contains(w));
                        w.Reported = true; Justice.MarkReported(c, ctx.Day, p.Enemy);
                        c.Notes.Add(enemy.Name + " came forward to the yamen.");
                        Finish(s, p, ctx.Day, "reported your crime");
                        lines.Add(enemy.Name + " has gone to the yamen about your " + Justice.KindLabel(c.Kind) + " at the " + c.Place + ".");
                        p.Exposed = true;
                        break;
                    }
                    int damages = 30 + rng.Next(60);
                    float winc = SuitWinChance(ctx.PlayerReputation, ctx.PlayerOffice, enemy.Role);
                    p.Exposed = true;
                    if (rng.NextDouble() < winc)
                    {
                        Finish(s, p, ctx.Day, "lawsuit thrown out");
                        ctx.Social?.Remember(p.Enemy, ctx.Day, "lawsuit", "made a fool of me in court",
                            -8f, 0f, 5f, false, true);
                        lines.Add($"{enemy.Name} sued you, claiming you owe {damages} wen. The yamen threw the suit out and caned {enemy.Name} for wasting its time.");
                    }
                    else
                    {
                        // Takes no more than the player holds, so a poor player loses less than
                        // the damages asked.
                        int paid = Math.Min(damages, ctx.PlayerCoins != null ? ctx.PlayerCoins() : 0);
                        if (paid > 0) ctx.TakeCoins?.Invoke(paid);
                        Finish(s, p, ctx.Day, $"won a suit for {paid} wen");
                        ctx.Social?.Remember(p.Enemy, ctx.Day, "lawsuit", "beat them in court",
                            10f, 0f, 0f, false, false);
                        lines.Add($"{enemy.Name} sued you over a debt you never owed. The magistrate believed them: you paid {paid} wen.");
                    }
                    break;
                }
                case PlotKind.Sabotage:
                {
                    string done = Sabotage(ctx.Estate, rng);
                    // With nothing to spoil the plot turns into slander due tomorrow, reusing the
                    // same plot and id.
                    if (done == null) { p.Kind = PlotKind.Slander; p.Due = ctx.Day + 1; break; }
                    Finish(s, p, ctx.Day, done);
                    lines.Add("Sabotage! " + done + (p.Exposed ? " You'd bet your life " + enemy.Name + " is behind it." : " Nobody saw who did it."));
                    ctx.Estate?.AddLog(ctx.Day, "Sabotage: " + done);
                    break;
                }
                default:
                    // Violent plots end here only as Ready; the night attack and the fight settle
                    // them.
                    p.Stage = PlotStage.Ready; // a night or two to act: the fight is yours
                    s.Note(ctx.Day, p.Kind == PlotKind.HiredBlade
                        ? "Something is wrong. You feel watched."
                        : (p.Exposed ? enemy.Name : "Someone") + " is coming for you.");
                    break;
            }
        }

        public static float SuitWinChance(float reputation, Office office, NpcRole plaintiff)
            => Math.Clamp(0.5f + reputation / 150f + (office != Office.None ? 0.35f : 0f)
                - (plaintiff == NpcRole.Magistrate || plaintiff == NpcRole.Clerk ? 0.25f : 0f), 0.1f, 0.95f);

        /// <summary>
        /// A rumour spread to the plotter's friends and kin, then to a few
        /// people picked at random. Those fond of you take less harm from it.
        /// </summary>
        public static int Slander(FeudContext ctx, int from, string text, int people, float harm)
        {
            if (ctx.Social == null || ctx.Npcs == null) return 0;
            var targets = new List<int>();
            foreach (int f in ctx.Social.FriendsOf(from)) targets.Add(f);
            foreach (int k in ctx.Social.KinOf(from))
                if (!targets.Contains(k)) targets.Add(k); // family talks too
            // A few random strangers besides, including well-liked ones.
            for (int tries = 0; tries < 20 && targets.Count < people + 4; tries++)
            {
                // Picks a random index, not an id, assuming NPC ids run from 0 to the NPC count
                // minus 1; losers of duplicate draws just cost a try.
                int pick = ctx.Rng.Next(ctx.Npcs.All.Count);
                if (!targets.Contains(pick)) targets.Add(pick);
            }
            int count = 0;
            foreach (int t in targets)
            {
                // Friends and kin come first in the list, so they fill the quota before strangers
                // do.
                if (count >= people || t == from || Gone(ctx, t)) continue;
                var m = ctx.Social.MindOf(t);
                // Those fond of the player take 30% or 60% of the harm; the sign is flipped to
                // make a negative memory.
                float landing = harm * (m.Affinity > 40f ? 0.3f : m.Affinity > 10f ? 0.6f : 1f);
                ctx.Social.Hearsay(t, ctx.Day, text, -landing, from);
                count++;
            }
            return count;
        }

        public static string Sabotage(Estate est, Random rng)
        {
            if (est == null) return null;
            var plots = est.Plots.FindAll(p => p.Tenure != Tenure.None && p.Stage == CropStage.Growing);
            if (plots.Count > 0)
            {
                var plot = plots[rng.Next(plots.Count)];
                plot.Stage = CropStage.Withered;
                return "In the night someone broke the dyke on " + plot.Name + " and let the water out. The rice is ruined.";
            }
            // With no growing crop, the stores are spoiled instead.
            var g = est.Goods;
            int stored = g.Rice + g.Tea + g.Cloth;
            if (stored >= 3)
            {
                // Integer halving always leaves the rounding in the player's favour: 5 rice loses
                // 2.
                int lostR = g.Rice / 2, lostT = g.Tea / 2, lostC = g.Cloth / 2;
                g.Rice -= lostR; g.Tea -= lostT; g.Cloth -= lostC;
                return $"Your storeroom was broken into and half your goods were soaked and spoiled ({lostR} rice, {lostT} tea, {lostC} cloth).";
            }
            return null;
        }

        static void Finish(EnemyState s, Plot p, int day, string outcome)
        {
            p.Stage = PlotStage.Done; p.Outcome = outcome;
        }

        public static void Abandon(EnemyState s, Plot p, int day, string why)
        {
            p.Stage = PlotStage.Abandoned; p.Outcome = why;
        }

        // ------------------------------------------------------------------
        // The night, and the fight

        public static float FightOdds(FightSetup f)
        {
            float odds = f.Professional ? 0.35f : 0.5f;
            if (f.AttackerAge > 50) odds += 0.15f;
            if (f.Knife) odds += 0.2f;
            if (f.Guard) odds += 0.3f;
            if (f.Alert) odds += 0.12f;
            // Being alert softens the penalty for being caught asleep.
            if (f.Asleep) odds -= f.Alert ? 0.05f : 0.15f;
            if (f.InsideMan) odds -= 0.1f;
            // Health scales the odds from 60% at zero health to 100% at full, before the final
            // clamp.
            odds *= 0.6f + 0.4f * Math.Clamp(f.Health / 100f, 0f, 1f);
            return Math.Clamp(odds, 0.08f, 0.92f);
        }

        public static string OddsLabel(float odds)
            => odds >= 0.75f ? "good" : odds >= 0.55f ? "fair" : odds >= 0.4f ? "even at best"
             : odds >= 0.25f ? "poor" : "hopeless";

        /// <summary>The attacker may break off when you hurt him.</summary>
        public static float TurnChance(Persona p)
            => Math.Clamp(0.25f + 0.6f * (p != null ? p.Greed : 0.5f), 0.2f, 0.85f);

        /// <summary>
        /// Will this act find you where you sleep? Only if the enemy learned
        /// it. An unset location is covered by the sign roll, not by this.
        /// </summary>
        public static bool FindsYou(Plot p, string sleepLoc)
            => !string.IsNullOrEmpty(p.TargetSleep) && p.TargetSleep == sleepLoc;

        // ------------------------------------------------------------------
        // Peace

        public static int PeacePrice(Enemy e) => 20 + (int)(e.Hatred * 2.5f);

        public static float PeaceChance(Enemy e, Persona p, float fear)
            => Math.Clamp(0.55f + 0.35f * p.Warmth - 0.35f * p.Pride + fear / 250f
                - (e.Hatred - EnemyAt) / 120f
                + (e.Grievance != null && e.Grievance.StartsWith("murdered") ? -0.4f : 0f), 0.05f, 0.9f);

        public static bool MakePeace(EnemyState s, Enemy e, FeudContext ctx, out string line)
        {
            var r = ctx.Npcs.Get(e.NpcId);
            int price = PeacePrice(e);
            // Recorded before payment, so even an unaffordable attempt counts as tried today.
            e.PeaceTriedDay = ctx.Day;
            if (ctx.TakeCoins == null || !ctx.TakeCoins(price))
            {
                line = "You can't afford it.";
                return false;
            }
            var p = ctx.Social.PersonaOf(r);
            var m = ctx.Social.MindOf(e.NpcId);
            if (ctx.Rng.NextDouble() < PeaceChance(e, p, m.Fear))
            {
                // Lifts affinity to +5 whatever its current value.
                float lift = -m.Affinity + 5f;
                ctx.Social.Remember(e.NpcId, ctx.Day, "peace", $"made amends with {price} wen and an apology",
                    lift, 15f, 0f, false, true);
                s.Enemies.Remove(e);
                foreach (var plot in s.Plots)
                    if (plot.Enemy == e.NpcId && s.Active(plot))
                        Abandon(s, plot, ctx.Day, plot.Kind == PlotKind.HiredBlade ? "called off the hired man" : "made peace");
                line = $"{r.Name} accepts your {price} wen and your apology. The grudge is buried, and whatever they were planning is called off.";
                s.Note(ctx.Day, line);
                return true;
            }
            // Refused: the money comes back at half, and the shame is yours.
            ctx.GiveCoins?.Invoke(price / 2);
            ctx.Social.Remember(e.NpcId, ctx.Day, "peace", "tried to buy me off", -4f, 0f, 0f, false, false);
            line = $"{r.Name} throws half your money back at the go-between: \"Tell them some things can't be bought.\" ({price / 2} wen lost.)";
            s.Note(ctx.Day, line);
            return false;
        }

        // ------------------------------------------------------------------
        // Taking the attacker to the yamen

        public static void Prosecute(EnemyState s, Plot p, CrimeState crimes, int day, string locId, string place)
        {
            // The confession is used up by bringing charges.
            s.Confessions.Remove(p.Id);
            // The attack itself is a crime on the books.
            int perp = p.Kind == PlotKind.HiredBlade ? p.Hired : p.Enemy;
            // An unnamed hand (-2) cannot be charged, but the employer can still be charged with
            // conspiracy.
            if (perp >= 0)
            {
                var ca = Justice.Open(crimes, CrimeKind.Assault, perp, -1, day, 0, locId, place, 0, false);
                ca.Severity = 4; ca.VictimAware = true;
                var w = Justice.AddWitness(ca, -1, 1f, perp);
                w.Reported = true; w.Testified = true;
                Justice.AddEvidence(crimes, ca, "item", "the attacker's knife", locId, Vector3.zero, perp, 0.9f, true).Collected = true;
                Justice.MarkReported(ca, day, -1);
                ca.Notes.Add("You dragged the attacker to the yamen yourself.");
            }
            if (p.Kind == PlotKind.HiredBlade)
            {
                var c = Justice.Open(crimes, CrimeKind.Conspiracy, p.Enemy, -1, day, 0, locId, place, 0, false);
                c.Severity = 4; c.VictimAware = true;
                if (p.Hired >= 0)
                {
                    var w = Justice.AddWitness(c, p.Hired, 0.95f, p.Enemy);
                    w.Reported = true; w.Testified = true;
                }
                var you = Justice.AddWitness(c, -1, 1f, p.Enemy);
                you.Reported = true; you.Testified = true;
                Justice.AddEvidence(crimes, c, "item", "the attacker's confession", locId, Vector3.zero, p.Enemy, 0.8f, true).Collected = true;
                Justice.MarkReported(c, day, -1);
                c.Notes.Add(p.Hired >= 0 ? "The hired man named his employer under the rod." : "You brought charges for the attack.");
            }
            p.Stage = PlotStage.Foiled; p.Exposed = true;
            p.Outcome = "taken to the yamen";
        }
    }
}
