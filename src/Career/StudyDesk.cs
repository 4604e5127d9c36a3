using Ancient.Core;
using Ancient.Player;
using UnityEngine;

namespace Ancient.Career
{
    /// <summary>
    /// The temple reading desk. Between 05:00 and 22:00 you can study here on
    /// your own. At night it is too dark to read.
    /// </summary>
    public class StudyDesk : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            int h = gm.Clock.Hour;
            // Hour 22 and hours 0-4 count as dark; the range test must match Interact.
            if (h < 5 || h >= 22)
                return "The temple reading desk (too dark to read)"; // 5:00-21:59
            return $"E: Study at the temple desk ({Scholar.StudyHours} hours)";
        }

        public void Interact(GameManager gm)
        {
            int h = gm.Clock.Hour;
            if (h < 5 || h >= 22)
            {
                gm.Toast("It's too dark to read.", 4f);
                return;
            }
            // Self-study runs only after the hour check, and its result text is shown for six
            // seconds.
            gm.Toast(UI.SocietyMenus.DoSelfStudy(gm), 6f);
        }
    }
}
