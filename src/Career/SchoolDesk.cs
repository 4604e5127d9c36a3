/*
 * Gates the schoolmaster's lessons menu by the clock hour, showing a closed prompt or toast
 * outside lesson time.
 */
using Ancient.Core;
using Ancient.Player;
using UnityEngine;

namespace Ancient.Career
{
    /// <summary>
    /// The schoolmaster's school. It opens its lessons menu during school
    /// hours.
    /// </summary>
    public class SchoolDesk : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            int h = gm.Clock.Hour;
            if (h < 8 || h >= 17) return "School (closed, lessons 08:00-17:00)"; // 8:00-16:59
            return "E: The schoolmaster's school (lessons)";
        }

        public void Interact(GameManager gm)
        {
            int h = gm.Clock.Hour;
            // Repeats the hour test from Prompt, so a change to lesson hours must be made in both;
            // at hour 17 this shows the toast instead of the menu.
            if (h < 8 || h >= 17) { gm.Toast("The schoolroom is empty. Lessons are held from the Hour of Chen.", 4f); return; }
            gm.OpenMenu(() => UI.SocietyMenus.School(gm));
        }
    }
}
