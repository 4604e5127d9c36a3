/*
 * Holds the data each NPC keeps whether or not it has a body, plus name generation for new people.
 * Schedule fields come in pairs: WorkLocation, WorkStart and WorkEnd are the live schedule, and
 * the Base fields keep the person's own schedule so a hire can overwrite the live one and
 * ResetWork can put it back. Fields marked NonSerialized, covering tier, visit, hire, jail and
 * death, are left out when the record is serialized, while the Base fields are kept.
 */
using System;
using UnityEngine;

namespace Ancient.NPC
{
    // The background record — cheap, always on.
    [Serializable]
    public class NPCRecord
    {
        public int Id;
        public string Name;
        public NpcRole Role;
        public bool Male;
        public int Age;
        public string HomeLocation;
        public string WorkLocation;
        public int WorkStart;
        public int WorkEnd;
        public string CurrentLocation;
        public Color Robe;

        /// <summary>
        /// Every record starts at City; NPCBubble.Refresh assigns a tier to each record in the
        /// registry on every refresh.
        /// </summary>
        [NonSerialized] public SimTier Tier = SimTier.City;
        [NonSerialized] public long VisitHour = -1;

        // The natural work schedule, kept while a hire overrides it.
        public string BaseWorkLocation;
        public int BaseStart;
        public int BaseEnd;
        [NonSerialized] public string EmployedAs;     // "tenant", "laborer", "porter"
        [NonSerialized] public string VisitLocation;   // where today's call took them

        // Held away until the given day. -1 = free.
        [NonSerialized] public int JailedUntil = -1;
        [NonSerialized] public bool Dead;

        /// <summary>
        /// Away is checked against a day: a term ends on its JailedUntil day, as in Justice, so he
        /// is back that day. Unavailable is true for any jail term at all.
        /// </summary>
        public bool Away(int day) => Dead || JailedUntil > day;

        /// <summary>
        /// Example: with JailedUntil at 5, Away(4) is true and Away(5) is false, while Unavailable
        /// stays true for as long as JailedUntil holds 5.
        /// </summary>
        public bool Unavailable => Dead || JailedUntil >= 0;

        // When the hire ends: put the man back on his own schedule.
        public void ResetWork()
        {
            // With no saved base yet, the current schedule becomes the base, so the restore below
            // leaves it as it is and only the hire is cleared.
            if (BaseWorkLocation == null)
            {
                BaseWorkLocation = WorkLocation;
                BaseStart = WorkStart; BaseEnd = WorkEnd;
            }
            WorkLocation = BaseWorkLocation;
            WorkStart = BaseStart; WorkEnd = BaseEnd;
            EmployedAs = null;
        }

        /// <summary>
        /// Roles with no case here fall through to the default.
        /// </summary>
        public string Title
        {
            get
            {
                switch (Role)
                {
                    case NpcRole.BunSeller: return "bun seller";
                    case NpcRole.NoodleCook: return "noodle cook";
                    case NpcRole.Innkeeper: return "innkeeper";
                    case NpcRole.DockForeman: return "dock foreman";
                    case NpcRole.Porter: return "porter";
                    case NpcRole.Monk: return "monk";
                    case NpcRole.Farmer: return "farmer";
                    case NpcRole.Shopkeeper: return "shopkeeper";
                    case NpcRole.Constable: return "constable";
                    case NpcRole.Teacher: return "schoolmaster";
                    case NpcRole.Bookseller: return "bookseller";
                    case NpcRole.Clerk: return "yamen clerk";
                    case NpcRole.Magistrate: return "county magistrate";
                    case NpcRole.Ruffian: return "dockside tough";
                    case NpcRole.Banker: return "counting-house master";
                    default: return "townsperson";
                }
            }
        }
    }

    public static class NameGenerator
    {
        static readonly string[] Surnames =
        {
            "Zhang", "Wang", "Li", "Zhao", "Chen", "Liu", "Yang", "Huang", "Zhou", "Wu",
            "Xu", "Sun", "Ma", "Zhu", "Hu", "Guo", "He", "Lin", "Gao", "Luo",
            "Zheng", "Song", "Tang", "Han", "Cao", "Xie", "Shen", "Lu", "Fan", "Su"
        };

        static readonly string[] MaleGiven =
        {
            "Er", "San", "Da", "Fugui", "Shun", "Cheng", "Wenbo", "Dalang", "Erlang",
            "Tiezhu", "Shuisheng", "Yong", "Bao", "Qiang", "Zhongyi", "Laoliu", "Jin",
            "Hu", "Changgeng", "Deshun"
        };

        static readonly string[] FemaleGiven =
        {
            "Niang", "Sanniang", "Yuniang", "Lan", "Mei", "Cuiying", "Xiuying", "Hua",
            "Qiao", "Ermei", "Jinlian", "Yue", "Fengxian", "Shuang", "Liniang"
        };

        /// <summary>
        /// Draws the surname first, then a given name from the list for the sex; at 55 or over it
        /// makes one more draw and, 60% of the time, returns an age prefix with the surname
        /// instead. The given name is drawn even then, so a shared Random advances by two draws
        /// below 55 and three at 55 or over.
        /// </summary>
        public static string Make(System.Random rng, bool male, int age)
        {
            string surname = Surnames[rng.Next(Surnames.Length)];
            string given = male ? MaleGiven[rng.Next(MaleGiven.Length)] : FemaleGiven[rng.Next(FemaleGiven.Length)];

            if (age >= 55 && rng.NextDouble() < 0.6)
            {
                return male ? $"Old {surname}" : $"Granny {surname}";
            }

            return $"{surname} {given}";
        }
    }
}
