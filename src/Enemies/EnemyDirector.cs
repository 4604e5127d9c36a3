using System;
using System.Collections.Generic;
using System.Linq;
using Ancient.Career;
using Ancient.Core;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.Society;
using UnityEngine;

namespace Ancient.Enemies
{
    /// <summary>Everything the feud rules need to know about the world on a given day.</summary>
    public class FeudContext
    {
        public NPCRegistry Npcs;
        public SocialWeb Social;
        public CrimeState Crimes;
        public Estate Estate;
        public System.Random Rng;
        public int Day;
        public Office PlayerOffice;
        public float PlayerReputation;
        public int PlayerWorth;
        public Func<int> PlayerCoins;
        public Func<int, bool> TakeCoins;
        public Action<int> GiveCoins;
    }

    /// <summary>
    /// The attacker who comes to kill you - plus how you live with the ones who want it: the bodyguard,
    /// peace offered, and the attacker taken to the yamen.
    /// </summary>
    public class EnemyDirector : MonoBehaviour
    {
        public GameManager Game;

        // Off while being debugged - nothing fights you and nobody plots, so the rest of the game can be
        // played without it landing in the middle of a dialogue tree or a shop.
        public bool Ambushes = true;
        public bool Plots = true;
        System.Random _rng = new(5);
        float _timer;

        EnemyState S => Game.Enemies;
        int _lastGuard = -1;
        int Day => Game.Clock.DayIndex;

        NPCBody _stalker;
        Plot _stalkPlot;
        int _ambushNight = -1;
        public Encounter Fight { get; private set; }
        public class Encounter
        {
            public Plot Plot;
            public NPCRecord Attacker;
            public NPCBody Body;
            public bool InBed;
            public string SleepLoc;
            public bool Subdued;
            public bool Over;
            public string Last;         // what just happened, for the screen
            public int Rounds;
        }

        public void Setup()
        {
            // Reseeded from the world seed and the day, so the same day replays the same rolls
            // after a load.
            _rng = new System.Random(Game.WorldSeed * 61 + Day);
            Fight = null; _stalker = null; _stalkPlot = null; _ambushNight = -1;
        }

        public FeudContext Context(int day, System.Random rng) => new()
        {
            Npcs = Game.Npcs, Social = Game.Social, Crimes = Game.Crimes, Estate = Game.Estate,
            Rng = rng, Day = day,
            PlayerOffice = Game.Career.Office,
            PlayerReputation = Game.Social.Reputation().Item1,
            PlayerWorth = Game.Wallet.Coins,
            PlayerCoins = () => Game.Wallet.Coins,
            TakeCoins = n => Game.Wallet.TrySpend(n),
            GiveCoins = n => Game.Wallet.Earn(n),
        };

        /// <summary>Advance the vendetta one dawn. Returns what it did, for the morning screen.</summary>
        public List<string> OnDayPassed(int day)
        {
            if (!Plots) return new List<string>();
            // A separate seed from the ambush rolls, so dawn processing does not shift the rolls
            // of the night's ambush and fight.
            return Feuds.ProcessDay(S, Context(day, new System.Random(Game.WorldSeed * 71 + day * 3301)));
        }

        void Update()
        {
            if (Game == null || S == null || !Game.IsPlaying) return;
            // Checks run every 0.3 seconds rather than every frame; the ambush chance per check
            // depends on this interval.
            if ((_timer -= Time.deltaTime) > 0f) return;
            _timer = 0.3f;

            KeepGuardClose();

            // The guard is still kept close during a fight, but no new stalk can start or advance
            // until the fight ends.
            if (Fight != null) return;      // a fight has taken the player - that's the only thing happening now
            Stalk();
        }

