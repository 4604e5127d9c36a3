using Ancient.Career;
using Ancient.Core;
using Ancient.Crime;
using Ancient.Dialogue;
using Ancient.Items;
using Ancient.NPC;
using Ancient.Player;
using Ancient.Story;
using Ancient.UI;
using Ancient.World;
using UnityEngine;

namespace Ancient.Economy
{
    /// <summary>
    /// Fallow is the default stage for a new plot.
    /// </summary>
    public enum CropStage { Fallow, Growing, Ripe, Withered }
    public enum Good { Rice, Tea, Cloth, Fish }

    public enum WorkerJob { Idle, Farmhand, ShopClerk, Builder, Porter, ShopGuard, Fisher }

    /// <summary>
    /// Being a struct, an unset SocialEvent has null strings, zero NpcId and Weight, and Juicy
    /// false.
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
