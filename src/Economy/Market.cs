/*
 * Three counters that open menus by the clock. The broker opens from 07:00 and the granary from
 * 06:00, and both shut at 19:00. The trader's mooring works only on a day Market.TraderInTown
 * accepts, between 06:00 and 18:00. Each Prompt and Interact pair runs the same hour test, so a
 * change to one window must be made in both.
 */
using UnityEngine;
using Ancient.Core;
using Ancient.Player;
using Ancient.NPC;
using Ancient.UI;

namespace Ancient.Economy
{
    /// <summary>Broker Qian's desk, open 07:00 to 19:00: hiring workers, leasing
    /// or buying land, and buildings.</summary>
    public class BrokerDesk : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            int h = gm.Clock.Hour;
            if (h < 7 || h >= 19) return "Broker Qian's office (closed, opens 07:00)";
            return "E: Broker Qian (hire workers, land, buildings)";
        }

        public void Interact(GameManager gm)
        {
            int h = gm.Clock.Hour;
            if (h < 7 || h >= 19) { gm.Toast("The broker's shutters are down for the night."); return; }
            gm.OpenMenu(() => GrowMenus.Broker(gm));
        }
    }

    /// <summary>The granary, open 06:00 to 19:00: trade in rice, tea and
    /// cloth.</summary>
    public class MarketCounter : MonoBehaviour, IInteractable
    {
        public string Prompt(GameManager gm)
        {
            int h = gm.Clock.Hour;
            if (h < 6 || h >= 19) return "Granary (closed, opens 06:00)";
            return "E: Trade at the granary (rice, tea, cloth)";
        }

        public void Interact(GameManager gm)
        {
            int h = gm.Clock.Hour;
            if (h < 6 || h >= 19) { gm.Toast("The granary is barred for the night."); return; }
            gm.OpenMenu(() => GrowMenus.Market(gm));
        }
    }

    /// <summary>The southern junk's mooring. On a trader day (06:00 to 18:00)
    /// the player trades with the junk's own stock kept in
    /// <see cref="Market"/>.</summary>
    public class TraderTable : MonoBehaviour, IInteractable
    {
        public GameObject PresentWhenInTown;
        /// <summary>
        /// Starts at zero, so the first Update checks at once; later checks come about once a
        /// second.
        /// </summary>
        private float _timer;

        private bool Here(GameManager gm)
        {
            if (!Market.TraderInTown(gm.Clock.DayIndex)) return false;
            int h = gm.Clock.Hour;
            return h >= 6 && h < 18;
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 1f;
            var gm = GameManager.Instance;
            // Shows the junk's scene object only while trading is possible, so it vanishes after
            // 18:00 even on a trader day.
            if (gm && PresentWhenInTown) PresentWhenInTown.SetActive(Here(gm));
        }

        public string Prompt(GameManager gm)
        {
            if (Here(gm)) return "E: Trade with the southern junk (cheap tea and cloth, buys rice)";
            int days = Market.DaysUntilTrader(gm.Clock.DayIndex);
            // Zero days means today is a trader day but the hour is outside 06:00 to 18:00.
            return days == 0 ? "Trader's mooring (the junk trades 06:00 to 18:00)"
                             : $"Trader's mooring (next junk in {days} day{(days == 1 ? "" : "s")})";
        }

        public void Interact(GameManager gm)
        {
            if (!Here(gm)) return;
            // Restocks before the menu opens. StockTrader refills only on the first visit of the
            // day, so a second visit keeps whatever was already bought.
            gm.Estate.Market.StockTrader(gm.Clock.DayIndex);
            gm.OpenMenu(() => GrowMenus.Trader(gm));
        }
    }
}