        void KeepGuardClose()
        {
            // A bodyguard stays at your shoulder. He follows because he is employed as a bodyguard, so a
            // guard who has been let go loses that job, and nobody else keeps following the player.
            if (_lastGuard >= 0 && _lastGuard != S.Guard)
            {
                var was = Game.Npcs.Get(_lastGuard);
                if (was != null && was.EmployedAs == "bodyguard")
                {
                    was.EmployedAs = null;
                    Game.Npcs.TickHour(Day, Game.Clock.Hour);
                }
            }
            _lastGuard = S.Guard;

            // Any body still following the player that is not the current guard is released, so
            // only one follower remains.
            foreach (var b in Game.Bubble.Bodies)
            {
                if (b && b.FollowTarget && b.Record.Id != S.Guard)
                {
                    b.FollowTarget = null;
                    if (b.Record.EmployedAs == "bodyguard") b.Record.EmployedAs = null;
                }
            }
            if (S.Guard < 0) return;
            var guard = Game.Npcs.Get(S.Guard);
            // An away guard is left where he is and does not follow.
            if (guard == null || guard.Away(Day)) return;
            guard.CurrentLocation = Game.Law.LocationAt(Game.PlayerTransform.position);
            guard.EmployedAs = "bodyguard";
            var body = Game.Bubble.BodyOf(guard.Id);
            if (body) body.FollowTarget = Game.PlayerTransform;
        }

        /// <summary>
        /// Night runs from 20:00 to just before 05:00, across midnight.
        /// </summary>
        bool Night { get { var h = Game.Clock.Hour; return h >= 20 || h < 5; } }
        /// <summary>A guard who is away does not follow you (KeepGuardClose), so he is no help in a fight.</summary>
        public bool GuardHere => S.Guard >= 0 && Game.Npcs.Get(S.Guard)?.Away(Day) == false;
        /// <summary>
        /// Nights are counted from 05:00, so the hours after midnight fall in the same night as the
        /// evening before; with 05:00 at minute 300, minute 1440+120 gives (1560-300)/1440 = 0 for
        /// 02:00 on day one.
        /// </summary>
        int NightIndex => (int)((Game.Clock.TotalMinutes - 5 * 60) / GameClock.MinutesPerDay);

        /// <summary>
        /// The attacker who is after you only comes when you are alone in the dark - and it is a stalk first.
        /// Running outruns him; getting somewhere with constables loses him for the night; letting him close
        /// in is a real fight.
        /// </summary>
        void Stalk()
        {
            if (_stalker)
            {
                // A stalk whose plot was ended elsewhere is called off before any distance check.
                if (_stalkPlot == null || !S.Active(_stalkPlot))     // somebody settled it while you were running
                {
                    _stalker.ChaseTarget = null;
                    _stalker = null; _stalkPlot = null;
                    Game.Toast("The footsteps behind you stop, and turn away.", 6f);
                    return;
                }
            }
            // Inside a menu you are not running, so the chase waits.
            if (_stalker && Game.MenuOpen) return;

            if (_stalker)
            {
                var gap = Vector3.Distance(_stalker.transform.position, Game.PlayerTransform.position);
                if (gap < 1.9f)                                     // close enough - the fight begins
                {
                    var p = _stalkPlot; var body = _stalker;
                    // Clearing the stalker before Begin stops the next Update from handing the
                    // same chase over twice.
                    _stalker = null;                                // this is the hand-off; never done anywhere else
                    Begin(p, body, false, null);
                    return;
                }
                // Losing him keeps the plot Ready and leaves _ambushNight set, so he does not
                // return the same night.
                if (gap > 48f || !Night || ConstableNear(20f))
                {
                    _stalker.ChaseTarget = null;
                    _stalker = null;
                    Game.Toast(gap > 48f ? "The footsteps behind you fall away. You've lost him, for tonight."
                                         : "Your pursuer melts back into the dark.", 6f);
                }
                return;
            }

            // _ambushNight allows at most one stalk per night.
            if (!Ambushes || !Night || Game.MenuOpen || _ambushNight == NightIndex) return;
            var plot = S.ReadyAttack();
            if (plot == null) return;
            // Killed, jailed, or gone for good, they don't come any more.
            var attacker = Game.Npcs.Get(plot.Kind == PlotKind.HiredBlade ? plot.Hired : plot.Enemy);
            if (attacker == null || attacker.Dead || Game.Crimes.IsGone(attacker.Id))
            { Feuds.Abandon(S, plot, Day, "the attacker is gone"); return; }
            if (attacker.Away(Day)) return;

            if (ConstableNear(25f) || CrowdNear(10f) >= 3) return;     // safety in numbers
            // A per-check roll got a sleepless player ambushed DOZENS of nights running - one or two is the
            // threat, forty is a punishment.
            if (_rng.NextDouble() > 0.04) return;
            _ambushNight = NightIndex;
            SpawnStalker(plot, attacker);
        }

