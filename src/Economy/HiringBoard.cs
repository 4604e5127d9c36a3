/*
 * Builds the daily list of hiring candidates from NPC records. Free people in the three working
 * roles who are not already on the estate are drawn at random. Each gets an offer whose traits are
 * seeded from the world seed and the NPC's id.
 */
using System;
using System.Collections.Generic;
using Ancient.Core;
using Ancient.NPC;
using Math = System.Math;

namespace Ancient.Economy
{
    /// <summary>Who the player can hire: available porters, farmers and townsfolk
    /// not yet working for the estate, each offered with seeded skill, diligence,
    /// honesty, loyalty and a daily wage.</summary>
    public static class HiringBoard
    {
        public static bool LooksForWork(NPCRecord r) =>
            !r.Unavailable && (r.Role == NpcRole.Porter || r.Role == NpcRole.Farmer
                || r.Role == NpcRole.Townsfolk);

        public static Worker MakeOffer(NPCRecord r, int worldSeed)
        {
            // The seed uses only the world and the NPC id, so the same person is offered the same
            // traits and wage every day. The draws run skill, diligence, honesty, then loyalty,
            // and reordering them changes every offer.
            var rng = new Random(worldSeed * 31 + r.Id * 7919 + 17);
            float skill = (float)rng.NextDouble();
            // Farmers' skill is lifted from 0..1 to 0.35..1, so a raw 0.5 becomes 0.675.
            if (r.Role == NpcRole.Farmer) skill = 0.35f + skill * 0.65f;
            if (r.Age > 55) skill = System.Math.Min(1f, skill + 0.15f);
            return new Worker {
                NpcId = r.Id, Name = r.Name, Skill = skill,
                Diligence = 0.30f + (float)rng.NextDouble() * 0.70f,
                Honesty = (float)rng.NextDouble(),
                Loyalty = 0.6f + (float)rng.NextDouble() * 0.2f,
                Wage = Balance.WageMin + (int)Math.Round(skill * (Balance.WageMax - Balance.WageMin)),
            };
        }

        public static List<Worker> Candidates(IEnumerable<NPCRecord> people, Estate estate,
                                              int day, int worldSeed, int count = 4)
        {
            var pool = new List<NPCRecord>();
            foreach (var r in people)
                if (LooksForWork(r) && estate.WorkerFor(r.Id) == null) pool.Add(r);
            // Seeded by day, so reopening the board the same day shows the same picks. Drawing and
            // removing gives distinct people, and fewer than count when the pool runs short.
            var rng = new Random(worldSeed + day * 977);
            var list = new List<Worker>();
            while (list.Count < count && pool.Count > 0)
            {
                int k = rng.Next(pool.Count);
                list.Add(MakeOffer(pool[k], worldSeed));
                pool.RemoveAt(k);
            }
            return list;
        }

        public static string BrokerHint(Worker w)
        {
            if (w.Honesty > 0.75f) return "The broker vouches for him personally.";
            if (w.Honesty > 0.4f) return "The broker shrugs: \"Never heard a complaint.\"";
            return "The broker says nothing about his character.";
        }

        public static string DiligenceHint(Worker w) =>
            w.Diligence > 0.75f ? "hard-working" : (w.Diligence > 0.5f ? "steady" : "easygoing");
    }
}
