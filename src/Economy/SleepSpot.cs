using Ancient.Core;
using Ancient.Player;

namespace Ancient.Economy
{
    /// <summary>A place to sleep: a paid mat for the night, or a free rough spot
    /// that leaves you cold, colder in winter.</summary>
    public class SleepSpot : UnityEngine.MonoBehaviour, IInteractable
    {
        public string Label = "Inn mat";
        public int Price = Balance.InnPrice;            // wen for the night
        public float Quality = 1f;
        public bool Rough;

        /// <summary>
        /// A price of 0 or less means free rough sleep; Rough alone controls the cold.
        /// </summary>
        public string Prompt(GameManager gm) =>
            Price <= 0 ? "E: Sleep rough on the porch (free, cold)"
                       : $"E: Rent a mat and sleep ({Price} wen)";

        public void Interact(GameManager gm)
        {
            if (gm.CarryingSack) { gm.Toast("Deliver the sack first."); return; }
            if (Price > 0 && !gm.Wallet.TrySpend(Price))
            {
                // This text always says five wen, whatever Price is.
                gm.Toast("\"Five wen, friend. No coin, no mat.\""); return;
            }
            float cold = 0f;
            // Cold only comes from rough spots: 0.45 in winter, 0.20 otherwise.
            if (Rough)
                cold = gm.Clock.Season == Season.Winter ? Balance.RoughSleepSickChanceWinter : Balance.RoughSleepSickChance;
            gm.Sleep(Quality, cold);
        }
    }
}
