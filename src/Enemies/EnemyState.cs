using System.Collections.Generic;

namespace Ancient.Enemies
{
    /// <summary>A person who has come to hate the player.</summary>
    [System.Serializable]
    public class Enemy
    {
        public int NpcId;
        public float Hatred;
        public string Grievance;
        public int Since;
        /// <summary>Coins this enemy has put into anyone's hand against the player.</summary>
        public int Spent;
        /// <summary>The player knows of this enmity.</summary>
        public bool Known;
        /// <summary>Day the last plot was laid, so plots don't pile up night after night.</summary>
        public int LastPlotDay = -99;
        /// <summary>Day peace was last offered.</summary>
        public int PeaceTriedDay = -99;
    }

    [System.Serializable]
    public class Plot
    {
        public int Id;
        public int Enemy;               // who hates the player
        /// <summary>Who puts in the blade. -2 = nobody (revenge is personal, or a nameless thug's run).</summary>
        public int Hired = -2;
        public PlotKind Kind;
        public PlotStage Stage;
        public int Fee;
        public int Started;
        public int Due;                 // day it happens
        public string TargetSleep;      // somewhere you were seen settling down
        public int Warnings;            // vague rumours you've heard, so far
        public bool Exposed;            // unmasked - so they know you know
        /// <summary>Someone inside who leaves the barred door open [-2: nobody is inside].</summary>
        public int InsideMan = -2;
        /// <summary>
        /// Three misses end the plot.
        /// </summary>
        public int Misses;
        public string Outcome;          // what finally happened, for the ledger
    }

    [System.Serializable]
    public class FeudNote
    {
        public int Day;
        public string Text;
    }

    /// <summary>
    /// The vendetta: who hates the player, the men hired to kill them, where the player sleeps now,
    /// and the paid bodyguard. Separate from the crime dictionary (that's the law) and the social
    /// web (that's opinion) - this is hatred, scheming, and the night itself.
    /// </summary>
    [System.Serializable]
    public class EnemyState
    {
        public int NextId = 1;
        public List<Enemy> Enemies = new();
        public List<Plot> Plots = new();
        public List<FeudNote> Notes = new();
        /// <summary>Enemies whose feud is over, so it isn't taken up again.</summary>
        public List<int> FeudsDone = new();
        /// <summary>The hired bodyguard [-2 = you have none].</summary>
        public int Guard = -2;
        /// <summary>
        /// Compared against the day as AlertUntil &gt;= Day, so the alert holds through that whole
        /// day.
        /// </summary>
        public int AlertUntil = -1;
        public int SleepSince = -1;
        public string SleepLoc;
        /// <summary>Plots whose hired blade confessed to you - worth taking to the yamen.</summary>
        public List<int> Confessions = new();
        public int GuardWage;
        public int GuardPaidThrough = -1;

        /// <summary>An empty place name from a save means no place at all.</summary>
        public void AfterLoad()
        {
            // Treating empty as null keeps string.IsNullOrEmpty and null checks agreeing after a
            // save round-trip.
            if (string.IsNullOrEmpty(SleepLoc)) SleepLoc = null;
            foreach (var p in Plots)
            {
                // A plot with no target bed is skipped by the in-bed attack, which then has to
                // find a new place.
                if (string.IsNullOrEmpty(p.TargetSleep)) p.TargetSleep = null;
            }
        }

        public Enemy EnemyOf(int npcId) => Enemies.Find(e => e.NpcId == npcId);
        public Plot Plot(int id) => Plots.Find(p => p.Id == id);
        /// <summary>
        /// Only Preparing and Ready count as live; every other stage is finished and is never moved
        /// back to Ready by End.
        /// </summary>
        public bool Active(Plot p) => p.Stage == PlotStage.Preparing || p.Stage == PlotStage.Ready;

        /// <summary>The plot, if any, that a waiting attacker is carrying out - hired or personal.</summary>
        public Plot ReadyAttack() => Plots.Find(p => p.Stage == PlotStage.Ready
            && (p.Kind == PlotKind.HiredBlade || p.Kind == PlotKind.Revenge));

        public void Note(int day, string text)
        {
            Notes.Add(new FeudNote { Day = day, Text = text });
            // The log keeps the last 40 notes; adding a 41st drops the oldest.
            if (Notes.Count > 40) Notes.RemoveAt(0);
        }
    }
}
