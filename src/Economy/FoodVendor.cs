/*
 * Sells one configured meal during the stall's own opening hours. Once paid, it feeds the player
 * and credits the seller's role. After hours the same stall exposes its till to the law system
 * under its lower-cased shop name.
 */
using System;
using Ancient.Core;
using Ancient.Player;
using Ancient.NPC;
using Ancient.UI;
using UnityEngine;

namespace Ancient.Economy
{
    /// <summary>A food stall: buy a meal while it's open, unless you're already
    /// full. After hours its till can be tried.</summary>
    public class FoodVendor : MonoBehaviour, IInteractable, IDarkInteractable
    {
        /// <summary>
        /// This role is credited through Patronise on each sale, and named as the owner when the
        /// till is robbed.
        /// </summary>
        public NpcRole Seller;

        public string ShopName = "Bun stall";
        public string ItemName = "steamed bun";
        public int Price = Balance.BunPrice;
        public float Satiety = Balance.BunSatiety;
        public int OpenHour = 5;   // stall opens 05:00
        public int CloseHour = 20; // and shuts its door at 20:00

        /// <summary>
        /// OpenHour must be below CloseHour. A window that crosses midnight would never count as
        /// open.
        /// </summary>
        private bool IsOpen(GameManager gm) =>
            gm.Clock.Hour >= OpenHour && gm.Clock.Hour < CloseHour;

        public string Prompt(GameManager gm)
        {
            return IsOpen(gm) ? $"E: Buy a {ItemName} ({Price} wen)"
                              : $"{ShopName} (closed, opens at {OpenHour:00}:00)";
        }

        public string DarkPrompt(GameManager gm) =>
            gm.Law?.TillPrompt(ShopName.ToLower(), OpenHour, CloseHour);

        public void DarkInteract(GameManager gm) =>
            gm.Law?.StealTill(ShopName.ToLower(), Seller, OpenHour, CloseHour,
                              transform.position);

        public void Interact(GameManager gm)
        {
            if (!IsOpen(gm))
            {
                gm.Toast($"The {ShopName.ToLower()} is shuttered for the night.");
                return;
            }
            // Fullness is checked before TrySpend, so a sated player is turned away without being
            // charged.
            if (gm.Needs.Satiety >= 98f) { gm.Toast("You're too full to eat another bite."); return; }
            if (!gm.Wallet.TrySpend(Price))
            {
                gm.Toast($"\"{Price} wen. You don't have it? Then move along.\"");
                return;
            }
            gm.Needs.Eat(Satiety);
            gm.Toast($"You eat the {ItemName}. (-{Price} wen)");
            gm.Patronise(Seller);
        }
    }
}
