using System;
using Ancient.Core;
using Ancient.Crime;
using UnityEngine.AI;
using Rng = System.Random;

namespace Ancient.Economy
{
    // ------------------------------------------------------------------
    // Hired hands. A hand takes over a job -- farming, keeping or guarding
    // a shop, building, portering or fishing -- for a daily wage. Missed
    // paydays are counted, and the hand's day of sacks, fish and pay is
    // tallied once per game day.
    // ------------------------------------------------------------------

    [Serializable]
    public class Worker
    {
        public int NpcId;
        public string Name;
        public int Wage;
        public float Skill;        // 0..1
        public float Diligence;
        public float Honesty;
        public float Loyalty = 0.7f;

        public WorkerJob Job;
        /// <summary>
        /// Idle is the empty string, not null.
        /// </summary>
        public string AssignedTo;          // Property.Id (shop clerk / builder) or Plot tag; "" = idle
        public int UnpaidDays;             // missed paydays in a row
        public int DaysEmployed;
        public int StolenUnnoticed;
        public int StolenFound;

        public string JobLabel => Job switch
        {
            WorkerJob.Farmhand => "farmhand",
            WorkerJob.ShopClerk => "shop clerk",
            WorkerJob.ShopGuard => "shop guard",
            WorkerJob.Builder => "builder",
            WorkerJob.Porter => "porter",
            WorkerJob.Fisher => "fisher",
            _ => "idle",
        };
        public string SkillStars => Skill >= 0.75f ? "★★★" : Skill >= 0.45f ? "★★☆" : "★☆☆";

        /// <summary>
        /// Skill 0 gives 2, 0.25 rounds to 3, 1 gives 4.
        /// </summary>
        public int FarmCapacity => 2 + (int)Math.Round(Skill * 2);   // 2 green .. 4 solid
        public float BuildRate => 0.6f + 0.6f * Skill;
        public int FishPerDay(Season s)   // bites over the fishing hours
        {
            double sum = 0;
            for (int h = Estate.FisherStart; h < Estate.FisherEnd; h++) sum += 3 * OddJobs.BiteChance(s, h) * Estate.FisherKnack(Skill);
            // Fishing runs from hour 5 to 19 at three casts an hour; a fully lax hand loses 15%.
            return (int)Math.Round(sum * (1f - (1f - Diligence) * 0.15f));
        }

        public int PorterSacks => (int)Math.Round(12f * Balance.PorterSacksPerHour(Skill) * (1f - (1f - Diligence) * 0.15f));   // sacks moved in a 12-hour day
        public int SacksToday, PayToday;
        /// <summary>
        /// Holds the last day tallied, so a second tally that day credits nothing; -1 means never.
        /// </summary>
        public int TallyDay = -1;           // guard: a tally credits once per game-day
        public int FishToday;              // bites in hand in the day's Report
        public int FishPayToday;           // day wage plus the fish
        public int FishTallyDay = -1;       // the tally guard again
        [NonSerialized]
        public int BodySacksThisHour;
    }

}
