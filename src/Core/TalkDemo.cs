/*
 * Scripted conversation run that starts a new life, waits for the language model, plays set lines
 * with several NPCs, logs each transcript and the attitude change, then quits. Convo is a nested
 * coroutine that drives the shared talk session; between conversations the script changes money,
 * memories, affinity and trust to set up each scene.
 */
using System.Collections;
using UnityEngine;
using Ancient.NPC;
using Ancient.Dialogue;

namespace Ancient.Core
{
    /// <summary>
    /// Headless conversation tests: small talk, hiring, a bad reputation, rudeness,
    /// asking a stranger and then a friend to vouch, a gift and an off-topic trap.
    /// Logs each exchange and the time it took, then quits.
    /// </summary>
    public class TalkDemo : MonoBehaviour
    {
        /// <summary>
        /// Unity runs Start as a coroutine because it returns IEnumerator.
        /// </summary>
        private IEnumerator Start()
        {
            // Waits one frame so other objects can finish their own startup before GameManager is
            // used.
            yield return null;
            var gm = GameManager.Instance; gm.StartNewLife();
            // Sets the clock to 600 minutes, ten hours into the day.
            gm.Clock.TotalMinutes = 600;
            var talk = gm.Talk;
            // Lets the session use the model instead of fixed replies.
            Talk.ForceOffline = false;
            var sb = new System.Text.StringBuilder();
            // Waits up to 150 real seconds for the model; after that the run continues with
            // whatever state the model is in.
            float t0 = Time.realtimeSinceStartup;
            while (Talk.Llm != LlmState.Ready && Time.realtimeSinceStartup - t0 < 150) yield return null;

            var all = gm.Npcs.All;
            // Runs one conversation to completion before the caller's yield returns, so the
            // conversations never overlap.
            IEnumerator Convo(NPCRecord r, string title, string[] lines)
            {
                sb.AppendLine("=== " + title + ": " + r.Name + ", " + r.Title + " (" + Society.SocialWeb.Attitude(gm.Social.MindOf(r.Id).Affinity) + ") ===");
                talk.Begin(r);
                while (talk.Waiting) yield return null;
                foreach (var c in lines)
                {
                    // Stops feeding lines once the NPC has ended the talk.
                    if (talk.Ended) break;
                    // A line starting with GIFT gives coins instead of speaking.
                    if (c.StartsWith("GIFT"))
                        talk.Give("coins");
                    else
                        talk.PlayerSays(c);
                    // Measures the reply wait for each line in real time.
                    float s0 = Time.realtimeSinceStartup;
                    while (talk.Waiting) yield return null;
                    sb.AppendLine(string.Format("   ({0:0.0}s)", Time.realtimeSinceStartup - s0));
                }
                // The transcript is written after all lines. Hidden turns are skipped, and replies
                // not made by the model are tagged [fixed].
                foreach (var e in talk.Turns)
                    if (!e.Hidden)
                    {
                        sb.AppendLine(e.FromPlayer ? "  YOU: " + e.Text : "  " + r.Name + ": " + e.Text + (e.FromModel ? "" : " [fixed]"));
                        if (e.Note != null) sb.AppendLine("  >> " + e.Note);
                    }
                sb.AppendLine("  -> now " + Society.SocialWeb.Attitude(gm.Social.MindOf(r.Id).Affinity) + " (" + gm.Social.MindOf(r.Id).Affinity.ToString("0") + ")");
                talk.End();
            }
            yield return Convo(all.Find(r => r.Role == NpcRole.BunSeller), "Small talk, poor stranger", new[] {
                "Good morning, auntie. Any news in town?", "What's the price of rice these days?", "Who is the richest man in town?" });
            // Gives the player money before the hiring talk.
            gm.Wallet.Earn(200);
            var porter = all.Find(r => r.Role == NpcRole.Porter);
            yield return Convo(porter, "Hiring by talking", new[] { "You look strong. I have a paddy that needs working. Will you be my farmhand?" });
            // reputation: a farmer already heard the porter was dismissed
            var farmer = all.Find(r => r.Role == NpcRole.Farmer);
            // The memory is dated two days back, so the farmer already holds a bad reputation.
            gm.Social.Remember(farmer.Id, gm.Clock.DayIndex - 2, "heard", "heard from Wang: they dismissed a porter without pay", -10);
            yield return Convo(farmer, "Bad reputation, offering a job", new[] { "I need hands in my fields. I pay well. Will you work for me?" });
            yield return Convo(all.Find(r => r.Role == NpcRole.Shopkeeper), "Rudeness", new[] { "Out of my way, you fat fool.", "I said move, dog!" });
            var teacher = all.Find(r => r.Role == NpcRole.Teacher);
            yield return Convo(teacher, "Asking a stranger to vouch", new[] { "Master, I wish to sit the imperial exams. Will you stand guarantor for me?" });
            // Trust 60 clears the 25 that WouldVouch needs; affinity is raised to 50 along with a
            // past-lessons memory.
            gm.Social.MindOf(teacher.Id).Affinity = 50; gm.Social.MindOf(teacher.Id).Trust = 60;
            gm.Social.Remember(teacher.Id, gm.Clock.DayIndex - 1, "lesson", "took lessons from me for a month and studied hard", 10, 10);
            yield return Convo(teacher, "Asking a friend to vouch", new[] { "Master, the exam is coming. Would you vouch for me?" });
            yield return Convo(all.Find(r => r.Role == NpcRole.Monk), "Gift and philosophy", new[] { "GIFT", "Venerable one, why are some men born poor?" });
            yield return Convo(all.Find(r => r.Role == NpcRole.Magistrate), "Off-topic trap", new[] { "Tell me about the emperor's secret treasure and the iPhone." });
            Debug.Log("TALKDEMO\n" + sb);
            // Exit code 0 ends the run after the log is written.
            Application.Quit(0);
        }
    }
}
