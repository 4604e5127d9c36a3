using System;
using System.Collections.Generic;
using Ancient.Core;
using UnityEngine;

namespace Ancient.Economy
{
    // ------------------------------------------------------------------
    // Shophouses and cottages: buildings you can own, rent, or visit. One
    // spot in the world per property, entered through a small interior scene.
    // ------------------------------------------------------------------

    [Serializable]
    public class Property
    {
        public string Id;
        public string Name;
        public string LocationId;         // enter spot and interior scene, same id
        public PropertyKind Kind;
        public string Landlord;           // who leases or sells it; kept after you buy
        public Tenure Tenure;
        public PropertyUse Use;
        public bool Built = true;          // building lots: false until you raise up your house
        public bool UnderConstruction;     // a builder's gang is on it
        public float BuildProgress;        // 0..10
        public int Till;                   // shop takings not yet handed over
        public Stock Shelf = new();        // stock displayed for sale (shophouse)
        /// <summary>
        /// Indexed by the Good's numeric value; a good past the array end reads as 0 through
        /// PriceOf.
        /// </summary>
        public int[] Prices = new int[4];  // buy prices by Good (0 = not for sale/carried)
        public int SoldToday, TakingsToday;
        public List<string> ShopLog = new();
        /// <summary>
        /// A lot not yet built, or a building with no tenure, can't be used.
        /// </summary>
        public bool Usable => Built && Tenure != Tenure.None;
        public int BuyPrice => Kind == PropertyKind.Lot ? Balance.LotBuyPrice : Balance.ShopBuyPrice;
        /// <summary>
        /// Flat for every shophouse, and only shophouses can be leased.
        /// </summary>
        public int LeaseRent => Balance.ShopLeaseRent;
        public bool CanLease => Kind == PropertyKind.Shophouse;
        public int TenantRent => Kind == PropertyKind.Lot ? Balance.CottageTenantRent : Balance.ShopTenantRent;
        public string KindLabel => Kind switch
        {
            PropertyKind.Lot when !Built => "building lot",
            PropertyKind.Lot => "cottage",
            _ => "shophouse",
        };

        public int PriceOf(Good g) => Prices != null && (int)g < Prices.Length ? Prices[(int)g] : 0;
    }

}
