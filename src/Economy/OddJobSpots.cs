/*
 * Scene endpoints for the night watch and the night market, built on the odd-job state kept on the
 * estate. The Odd helper fetches that state, the day and the hour. Each Interact forwards them to
 * an OddJobs method and shows the message it returns, while prompts read the same state to show
 * where the round stands.
 */
using Ancient.Core;
using Ancient.Player;
using Ancient.Rendering;
using Ancient.UI;

namespace Ancient.Economy
{
    internal static class Odd
    {
        /// <summary>
        /// One unseeded Random shared by every caller of Odd.Rng, so its results are not repeatable
        /// between runs.
        /// </summary>
        public static readonly System.Random Rng = new System.Random();
        public static OddJobState S(GameManager gm) => gm.Estate.Jobs;
        public static int Day(GameManager gm) => gm.Clock.DayIndex;
        public static int Hour(GameManager gm) => gm.Clock.Hour;
        public static void Note(GameManager gm, string msg)
        { if (!string.IsNullOrEmpty(msg)) gm.Toast(msg, 6f); }
    }

    /// <summary>The watch hut: sign on as night watchman, paid 6 wen for each
    /// watch you call at the four gong posts.</summary>
    public class WatchHut : UnityEngine.MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            var s = Odd.S(gm);
            int h = Odd.Hour(gm);
            if (!OddJobs.WatchHours(h)) return "Watch hut (the night watch starts at 19:00)";
            if (OddJobs.OnWatch(s, Odd.Day(gm), h))
                return $"Watch hut (you're on the {OddJobs.WatchName(h)} watch: {OddJobs.PostsStruck(s)}/" +
                       "4 posts)";
            return "E: Sign on as night watchman (6 wen for each watch you call)";
        }

        public void Interact(GameManager gm)
            => Odd.Note(gm, OddJobs.SignOnWatch(Odd.S(gm), Odd.Day(gm), Odd.Hour(gm), gm.Crimes.Wanted));
    }

    /// <summary>One of the watchman's gong posts, struck once each watch while
    /// on duty.</summary>
    public class GongPost : UnityEngine.MonoBehaviour, IInteractable
    {
        /// <summary>
        /// The bit this post sets in PostsMask. A round pays only once bits 0 to 3 are all set, so
        /// the four posts need distinct indices from 0 to 3.
        /// </summary>
        public int Index;
        public string PostName = "gong";

        public string Prompt(GameManager gm)
        {
            var s = Odd.S(gm);
            int d = Odd.Day(gm), h = Odd.Hour(gm);
            // Checks run from widest to narrowest: not on duty, then the whole watch already
            // called, then this post already struck this watch, and finally the offer to strike.
            if (!OddJobs.OnWatch(s, d, h))
                return $"Watch gong ({PostName})";
            if (OddJobs.WatchCalled(s, d, h))
                return $"Watch gong ({PostName}, struck this watch; " +
                       $"next watch at {OddJobs.NextWatchHour(h):00}:00)";
            if (OddJobs.Struck(s, Index, d, h))
                return $"Watch gong ({PostName}, struck this watch)";
            return $"E: Strike the gong and call the {OddJobs.WatchName(h)} watch";
        }

        public void Interact(GameManager gm)
            => Odd.Note(gm, OddJobs.StrikePost(Odd.S(gm), Index, PostName,
                Odd.Day(gm), Odd.Hour(gm), gm.Wallet, gm.Needs));
    }

    /// <summary>The night market pitch, set up from 18:00: sell sesame cakes and
    /// write letters.</summary>
    public class NightMarketPitch : UnityEngine.MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            if (!OddJobs.MarketHours(Odd.Hour(gm)))
                return "Night market pitch (the market sets up at 18:00)";
            return "E: Night market pitch (sell sesame cakes, write letters)";
        }

        public void Interact(GameManager gm)
        {
            if (!OddJobs.MarketHours(Odd.Hour(gm)))
            {
                gm.Toast("By day this is just a stretch of street. The night market sets up at 18:00.");
                return;
            }
            // Cakes baked on an earlier night are thrown out before the menu opens, with a message
            // if any were left.
            Odd.Note(gm, OddJobs.Stale(Odd.S(gm), Odd.Day(gm), Odd.Hour(gm)));
            gm.OpenMenu(() => OddJobMenus.NightMarket(gm));
        }
    }
}
