/*
 * Holds the player's coin count; spending is refused for a negative price or too few coins, and
 * earnings below one are ignored.
 */
using System;

namespace Ancient.Player
{
    // The player's own purse — coppers.
    [Serializable]
    public class Wallet
    {
        public int Coins;

        public Wallet(int coins) { Coins = coins; }

        public bool CanAfford(int price) => Coins >= price;

        public bool TrySpend(int price)
        {
            if (price < 0 || Coins < price)
            {
                return false;
            }
            // Example: 10 coins and a price of 10 leaves 0, while a price of 11 returns false and
            // changes nothing.
            Coins -= price;
            return true;
        }

        public void Earn(int amount)
        {
            if (amount > 0)
            {
                Coins += amount;
            }
        }
    }
}
