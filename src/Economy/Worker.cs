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
        /// A shop's Id for a clerk or guard; for a fisher a shop's Id, Estate.FishToInn, or null;
        /// null otherwise.
        /// </summary>
        public string AssignedTo;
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
        /// Skill 0 gives 2, 0.3 gives 3, 1 gives 4.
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
        /// The day SacksToday and PayToday belong to; the first sack of a new day resets them. -1
        /// means never.
        /// </summary>
        public int TallyDay = -1;
        public int FishToday;              // bites in hand in the day's Report
        public int FishPayToday;           // what the inn paid for today's catch
        public int FishTallyDay = -1;       // the day FishToday and FishPayToday belong to; a new day's first fishing hour resets them
        [NonSerialized]
        public int BodySacksThisHour;
    }

}
