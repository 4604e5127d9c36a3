using System;

namespace Ancient.Economy
{
    // ------------------------------------------------------------------
    // A field plot: who holds it, what is growing on it and how well it
    // has been tended.
    // ------------------------------------------------------------------

    [Serializable]
    public class FieldPlot
    {
        public int Index;
        public string Name;
        public string Landlord;           // who leases or sells it; kept after you buy
        public Tenure Tenure;
        public CropStage Stage;
        public int DaysGrown, DaysTended;
        public bool TendedToday;

        public float GrowthFraction => Stage switch
        {
            CropStage.Ripe => 1f,
            CropStage.Growing => Math.Min(1f, DaysGrown / 24f),
            _ => 0f,
        };

        /// <summary>
        /// At least one day is passed so a fresh plot doesn't divide by zero.
        /// </summary>
        public int ExpectedYield => Estate.YieldFor(DaysTended, Math.Max(DaysGrown, 1));
    }
}
