/*
 * Enumerations for land and property tenure, the stage of a field's crop, and the goods the market
 * and stores count.
 */
using System;
using Ancient.Core;
using Ancient.NPC;
using Math = System.Math;

namespace Ancient.Economy
{
    public enum Tenure { None, Leased, Owned }

    public enum CropStage { Fallow, Growing, Ripe, Withered }

    public enum Good { Rice, Tea, Cloth, Fish, Fertilizer }
}
