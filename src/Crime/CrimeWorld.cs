/*
 * Interactable world props that send the player into CrimeMenus through gm.OpenMenu: the drum does
 * so at any hour, the sampan only at night hours read from the game clock.
 */
using Ancient.Core;
using Ancient.Player;
using Ancient.UI;
using UnityEngine;

namespace Ancient.Crime
{
    public class GrievanceDrum : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm) => "E: Beat the grievance drum (report, accuse, confess)";
        public void Interact(GameManager gm) => gm.OpenMenu(() => CrimeMenus.Drum(gm));
    }

    /// <summary>
    /// The fence: a covered sampan, open only at night.
    /// </summary>
    public class FenceBoat : MonoBehaviour, IInteractable
    {
        public const int Opens = 19, Closes = 5;
        /// <summary>
        /// The window wraps past midnight, so the test is an OR: hour 23 or 4 is open, while hours
        /// 5 through 18 are closed.
        /// </summary>
        static bool Open(GameManager gm) => gm.Clock.Hour >= Opens || gm.Clock.Hour < Closes;
        public string Prompt(GameManager gm) => !Open(gm) ? "A covered sampan (nobody aboard by day)"
            : "E: The fence's sampan (hot goods, disguises, knives)";
        public void Interact(GameManager gm)
        {
            // When closed, show a toast and return without opening any menu.
            if (!Open(gm)) { gm.Toast("The sampan's awning is tied shut. Whoever uses it comes after dark.", 4f); return; }
            gm.OpenMenu(() => CrimeMenus.Fence(gm));
        }
    }
}
