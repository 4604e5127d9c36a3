using Ancient.Core;
using Ancient.Player;
using UnityEngine;

namespace Ancient.Career
{
    /// <summary>
    /// The yamen's notice board for the exams. On the day of the prefectural
    /// exam, it announces that the examination hall is open.
    /// </summary>
    public class ExamBoard : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            // The prompt only changes wording; Interact opens the same menu on every day.
            if (!Scholar.IsPrefecturalDay(gm.Clock.DayIndex))
                return "E: Read the yamen notice board (exams)";
            return "E: The examination hall is open today!";
        }

        public void Interact(GameManager gm)
        {
            // No hour check here, so the board can be read at any time of day.
            gm.OpenMenu(() => UI.SocietyMenus.ExamBoard(gm));
        }
    }
}
