using System;
using System.Collections.Generic;

namespace Ancient.Society
{
    /// <summary>One remembered interaction or piece of gossip in someone's head.</summary>
    [Serializable]
    public class Memory
    {
        public int Day;
        public string Kind;
        public string Text;
        public float Weight;
        /// <summary>Who this NPC learned this from (npc id), or -1 if they saw it themselves.</summary>
        public int HeardFrom = -1;
        /// <summary>
        /// Defaults to -1 like HeardFrom.
        /// </summary>
        public int Origin = -1;
        /// <summary>
        /// Any non-negative source id marks the memory as gossip rather than something witnessed.
        /// </summary>
        public bool SecondHand => HeardFrom >= 0;
        public bool Juicy;
    }

    /// <summary>Everything one NPC feels about the player.</summary>
    [Serializable]
    public class Mind
    {
        public int NpcId;
        public float Affinity;
        public float Trust;
        public float Fear;
        public bool Guarantor;
        public float MoodGainToday;
        /// <summary>
        /// The day fields start at -1 so that day 0 never matches an action that has not happened
        /// yet.
        /// </summary>
        public int LastTalkDay = -1;
        public int GiftDay = -1;
        public int SentAwayDay = -1;
        /// <summary>
        /// Every Mind starts with an empty memory list, so reading Count never hits null.
        /// </summary>
        public List<Memory> Memories = new List<Memory>();
    }

    [Serializable]
    public class SocialState
    {
        public List<Mind> Minds = new List<Mind>();
    }

    public class Persona
    {
        public float Warmth;
        public float Greed;
        public float Pride;
        public float Gossip;
        public float Temper;
        public string Traits;
        public string Background;
    }
}
