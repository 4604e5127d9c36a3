using System;
using System.Collections.Generic;

namespace Ancient.Crime
{
    [Serializable] public class WitnessReport { public int NpcId; public float Certainty; public bool Silenced; public bool Reported; public bool Testified; public int Accuses = -2; }
    /// <summary>
    /// PointsTo starts at -2, nobody, like Accuses on witness reports and Accused on cases; -1 as a
    /// carrier or target means the player, and elsewhere -1 marks an unset day or case.
    /// </summary>
    [Serializable] public class Evidence { public int Id; public int CaseId; public string Kind; public string Label; public string LocationId; public UnityEngine.Vector3 Position; public float Strength; public bool Virtual; public bool Collected; public bool Searched; public int PointsTo = -2; public bool OnScene = true; }
    [Serializable] public class HotItem { public int Id; public string Name; public int CaseId; public int Value; public bool Weapon; public string Shelf; public int ShelfPrice; public int CarriedBy = -1; }

    [Serializable]
    public class CrimeCase
    {
        public int Id;
        public CrimeKind Kind;
        public int Day, Minute;
        public string LocationId;           // where it happened
        public string Place;                // human name for the report
        public int Culprit, Victim, Loot;
        public bool Disguised;
        public int Severity;
        public CaseStatus Status;
        public List<WitnessReport> Witnesses = new List<WitnessReport>();
        /// <summary>
        /// Both stay -1 until set, so -1 can be read as not yet reported or not yet on the docket.
        /// </summary>
        public int ReportDay = -1, DocketDay = -1;
        public bool VictimAware;
        public bool BodyHidden;
        public bool Investigated;
        public bool OnDocket;
        /// <summary>
        /// Starts at -2, the same default used for an unset witness accusation.
        /// </summary>
        public int Accused = -2;            // who the hue and cry is after
        public int AccusedFalselyCase = -1;
        public Punishment Sentence;
        public bool Wrongful;
        public bool Buried;
        public bool BoughtOff;
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Only Unreported and Reported count as open; any other status closes the case, whatever the
        /// docket or investigation flags say.
        /// </summary>
        public bool Open => Status == CaseStatus.Unreported || Status == CaseStatus.Reported;
    }

    [Serializable] public class JailTerm { public int NpcId; public int Until; }
    [Serializable] public class GoneNpc { public int NpcId; public string Reason; public int Day; }
    [Serializable] public class NewsItem { public int Day; public string Text; }

    /// <summary>
    /// State of justice: the case files, the evidence board, the warrants, the jail, and
    /// how the town has come to regard the player.
    /// </summary>
    [Serializable]
    public class CrimeState
    {
        public int NextId = 1;
        public List<CrimeCase> Cases = new List<CrimeCase>();
        public List<Evidence> Evidence = new List<Evidence>();
        public List<HotItem> Items = new List<HotItem>();
        public List<int> Warrants = new List<int>();
        public List<JailTerm> Jail = new List<JailTerm>();
        public List<GoneNpc> Gone = new List<GoneNpc>();
        public List<int> Priors = new List<int>();
        public List<NewsItem> News = new List<NewsItem>();
        public List<string> Record = new List<string>();
        public bool HasDisguise, Disguised, HasKnife;
        public List<int> Fleeced = new List<int>();   // NPC ids who swear they were robbed of coin
        public int FleecedDay = -1;
        public int Restitution;

        /// <summary>
        /// Returns null when no case has this id, so callers must check before reading fields.
        /// </summary>
        public CrimeCase Case(int id) => Cases.Find(c => c.Id == id);
        /// <summary>
        /// Any warrant at all counts, whoever it names.
        /// </summary>
        public bool Wanted => Warrants.Count > 0;
        /// <summary>
        /// Matches on NPC id alone, so a second entry for the same NPC changes nothing here.
        /// </summary>
        public bool IsGone(int npcId) => Gone.Exists(g => g.NpcId == npcId);
        /// <summary>
        /// Counts every matching entry, so the same NPC listed twice in Priors counts as two
        /// priors; an NPC never listed gives zero.
        /// </summary>
        public int PriorsOf(int npcId) { int n = 0; foreach (var p in Priors) if (p == npcId) n++; return n; }
        /// <summary>
        /// A carrier of -1, the default, is the player, so ItemsOn(-1) lists what the player carries.
        /// </summary>
        public List<HotItem> ItemsOn(int who) => Items.FindAll(i => i.CarriedBy == who);
    }

    /// <summary>Everything the justice system needs from the rest of the game.</summary>
    public class JusticeContext
    {
        public Ancient.NPC.NPCRegistry Npcs;
        public Ancient.Society.SocialWeb Social;
        public System.Random Rng;
        public int Day;
        public Ancient.Career.Office PlayerOffice;
        public float PlayerReputation;
        public Func<int> PlayerCoins;
        public Func<int, bool> TakeCoins;
        public bool NpcCrime = true;
    }
}