        void SpawnStalker(Plot plot, NPCRecord who)
        {
            var ft = Game.PlayerTransform;
            // Somewhere well behind the player.
            who.CurrentLocation = Game.Law.LocationAt(ft.position);
            // 16 units behind and 3 to the side, well outside the 1.9 reach that starts the fight.
            var body = Game.Bubble.Summon(who, ft.position - ft.forward * 16f + ft.right * 3f);
            body.ChaseTarget = ft;
            _stalker = body; _stalkPlot = plot;
            Game.Toast(S.AlertUntil >= Day
                ? "Quick, soft footsteps behind you. Someone is following you, fast. Run for the lit streets, or turn and face him."
                : "Footsteps behind you in the dark, coming fast...", 7f);
        }

        bool ConstableNear(float r)
        {
            foreach (var b in Game.Bubble.Bodies)
                if (b && b.Record.Role == NpcRole.Constable && Vector3.Distance(b.transform.position, Game.PlayerTransform.position) < r) return true;
            return false;
        }
        int CrowdNear(float r)
        {
            int n = 0;
            foreach (var b in Game.Bubble.Bodies)
                if (b && b.Record.Id != S.Guard && (_stalker == null || b != _stalker)
                    && Vector3.Distance(b.transform.position, Game.PlayerTransform.position) < r) n++;
            return n;
        }

        // ------------------------------------------------------- in bed
        /// <summary>Called when the player settles to sleep. May start a fight instead.</summary>
        public bool OnWake(Vector3 sleptAt)
        {
            var loc = Game.Law.LocationAt(sleptAt);
            // SleepSince resets only when the sleeping place changes, so sleeping in the same spot
            // keeps counting days.
            if (S.SleepLoc != loc) { S.SleepLoc = loc; S.SleepSince = Day; }

            var plot = S.ReadyAttack();
            if (plot == null) return false;

            // Find the man, and stop if he is no longer in it.
            var attacker = Game.Npcs.Get(plot.Kind == PlotKind.HiredBlade ? plot.Hired : plot.Enemy);
            if (attacker == null || attacker.Dead || Game.Crimes.IsGone(attacker.Id))
            { Feuds.Abandon(S, plot, Day, "the attacker is gone"); return false; }
            if (attacker.Away(Day)) return false;
            // A plot without a target bed cannot find you asleep; the miss branch below clears it,
            // so a new place must be set first.
            if (string.IsNullOrEmpty(plot.TargetSleep)) return false;

            if (!Feuds.FindsYou(plot, loc))
            {
                plot.Misses++;
                // Use up that place: the plot has to find somewhere new.
                var old = Game.Locations.Get(plot.TargetSleep)?.Name ?? "place you used to sleep";
                // Clearing the target means the next attempt waits for a fresh place to be chosen.
                plot.TargetSleep = null;
                var miss = "Word reaches you that a man with a knife came looking for you at the " + old.ToLower() + " last night. Good thing you slept elsewhere.";
                S.Note(Day, miss);
                Game.Toast(miss, 9f);
                if (plot.Misses >= 3) Feuds.Abandon(S, plot, Day, "gave up hunting you");
                return false;
            }
            Begin(plot, null, true, loc);
            return true;
        }

