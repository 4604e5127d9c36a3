/*
 * Gates the counting house by the clock. During business hours the counter opens the bank menu,
 * and the banker remembers the visit. Outside those hours Interact only shows a toast, while the
 * dark interaction hands the till attempt to the law system with the same opening hours.
 */
using System;
using Ancient.Core;
using Ancient.NPC;
using Ancient.Player;
using Ancient.UI;
using UnityEngine;
using Ancient.Rendering;
using Math = System.Math;

namespace Ancient.Economy
{
    /// <summary>Counting house counter, open 07:00 to 19:00: deposits, loans and
    /// pawning. After hours its till can be tried.</summary>
    public class BankCounter : MonoBehaviour, IInteractable, IDarkInteractable
    {
        /// <summary>
        /// The window is half-open on whole hours, so the hour equal to Bank.CloseHour already
        /// counts as shut. It cannot wrap past midnight.
        /// </summary>
        private bool Open(GameManager gm) => gm.Clock.Hour >= Bank.OpenHour && gm.Clock.Hour < Bank.CloseHour;

        public string Prompt(GameManager gm)
        {
            return Open(gm) ? "E: Counting house (deposit, borrow, pawn)"
                : "Counting house (shuttered, opens 07:00)";
        }

        public void Interact(GameManager gm)
        {
            if (!Open(gm))
            {
                gm.Toast("The counting house is barred and shuttered. Iron on the doors, a dog in the yard.");
                return;
            }
            gm.OpenMenu(() => BankMenus.Counter(gm));
            gm.BankerRemembers("customer", "came to do business at my counter");
        }

        public string DarkPrompt(GameManager gm) =>
            gm.Law?.TillPrompt("counting house", Bank.OpenHour, Bank.CloseHour);

        public void DarkInteract(GameManager gm) =>
            gm.Law?.StealTill("counting house", NpcRole.Banker,
                              Bank.OpenHour, Bank.CloseHour, transform.position);
    }
}
