/*
 * Porter work split across two objects sharing gm.CarryingSack. The pile sets it during working
 * hours when the player has at least 10 energy, and the dropoff clears it, spends the energy and
 * pays. Each object shows a prompt only in the state it can act on.
 */
using Ancient.Core;
using Ancient.Player;

namespace Ancient.Economy
{
    /// <summary>Porter work from 06:00 to 18:00: shoulder a rice sack and carry
    /// it to the warehouse for 3 wen.</summary>
    public class SackPile : UnityEngine.MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            if (gm.CarryingSack) return null;
            int h = gm.Clock.Hour;
            if (h < Balance.WorkStartHour || h >= Balance.WorkEndHour) return "Rice sacks (no work until dawn)";
            return "E: Shoulder a rice sack (porter work, 3 wen on delivery)";
        }

        public void Interact(GameManager gm)
        {
            int h = gm.Clock.Hour;
            if (h < Balance.WorkStartHour || h >= Balance.WorkEndHour) { gm.Toast("The foreman has gone home. Come back at dawn."); return; }
            // Energy is only checked at pickup; the cost is taken on delivery.
            if (gm.Needs.Energy < 10f) { gm.Toast("You're too exhausted to lift it."); return; }
            gm.SetCarryingSack(true);
            gm.Toast("You heave a sack onto your shoulder. Take it to the warehouse.");
        }
    }

    /// <summary>The dropoff at the warehouse: hand the sack over for 3 wen.</summary>
    public class SackDropoff : UnityEngine.MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm) =>
            gm.CarryingSack ? "E: Deliver the sack (3 wen)" : null;

        public void Interact(GameManager gm)
        {
            // Delivery has no hour check, so a sack picked up before the end of work can be handed
            // in after it.
            if (!gm.CarryingSack) return;
            gm.SetCarryingSack(false);
            gm.Needs.SpendEnergy(Balance.SackEnergyCost);
            gm.Wallet.Earn(Balance.SackPay);
            gm.Stats.SacksCarried++;
            gm.Toast("The clerk tallies the sack and hands you 3 wen.");
        }
    }
}
