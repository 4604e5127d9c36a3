/*
 * Builds a seeded, repeatable town population and moves each resident between home, work, strolls
 * and one-off visits hour by hour. Populate must run before TickHour has anyone to move, because
 * the list starts empty. ScheduledLocation maps a record and a clock time to a location name.
 * TickHour applies that name to every record, but only when the location registry knows it. The
 * stored seed drives both the population generator and the stroll hash, so equal seeds give equal
 * towns and equal wandering.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Ancient.World;

namespace Ancient.NPC
{
    public class NPCRegistry
    {
        readonly LocationRegistry _locations;
        readonly int _seed;
        /// <summary>
        /// A record's Id equals its index here, because Add sets Id to the list count just before
        /// appending. Get depends on this, so records must not be removed or reordered.
        /// </summary>
        public readonly List<NPCRecord> All = new List<NPCRecord>();

        public NPCRegistry(LocationRegistry locations, int seed)
        {
            _locations = locations;
            _seed = seed;
        }

        /// <summary>
        /// Returns null instead of throwing for any id outside the list, negatives included.
        /// </summary>
        public NPCRecord Get(int id) => id >= 0 && id < All.Count ? All[id] : null;

        public void Populate()
        {
            // Random draws happen in call order, so inserting, reordering or resizing any line
            // below changes the name, age, home and robe of every later NPC for the same seed.
            var rng = new System.Random(_seed);
            Add(rng, NpcRole.BunSeller,    "bun_stall",      5,  20, 1);
            Add(rng, NpcRole.NoodleCook,   "noodle_shop",     6,  21, 1);
            // The span 0 to 24 covers the whole day, which ScheduledLocation treats as always on
            // duty.
            Add(rng, NpcRole.Innkeeper,    "inn",              0, 24, 1);
            Add(rng, NpcRole.DockForeman,  "docks",            6,  18, 1);
            Add(rng, NpcRole.Porter,       "docks",            6,  18, 8);
            Add(rng, NpcRole.Farmer,       "fields",           5,  17, 10);
            Add(rng, NpcRole.Monk,         "temple",           0, 24, 3);
            Add(rng, NpcRole.Shopkeeper,   "market_street",    7,  19, 6);
            Add(rng, NpcRole.Constable,    "market_street",    7,  19, 2);
            Add(rng, NpcRole.Townsfolk,    "market_street",    8,  17, 14);
            Add(rng, NpcRole.Teacher,      "school",           8,  17, 1);
            Add(rng, NpcRole.Bookseller,   "bookshop",         7,  19, 1);
            Add(rng, NpcRole.Clerk,        "yamen",            8,  17, 2);
            Add(rng, NpcRole.Magistrate,   "yamen",            9,  16, 1);
            Add(rng, NpcRole.Ruffian,      "docks",            10, 20, 3);
            Add(rng, NpcRole.Banker,       "bank",             7, 19, 1);
        }

        void Add(System.Random rng, NpcRole role, string work, int start, int end, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Roles fixed as male take no random draw here, so they consume one fewer number
                // per NPC. All other roles are male with probability 0.55.
                bool male = role is NpcRole.DockForeman or NpcRole.Porter or NpcRole.Monk
                    or NpcRole.Constable or NpcRole.Teacher or NpcRole.Clerk
                    or NpcRole.Magistrate or NpcRole.Ruffian ? true : rng.NextDouble() < 0.55;
                // Base age is 16 to 65. Teacher, magistrate and banker are clamped to at least 38.
                // Ruffians are redrawn to 20 to 37, which costs one extra draw.
                int age = 16 + rng.Next(50);
                if (role == NpcRole.Teacher || role == NpcRole.Magistrate || role == NpcRole.Banker)
                    age = Math.Max(age, 38);
                if (role == NpcRole.Ruffian) age = 20 + rng.Next(18);
                string home = role == NpcRole.Monk ? "temple"
                    : role == NpcRole.Magistrate ? "yamen"
                    : role == NpcRole.Innkeeper ? "inn"
                    : (rng.NextDouble() < 0.5 ? "homes_west" : "homes_east");
                var rec = new NPCRecord
                {
                    Id = All.Count,
                    Name = NameGenerator.Make(rng, male, age),
                    Role = role,
                    Male = male,
                    Age = age,
                    HomeLocation = home,
                    WorkLocation = work,
                    WorkStart = start,
                    WorkEnd = end,
                    Robe = RobeFor(role, rng),
                };
                All.Add(rec);
            }
        }

        static Color RobeFor(NpcRole role, System.Random rng)
        {
            // Jitter is drawn for every role, even those that ignore it, so each NPC consumes one
            // draw here. The same amount, 0 to 0.12, is added to all three channels, which
            // lightens the colour evenly.
            float jitter = (float)rng.NextDouble() * 0.12f;
            switch (role)
            {
                case NpcRole.Monk: return new Color(0.62f, 0.45f, 0.25f);
                case NpcRole.Constable: return new Color(0.18f, 0.20f, 0.24f);
                case NpcRole.Magistrate: return new Color(0.42f, 0.16f, 0.14f);
                case NpcRole.Teacher:
                case NpcRole.Clerk: return new Color(0.24f, 0.30f, 0.36f);
                case NpcRole.Banker: return new Color(0.30f, 0.26f, 0.18f);
                case NpcRole.Shopkeeper: return new Color(0.32f + jitter, 0.38f + jitter, 0.45f + jitter);
                case NpcRole.Innkeeper: return new Color(0.45f, 0.30f, 0.25f);
                case NpcRole.Ruffian: return new Color(0.26f + jitter, 0.22f + jitter, 0.20f + jitter);
                default: return new Color(0.55f + jitter, 0.52f + jitter, 0.45f + jitter);
            }
        }

        public string ScheduledLocation(NPCRecord r, int day, int hour)
        {
            // A visit overrides everything, but only in its exact hour. VisitHour is an absolute
            // hour count, so day 2, hour 9 matches 57.
            if (r.VisitLocation != null && r.VisitHour == day * 24L + hour)
                return r.VisitLocation;
            bool allDay = r.WorkEnd - r.WorkStart >= 24;
            // Night runs from hour 21 through hour 4 and is checked before work. A shift ending at
            // 21 therefore works its last hour at 20, and all-day roles are never sent home.
            bool night = !allDay && (hour >= 21 || hour < 5);
            bool working = allDay || (hour >= r.WorkStart && hour < r.WorkEnd);
            if (night) return r.HomeLocation;
            if (working) return r.WorkLocation;
            // a stroll between work and night
            int roll = (r.Id * 7919 + day * 31 + hour * 131 + _seed) & 0x7fffffff;
            string[] stroll = { "market_street", "temple", r.HomeLocation, "noodle_shop" };
            return stroll[roll % stroll.Length];
        }

        public void TickHour(int day, int hour)
        {
            foreach (var r in All)
            {
                // NPCs away that day get a null location and skip scheduling entirely.
                if (r.Away(day)) { r.CurrentLocation = null; continue; }
                string loc = ScheduledLocation(r, day, hour);
                // An unknown location leaves the previous CurrentLocation unchanged. With no
                // registry, any name is accepted.
                if (_locations == null || _locations.Has(loc))
                    r.CurrentLocation = loc;
            }
        }
    }
}