        void Begin(Plot plot, NPCBody body, bool inBed, string loc)
        {
            // Checked again here because the plot may have been settled since the stalk or sleep
            // decision.
            if (plot == null || !S.Active(plot))
            {
                // Settled between the decision and the fight - e.g. you paid him off. Stand down.
                if (body) body.ChaseTarget = null;
                return;
            }
            var attacker = Game.Npcs.Get(plot.Kind == PlotKind.HiredBlade ? plot.Hired : plot.Enemy);
            Fight = new Encounter
            {
                Plot = plot, Attacker = attacker, Body = body,
                InBed = inBed, SleepLoc = loc,
            };
            if (body) body.ChaseTarget = null;

            string guard = GuardHere ? " " + Game.Npcs.Get(S.Guard)?.Name + ", your bodyguard, is on his feet beside you." : "";
            string door = plot.InsideMan >= 0 && inBed ? " The door you barred last night is standing open." : "";
            Fight.Last = inBed
                ? (S.AlertUntil >= Day
                    ? "You were sleeping light. A floorboard creaks and you're awake at once: a dark shape stands over you with a blade."
                    : "You wake to a hand over your mouth and a blade glinting in the dark.") + door + guard
                : "He's on you: " + (plot.Kind == PlotKind.HiredBlade ? "a hired blade with a short knife" : attacker.Name + ", mad with hatred, a cleaver in hand") + "." + guard;
            Game.OpenModal(() => Ancient.UI.EnemyMenus.Encounter(Game, this));
        }

        // ------------------------------------------------------- the choices
        /// <summary>Everything the fight needs, in one place - the player's body is not something the
        /// enemy layer should be allowed to reach into.</summary>
        public FightSetup FightFor(Encounter f) => new FightSetup
        {
            Health = Game.Needs.Health, Knife = Game.Crimes.HasKnife, Guard = GuardHere,
            Alert = S.AlertUntil >= Day, InsideMan = f.InBed && f.Plot.InsideMan >= 0, Asleep = f.InBed,
            Professional = f.Plot.Kind == PlotKind.HiredBlade, AttackerAge = f.Attacker?.Age ?? 30,
        };

        public float Odds(Encounter f) => Feuds.FightOdds(FightFor(f));

        string Killer(Encounter f)
        {
            var e = Game.Npcs.Get(f.Plot.Enemy);
            return f.Plot.Kind == PlotKind.HiredBlade
                ? "a hired blade, paid by " + (e?.Name ?? "an enemy")
                : (e?.Name ?? "an enemy") + ", who hated you";
        }

        /// <summary>One wound from the attacker. False if it killed the player and the fight is over.</summary>
        bool Wound(Encounter f, int min, int max)
        {
            // Inclusive of both ends: 28 to 52 gives 25 possible values.
            var cut = min + _rng.Next(max - min + 1);
            Game.Needs.Hurt(cut, Killer(f));
            // A fatal wound has already ended the game; clearing Fight without End leaves the
            // modal to the game-over flow.
            if (Game.State == GameState.GameOver) { Fight = null; return false; }
            return true;
        }

        public void DoFight()
        {
            var f = Fight; if (f == null || f.Subdued) return;
            f.Rounds++;
            if (_rng.NextDouble() < Odds(f))
            {
                f.Subdued = true;
                Game.Needs.Hurt(2 + _rng.Next(6), Killer(f));
                f.Last = GuardHere && _rng.NextDouble() < 0.5
                    ? "Your bodyguard " + Game.Npcs.Get(S.Guard)?.Name + " knocks the blade aside and between you " + f.Attacker.Name + " is pinned to the ground."
                    : "You twist the knife from " + f.Attacker.Name + "'s hand and slam him down. He's beaten, gasping, at your mercy.";
                return;
            }
            bool pro = f.Plot.Kind == PlotKind.HiredBlade;
            if (!Wound(f, pro ? 28 : 16, pro ? 52 : 34)) return;
            // Below 30 health the attacker may take you for dead and leave, which ends the plot as
            // Done with you alive.
            if (Game.Needs.Health < 30f && _rng.NextDouble() < 0.6)
            {
                End(f, PlotStage.Done, "left you for dead");
                Game.Social.Remember(f.Plot.Enemy, Day, "revenge", "had them cut down", 30f, 0f, 0f);
                Game.Toast("The blade goes in. You fall, and " + f.Attacker.Name + " leaves you for dead... but you're still breathing. Get to food and rest.", 10f);
            }
            else f.Last = $"{f.Attacker.Name} cuts you badly. (Health {Game.Needs.Health:0}.) He comes again.";
        }

