/*
 * Gathers the settings for one fight into a plain struct of health, flags and attacker age; a
 * default value has zero health, every flag false and age zero.
 */
using Ancient.Core;
using Ancient.Crime;
using Ancient.NPC;
using Ancient.Player;
using Ancient.World;
using UnityEngine;

namespace Ancient.Enemies
{
    public struct FightSetup
    {
        public float Health;
        public bool Knife;
        public bool Guard;
        public bool Alert;
        public bool InsideMan;
        public bool Asleep;
        public bool Professional;
        public int AttackerAge;
    }
}
