using Ancient.Core;
using Ancient.Player;
using UnityEngine;

namespace Ancient.Career
{
    /// <summary>
    /// The bookshop counter. It is open 07:00-19:00 and sells primers and
    /// the classics. After hours its till can be robbed.
    /// </summary>
    public class BookshopCounter : MonoBehaviour, IInteractable, IDarkInteractable
    {
        // When the shop is closed, the counter's till can be robbed.
        public string DarkPrompt(GameManager gm) =>
            gm.Law?.TillPrompt("bookshop", 7, 19);

        /// <summary>
        /// The hours passed here match the open hours checked in Prompt and Interact, so robbery is
        /// offered only while the shop is shut.
        /// </summary>
        public void DarkInteract(GameManager gm) =>
            gm.Law?.StealTill("bookshop", NPC.NpcRole.Bookseller, 7, 19, transform.position);

        public string Prompt(GameManager gm)
        {
            int h = gm.Clock.Hour;
            // Hour 19 counts as closed, so the last open hour is 18:00-18:59.
            if (h < 7 || h >= 19) return "Bookshop (closed, opens 07:00)";
            return "E: Bookshop (primers and the classics)";
        }

        public void Interact(GameManager gm)
        {
            int h = gm.Clock.Hour;
            // The closed check must match Prompt so the shown prompt and the result agree.
            if (h < 7 || h >= 19) { gm.Toast("The bookshop is shuttered.", 4f); return; }
            gm.OpenMenu(() => UI.SocietyMenus.Bookshop(gm));
        }
    }
}