        /// <summary>Run. Not possible from bed; failing costs a wound.</summary>
        public void DoRun()
        {
            var f = Fight; if (f == null || f.InBed) return;
            // For example, healthy (over 60), not tired, no sack gives 0.70; exhausted and
            // carrying a sack gives 0.00.
            float run = 0.55f + (Game.Needs.Health > 60 ? 0.15f : 0f) - (Game.Needs.IsExhausted ? 0.25f : 0f)
                - (Game.CarryingSack ? 0.3f : 0f);                 // nobody runs well burdened with a load
            if (_rng.NextDouble() < run)
            {
                f.Plot.Due = Day + 1;   // tomorrow night
                // Ready with a new Due keeps the plot live; End never reopens a plot already
                // settled.
                End(f, PlotStage.Ready, null);
                if (f.Body) { f.Body.ChaseTarget = null; f.Body.GoTo("docks", Ancient.World.TownBuilder.YamenFront); }
                Game.Toast("You break away and run, and keep running until your lungs burn. He'll be back another night.", 8f);
            }
            else
            {
                if (!Wound(f, 10, 20)) return;
                f.Last = $"You stumble and {f.Attacker.Name} catches you, slashing at your back. (Health {Game.Needs.Health:0}.)";
            }
        }

        /// <summary>Shout for help. In bed it is the walls of the house - an inn is best, a temple next,
        /// anywhere else least. In the street it is the people nearby and the time of day. Constables
        /// nearby almost always come.</summary>
        public float HelpChance(Encounter f)
        {
            if (ConstableNear(30f)) return 0.9f;
            // In bed only the house counts; the street crowd and daylight are not used.
            if (f.InBed) return f.SleepLoc switch { "inn" => 0.7f, "temple" => 0.5f, _ => 0.3f };
            float street = 0.12f + 0.15f * CrowdNear(25f);
            int h = Game.Clock.Hour;
            float day = h >= 6 && h < 20 ? 0.3f : 0f;       // daylight brings more people out
            // The street chance never drops below 0.1 or rises above 0.8, so only a nearby
            // constable reaches 0.9.
            return Mathf.Clamp(street + day, 0.1f, 0.8f);
        }

        public void DoShout()
        {
            var f = Fight; if (f == null || f.Subdued) return;
            if (_rng.NextDouble() < HelpChance(f))
            {
                // Even when help comes with constables near, there is a 40% chance the attacker
                // only flees and the plot stays Ready.
                if (ConstableNear(30f) && _rng.NextDouble() < 0.6)
                {
                    // The best way out there is: they are taken alive, and the whole thing becomes
                    // a yamen matter instead of a corpse on the ground.
                    Feuds.Prosecute(S, f.Plot, Game.Crimes, Day, Game.Law.LocationAt(Game.PlayerTransform.position), "street");
                    End(f, PlotStage.Foiled, "caught by the watch");
                    Game.Toast("\"MURDER!\" Constables come running and seize " + f.Attacker.Name + ". He'll answer to the yamen, and so will whoever paid him.", 10f);
                }
                else
                {
                    f.Plot.Due = Day + 2;
                    End(f, PlotStage.Ready, null);
                    if (f.Body) { f.Body.ChaseTarget = null; f.Body.GoTo("docks", Ancient.World.TownBuilder.YamenFront); }
                    Game.Toast(f.InBed
                        ? "You shout the house awake. Lamps flare, doors bang, and the attacker bolts into the night."
                        : "Your shout brings doors open and lanterns out. He runs. Next time, he'll pick a quieter place.", 9f);
                }
            }
            else
            {
                if (!Wound(f, 8, 18)) return;
                f.Last = $"Nobody comes. {f.Attacker.Name} lunges while you shout. (Health {Game.Needs.Health:0}.)";
            }
        }

