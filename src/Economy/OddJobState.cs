using System;
using Ancient.Core;

namespace Ancient.Economy
{
    /// <summary>The state for the odd jobs, kept on the estate.</summary>
    public partial class OddJobState
    {
        public bool RiceSalePending;
        public int Dag;
        public int SleepForecast;
        public int BucketsCarried, FiresFought, SacksCarried;
        public int PendingWage;
        public int DeclinedWage;
    }
}
