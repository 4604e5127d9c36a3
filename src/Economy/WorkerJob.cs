/*
 * Lists worker jobs, with Idle first, and declares the SocialEvent record.
 */
using Ancient.Career;
using Ancient.Core;
using Ancient.Crime;
using Ancient.Dialogue;
using Ancient.NPC;
using Ancient.Player;
using Ancient.UI;
using Ancient.World;
using UnityEngine;

namespace Ancient.Economy
{
    public enum WorkerJob { Idle, Farmhand, ShopClerk, Builder, Porter, ShopGuard, Fisher }

    /// <summary>
    /// A default SocialEvent has null strings, zero NpcId and Weight, and Juicy false.
    /// </summary>
    public struct SocialEvent
    {
        public string Kind;
        public string Name;
        public string Text;
        public int NpcId;
        public float Weight;
        public bool Juicy;
    }
}