        /// <summary>A hired blade may take money not to finish the job - and names his employer as he goes.</summary>
        public int BuyOffPrice(Encounter f) => Mathf.Max(40, f.Plot.Fee * 2);
        public void DoBuyOff()
        {
            var f = Fight; if (f == null || f.Plot.Kind != PlotKind.HiredBlade) return;
            int price = BuyOffPrice(f);
            // Too little money does nothing and costs no turn.
            if (!Game.Wallet.CanAfford(price)) return;
            if (_rng.NextDouble() < Feuds.TurnChance(Game.Social.PersonaOf(f.Attacker)))
            {
                // Money is taken only when the blade agrees; a refusal costs a wound and no coins.
                Game.Wallet.TrySpend(price);
                var who = Game.Npcs.Get(f.Plot.Enemy);
                if (!S.Confessions.Contains(f.Plot.Id)) S.Confessions.Add(f.Plot.Id);
                var en = S.EnemyOf(f.Plot.Enemy); if (en != null) en.Known = true;   // you know now
                End(f, PlotStage.Foiled, "bought off");
                if (f.Body) { f.Body.ChaseTarget = null; f.Body.GoTo("docks", Ancient.World.TownBuilder.YamenFront); }
                var line = $"{f.Attacker.Name} weighs the {price} wen and grins. \"It was {who?.Name}, the {who?.Title}. Paid me {f.Plot.Fee}. You never saw me.\"";
                S.Note(Day, line);
                Game.Toast(line + " (Ledger > Enemies: take it to the yamen.)", 12f);
            }
            else
            {
                if (!Wound(f, 10, 20)) return;
                f.Last = $"\"A deal's a deal,\" {f.Attacker.Name} growls, and slashes at you. (Health {Game.Needs.Health:0}.)";
            }
        }

        /// <summary>Beg for your life. Only a personal enemy can be moved by it.</summary>
        public void DoBeg()
        {
            var f = Fight;
            if (f == null || f.Plot.Kind != PlotKind.Revenge) return;   // a PAID blade's deal isn't his to strike
            var persona = Game.Social.PersonaOf(f.Attacker);
            if (_rng.NextDouble() < 0.15 + 0.5 * persona.Warmth)
            {
                Game.Social.Remember(f.Plot.Enemy, Day, "mercy", "begged me for their life, and I spared them", 25f, 0f, 10f, false);
                End(f, PlotStage.Abandoned, "spared you");
                if (f.Body) { f.Body.ChaseTarget = null; f.Body.GoTo(f.Attacker.HomeLocation, Ancient.World.TownBuilder.YamenFront); }
                Game.Toast(f.Attacker.Name + "'s hand shakes. They spit at your feet and walk away. \"Not worth hanging for.\"", 9f);
            }
            else
            {
                if (!Wound(f, 12, 24)) return;
                f.Last = $"\"Beg all you like!\" {f.Attacker.Name} strikes. (Health {Game.Needs.Health:0}.)";
            }
        }

        /// <summary>Take a subdued attacker to the magistrate's yamen. A hired blade names whoever paid him.</summary>
        public void TakeToYamen()
        {
            var f = Fight; if (f == null || !f.Subdued) return;
            Feuds.Prosecute(S, f.Plot, Game.Crimes, Day, Game.Law.LocationAt(Game.PlayerTransform.position), "street");
            // Held one day both on the person and in the jail list.
            if (f.Attacker != null) f.Attacker.JailedUntil = Day + 1;   // your word is why he's not walking free tomorrow
            // f.Attacker is dereferenced here unchecked, so a subdued fight must have an attacker.
            Game.Crimes.Jail.Add(new JailTerm { NpcId = f.Attacker.Id, Until = Day + 1 });
            End(f, PlotStage.Foiled, "taken to the yamen");
            Game.Npcs.TickHour(Day, Game.Clock.Hour);
            Game.PassTime(40, 4f);
            var patron = Game.Npcs.Get(f.Plot.Enemy);
            Game.Toast(f.Plot.Kind == PlotKind.HiredBlade
                ? "You drag " + f.Attacker.Name + " to the yamen. Under the rod he names his employer: " + (patron?.Name) + ". The constables will see to them both."
                : "You haul " + f.Attacker.Name + " before the yamen for attempted murder. The magistrate will hear it.", 12f);
        }

