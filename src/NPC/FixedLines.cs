/*
 * Picks one fixed line of NPC dialogue from small pools of three. Most speakers get a pool chosen
 * by their role; a hired worker's pool depends on unpaid wages and loyalty instead. Both methods
 * turn a caller-supplied integer seed into an index using an absolute value and a modulo. The same
 * seed and pool therefore give the same line on every call, and no state exists beyond the
 * read-only role table.
 */
using System.Collections.Generic;

namespace Ancient.NPC
{
    public static class FixedLines
    {
        /// <summary>
        /// A worker's line depends on how their master stands with them: wages overdue →
        /// bitterness; a just master → warmth.
        /// </summary>
        public static string Worker(float loyalty, int unpaidDays, int seed)
        {
            // Overdue wages are checked before loyalty, so a worker owed even one day complains
            // however loyal they are. Loyalty must be strictly above 0.75 to reach the warm pool,
            // so a value of exactly 0.75 falls through to the grudging lines.
            string[] pool = unpaidDays > 0
                ? new[] { "Master, when will I see my wages?", "A man can't eat promises.", "I've a family to feed, master." }
                : loyalty > 0.75f
                    ? new[] { "The work goes well, master.", "You're a fair master. I'll not forget it.", "Leave it to me." }
                    : new[] { "Yes, master.", "It'll get done.", "The work's hard and the pay's thin." };
            // Abs lets a negative seed index the pool: with three lines, seed -7 gives 7 % 3 = 1,
            // the second line, the same as seed 7.
            return pool[System.Math.Abs(seed) % pool.Length];
        }

        /// <summary>
        /// The lookup only needs each pool to hold at least one line, since an empty array would
        /// make the modulo divide by zero. Lines can be added or removed per role without changing
        /// the picking code.
        /// </summary>
        static readonly Dictionary<NpcRole, string[]> Lines = new Dictionary<NpcRole, string[]>
        {
            [NpcRole.BunSeller] = new[]
            {
                "Steamed buns! Hot from the basket, two wen each!",
                "No coin, no bun. That's how the world turns.",
                "My buns kept half the porters on this river alive."
            },
            [NpcRole.NoodleCook] = new[]
            {
                "A bowl of noodles, six wen. Fills you till sundown.",
                "Sit if you're paying, stand aside if you're not.",
                "The broth's been going since the Hour of Yin."
            },
            [NpcRole.Innkeeper] = new[]
            {
                "A mat in the common room is five wen a night.",
                "No fighting, no gambling, and no lice if you can help it.",
                "Sleep in the street and the night cold gets into your bones."
            },
            [NpcRole.DockForeman] = new[]
            {
                "Want work? Carry rice sacks to the warehouse. Three wen a sack.",
                "The barges don't unload themselves. Get moving.",
                "Work stops at the Hour of You. Come back at dawn."
            },
            [NpcRole.Porter] = new[]
            {
                "My back's been broken since I was twelve.",
                "The foreman pays fair, at least. Mostly.",
                "Don't drop a sack in the river. You'll pay for it."
            },
            [NpcRole.Farmer] = new[]
            {
                "Rain's late this year. Heaven is testing us.",
                "The landlord takes half the harvest, and the tax men take the rest.",
                "If you want field work, ask at harvest time."
            },
            [NpcRole.Monk] = new[]
            {
                "Amituofo. The temple porch is open to those with nowhere to sleep.",
                "Hunger of the body is easier to cure than hunger of the heart.",
                "Even a beggar may light incense."
            },
            [NpcRole.Shopkeeper] = new[]
            {
                "Look, but don't touch unless you're buying.",
                "Business is slow. Everyone's saving for the tax.",
                "Fine cloth from Hangzhou, if you ever have the coin."
            },
            [NpcRole.Constable] = new[]
            {
                "Move along. Nothing to see.",
                "Keep out of trouble, and trouble keeps out of you.",
                "The magistrate doesn't like vagrants in the market."
            },
            [NpcRole.Teacher] = new[]
            {
                "A man who cannot read is a man who can be cheated.",
                "Lessons are fifteen wen. Bring your own brush.",
                "The classics do not care how poor you are."
            },
            [NpcRole.Bookseller] = new[]
            {
                "Printed in Jianyang, every character clear.",
                "A primer for the beginner, the classics for the serious.",
                "Browse, but wash your hands first."
            },
            [NpcRole.Clerk] = new[]
            {
                "State your business. The yamen is busy.",
                "Petitions go in the box. Patience is free.",
                "The exam notices are on the board outside."
            },
            [NpcRole.Magistrate] = new[]
            {
                "Speak plainly. I have a county to run.",
                "The court hears petitions in the morning.",
                "A good harvest and an empty jail: that is all I ask of Heaven."
            },
            [NpcRole.Ruffian] = new[]
            {
                "What are you looking at?",
                "Need something done, quiet-like? It costs.",
                "Dice tonight behind the warehouse. Bring coin or don't come."
            },
            [NpcRole.Banker] = new[]
            {
                "Coin in the strongbox sleeps safer than coin in your sleeve.",
                "A deed, a thumbprint, and the money is yours.",
                "Interest is patient. It never sleeps and never forgets."
            },
            [NpcRole.Townsfolk] = new[]
            {
                "Have you heard? The magistrate's nephew bought another house.",
                "Prices go up every season.",
                "Don't bother me, I'm busy."
            },
        };

        /// <summary>
        /// Uses the same seed-to-index rule as Worker, so a given role and seed always return the
        /// same line.
        /// </summary>
        public static string Get(NpcRole role, int seed)
        {
            // A role with no entry in the table makes the dictionary indexer throw
            // KeyNotFoundException instead of returning a default line.
            var pool = Lines[role];
            // For example, seed 4 on a three-line pool gives 4 % 3 = 1, the second line.
            return pool[System.Math.Abs(seed) % pool.Length];
        }
    }
}
