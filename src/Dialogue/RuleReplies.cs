using System;
using System.Text.RegularExpressions;
using Ancient.NPC;

namespace Ancient.Dialogue
{
    /// <summary>
    /// Rule-based replies, used when the language model is off or gives nothing usable.
    ///   - If the player is rude, the NPC takes offence and, when they already dislike
    ///     the player, may send them away.
    ///   - If the player asks for a job or a word of vouching, and the NPC may do it,
    ///     the NPC answers with that act. Offline, this is what makes hiring work.
    ///   - Otherwise a piece of news they know, or a fixed line for their role.
    /// A player is never stuck because the game cannot think.
    /// </summary>
    public static class RuleReplies
    {
        private static readonly Regex Insult = new Regex(
            @"\b(fool|idiot|dog|stupid|bastard|shut up|ugly|cheat|liar|turtle egg)\b",
            RegexOptions.IgnoreCase);

        private static readonly Regex Polite = new Regex(
            @"\b(please|thank|kind|honou?r|respect|grateful|good (morning|day|evening))\b",
            RegexOptions.IgnoreCase);

        private static readonly Regex News = new Regex(
            @"\b(news|rumou?rs?|heard|gossip|happen\w*|going on|new)\b", RegexOptions.IgnoreCase);

        public static NpcReply Reply(DialogueContext c, string playerText, int seed)
        {
            var r = new NpcReply();

            // Rudeness first, and rudeness trumps everything else.
            if (Insult.IsMatch(playerText ?? ""))
            {
                r.Feeling = "offended";
                // The same -20 line decides both the threat and the act, so the words and the
                // action always agree.
                r.Say = c.Mind.Affinity < -20f
                    ? "Get away from me before I call the constable."
                    : "Watch your tongue with me.";
                // Sending away needs both real dislike and the act being on offer; otherwise the
                // NPC only scolds, and the conversation goes on.
                r.Action = c.Mind.Affinity < -20f && c.Allows("send_away") ? "send_away" : "none";
                return r;
            }

            // Politeness only sets the feeling; it never ends the chain, so a polite job request
            // still reaches the job branch below.
            if (Polite.IsMatch(playerText ?? ""))
                r.Feeling = "pleased";

            // Hard floor: nobody listens to somebody who has stopped liking them.
            if (c.Mind.Affinity <= -50f)
            {
                r.Say = "I've nothing to say to you.";
                r.Action = "end_conversation";
                return r;
            }

            // A request for a job: if they'll do it, they do it.
            if (Acts.MentionsJob(playerText) &&
                (c.Allows("accept_job") || c.Allows("refuse_job")))
            {
                // Refusal is the answer whenever the NPC won't work or accept_job is not among the
                // allowed acts, even though the request itself was understood.
                if (c.WillWork && c.Allows("accept_job"))
                {
                    r.Say = $"Work for {c.OfferedWage} wen a day? I'll do it. When do I start?";
                    r.Action = "accept_job";
                }
                else
                {
                    r.Say = "Work for you? I don't think so.";
                    r.Action = c.Allows("refuse_job") ? "refuse_job" : "none";
                }
                return r;
            }

            if (Acts.MentionsVouch(playerText) &&
                (c.Allows("vouch_for_exam") || c.Allows("refuse_to_vouch")))
            {
                if (c.WillVouch && c.Allows("vouch_for_exam"))
                {
                    r.Say = "You've shown yourself honest to me. Yes, I'll put my name to your papers.";
                    r.Action = "vouch_for_exam";
                }
                else
                {
                    r.Say = "Put my name to your exam papers? I don't know you well enough for that.";
                    r.Action = c.Allows("refuse_to_vouch") ? "refuse_to_vouch" : "none";
                }
                return r;
            }

            // News: lead with a fact they know if we have one.
            if (News.IsMatch(playerText ?? "") && c.Facts.Count > 0)
            {
                // Math.Abs keeps the index non-negative when the seed is negative; with 3 facts
                // and a seed of 7 this picks fact 1. The first letter is lowered so the fact reads
                // on after the colon.
                r.Say = "Well, I know this much: " + Lower(c.Facts[Math.Abs(seed) % c.Facts.Count]);
                return r;
            }

            // Last resort: a role line chosen by seed, so the same seed gives the same line.
            r.Say = FixedLines.Get(c.Npc.Role, seed);
            return r;
        }

        private static string Lower(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
    }
}