        /// <summary>Ask a subdued hired blade who sent him. He names his employer, and the plot is exposed.</summary>
        public void Interrogate()
        {
            var f = Fight; if (f == null || !f.Subdued || f.Plot.Kind != PlotKind.HiredBlade) return;
            var patron = Game.Npcs.Get(f.Plot.Enemy);
            if (!S.Confessions.Contains(f.Plot.Id)) S.Confessions.Add(f.Plot.Id);
            var en = S.EnemyOf(f.Plot.Enemy); if (en != null) en.Known = true;   // you know now
            // Exposed is set but the fight stays open, so the player still chooses what to do with
            // him.
            f.Plot.Exposed = true;   // the employer knows you know
            f.Last = $"With your knee on his chest he talks: \"{patron?.Name}! The {patron?.Title} paid me {f.Plot.Fee} wen to put you in the ground!\"";
            S.Note(Day, $"{f.Attacker.Name} confessed that {patron?.Name} paid him to kill you.");
        }

        /// <summary>Let a subdued attacker go. He remembers the mercy.</summary>
        public void LetGo()
        {
            var f = Fight; if (f == null || !f.Subdued) return;
            Game.Social.Remember(f.Attacker.Id, Day, "mercy", "let me go when they could have had me hanged", 18f, 10f, 20f, false);
            End(f, PlotStage.Foiled, "beaten off");
            if (f.Body) { f.Body.ChaseTarget = null; f.Body.GoTo(f.Attacker.HomeLocation, Ancient.World.TownBuilder.YamenFront); }
            Game.Toast("You let " + f.Attacker.Name + " crawl away. He won't take that job again.", 8f);
        }

        void End(Encounter f, PlotStage stage, string outcome)
        {
            f.Over = true;
            // A Ready outcome is written only to a plot that is still live, so a plot already
            // ended is not revived.
            if (stage != PlotStage.Ready || S.Active(f.Plot)) f.Plot.Stage = stage;
            if (outcome != null) f.Plot.Outcome = outcome;
            // Only endings are written to the log; an escape that leaves the plot Ready is not.
            if (stage == PlotStage.Done || stage == PlotStage.Foiled || stage == PlotStage.Abandoned)
                S.Note(Day, "Attack by " + f.Attacker?.Name + ": " + outcome + ".");
            // Fight is cleared before the modal closes, so Update may start a new stalk on the
            // next check.
            Fight = null;
            Game.CloseModal();
        }

        // ------------------------------------------------------- loyalty
        /// <summary>Who will come - a young ruffian (or else a porter) who bears the player no grudge and
        /// is neither working for the estate nor paid to hurt them.</summary>
        public NPCRecord GuardCandidate()
        {
            NPCRecord best = null;
            foreach (var r in Game.Npcs.All)
            {
                var role = r.Role;
                if (role != NpcRole.Ruffian && role != NpcRole.Porter) continue;
                // Age, sex and presence are tested first, before the more costly social lookups.
                if (r.Age > 45 || !r.Male || r.Away(Day)) continue;
                if (S.EnemyOf(r.Id) != null) continue;
                if (Game.Social.MindOf(r.Id).Affinity < -10) continue;
                if (Game.Estate.WorkerFor(r.Id) != null) continue;   // already earning
                // He is not free to hire if someone is paying him to do the other thing.
                if (S.Plots.Exists(p => p.Hired == r.Id && S.Active(p))) continue;
                // The first ruffian found wins; a porter is taken only while no ruffian has been
                // found.
                if (best == null || (r.Role == NpcRole.Ruffian && best.Role != NpcRole.Ruffian)) best = r;
            }
            return best;
        }

