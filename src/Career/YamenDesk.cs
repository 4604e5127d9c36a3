using Ancient.Core;
using Ancient.Player;
using UnityEngine;

namespace Ancient.Career
{
    /// <summary>
    /// A desk at the yamen, open 08:00-17:00. Without an office it is the
    /// clerks' table for copying work. For an officeholder it is their own
    /// desk for petitions and levies.
    /// </summary>
    public class YamenDesk : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            int h = gm.Clock.Hour;
            // Closed hours are checked before office, so an officeholder also sees the closed
            // prompt.
            if (h < 8 || h >= 17) return "The yamen offices (closed, open 08:00-17:00)"; // 8:00-16:59
            // Office.None selects the clerks' table; any other office gets the officeholder's
            // desk.
            if (gm.Career.Office == Office.None) return "E: The clerks' table (copying work)";
            return "E: Your desk at the yamen (petitions, levies)";
        }

        public void Interact(GameManager gm)
        {
            int h = gm.Clock.Hour;
            // This toast passes no duration, unlike the other desks.
            if (h < 8 || h >= 17) { gm.Toast("The yamen gates are barred. Come back in office hours."); return; }
            gm.OpenMenu(() => UI.SocietyMenus.Yamen(gm));
        }
    }
}