        public string HireGuard()
        {
            if (S.Guard >= 0) return "You already have a bodyguard.";
            var g = GuardCandidate();
            if (g == null) return "Nobody fit for the work is looking for it today.";
            // The first day is paid now, so GuardPaidThrough covers today and tomorrow.
            if (!Game.Wallet.TrySpend(Feuds.GuardWagePerDay)) return "A bodyguard wants 12 wen a day, the first day in advance.";
            S.Guard = g.Id; S.GuardWage = Feuds.GuardWagePerDay; S.GuardPaidThrough = Day + 1;
            Game.Social.Remember(g.Id, Day, "hired", "hired me as a bodyguard", 6f, 6f, 0f, false, true);
            // Hiring someone wipes his own enmity toward the player.
            var e = S.EnemyOf(g.Id); if (e != null) S.Enemies.Remove(e);
            return $"{g.Name} ({g.Title}) will walk at your shoulder for {S.GuardWage} wen a day, paid each midnight.";
        }

        public string DismissGuard()
        {
            if (S.Guard < 0) return "You have no bodyguard.";
            var g = Game.Npcs.Get(S.Guard);
            var b = Game.Bubble.BodyOf(S.Guard);
            if (b) b.FollowTarget = null;
            if (g != null) g.EmployedAs = null;
            // -2 matches the "no guard" value used everywhere else.
            S.Guard = -2;
            Game.Npcs.TickHour(Day, Game.Clock.Hour);
            return $"You pay off {g?.Name}. He goes back to the docks.";
        }

        /// <summary>From the person's side: you put down what is between you - for a day, at least. No decree, no
        /// law, and the name stays wherever it is already written down: this is a handshake.</summary>
        public string MakePeace(Enemy e)
        {
            Feuds.MakePeace(S, e, Context(Day, _rng), out var line);
            return line;
        }

        /// <summary>In arm's reach of the office while it is open - where the player has to be for any of the
        /// things the yamen offers.</summary>
        public bool NearYamen => Vector3.Distance(Game.PlayerTransform.position, Ancient.World.TownBuilder.YamenFront) < 14f
            && Game.Clock.Hour >= 8 && Game.Clock.Hour < 17;

        public string ReportConfession(Plot p)
        {
            // A case already taken to the yamen is cleared from confessions instead of being
            // reported twice.
            if (!S.Active(p) && p.Outcome == "taken to the yamen") { S.Confessions.Remove(p.Id); return "The yamen already has this case."; }
            if (!NearYamen) return "Take it to the yamen in office hours (08:00-17:00).";
            var who = Game.Npcs.Get(p.Hired);
            // Only the hired blade's testimony counts, so a personal revenge plot with Hired -2
            // cannot be reported this way.
            if (who == null || who.Away(Day)) return "The man who confessed to you can no longer be found. Without him it's your word alone.";
            Feuds.Prosecute(S, p, Game.Crimes, Day, "yamen", "county yamen");
            S.Confessions.Remove(p.Id);
            return "You lay the whole plot before the clerks. Constables go to fetch " + who.Name + " and "
                + Game.Npcs.Get(p.Enemy)?.Name + ".";
        }

        /// <summary>Words the feud gives people to say: what this person knows or hides about it.</summary>
        public void Facts(NPCRecord r, List<string> facts)
        {
            if (S == null) return;
            if (r.Id == S.Guard) facts.Add("You are the bodyguard of the person in front of you, paid by the day. You are loyal while the pay keeps coming.");
            var mine = S.EnemyOf(r.Id);
            if (mine != null)
            {
                facts.Add("You hate the person in front of you. What you hold against them: \"" + mine.Grievance + "\". Be cold and curt.");
                if (S.Plots.Exists(p => p.Enemy == r.Id && S.Active(p)))
                    facts.Add("You are secretly scheming against them. Never admit it, whatever they say.");
            }
            foreach (var p in S.Plots)
            {
                if (!S.Active(p)) continue;
                if (p.Hired == r.Id) facts.Add("You have been paid to hurt the person in front of you. Act casual and never admit it.");
                else if (p.Enemy != r.Id)
                {
                    var friends = Game.Social.FriendsOf(p.Enemy);
                    if (friends.Contains(r.Id) && Game.Social.MindOf(r.Id).Affinity >= 30)
                        facts.Add("You have heard that " + Game.Npcs.Get(p.Enemy)?.Name + " is plotting against the person in front of you. You like them, so you may hint at it.");
                }
            }
        }
    }
}
