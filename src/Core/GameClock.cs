using System;
using UnityEngine;

namespace Ancient.Core
{
    /// <summary>
    /// In-game calendar: an era name, a 120-day year of four thirty-day seasons,
    /// and the day told in the twelve double-hours (shichen).
    /// </summary>
    [Serializable]
    public class GameClock
    {
        public const int MinutesPerDay = 1440;
        /// <summary>Days in one season.</summary>
        public const int DaysPerSeason = 30;
        public const int DaysPerYear = 120;
        public const string EraName = "Yuanfeng";
        public const int EraStartYear = 1078;
        public double TotalMinutes;

        public event Action<long> HourPassed;
        public event Action<int> DayPassed;

        public GameClock(double startMinutes = 6 * 60) { TotalMinutes = startMinutes; }

        /// <summary>
        /// The clock holds only TotalMinutes as a double; day, hour, season and year are all
        /// derived from it, so setting it directly moves the whole calendar.
        /// </summary>
        public int DayIndex { get { return (int)(TotalMinutes / MinutesPerDay); } }
        public double MinuteOfDay { get { return TotalMinutes - DayIndex * (double)MinutesPerDay; } }
        public int Hour { get { return (int)(MinuteOfDay / 60); } }
        public int Minute { get { return (int)(MinuteOfDay % 60); } }
        public float HourFloat { get { return (float)(MinuteOfDay / 60); } }
        /// <summary>
        /// Years and days of the season count from 1, while DayIndex counts from 0.
        /// </summary>
        public int Year { get { return DayIndex / DaysPerYear + 1; } }
        /// <summary>
        /// This maps days 0–29 of the year to season 0, days 30–59 to season 1, and so on, so it
        /// relies on the Season enum having values 0 to 3 in year order.
        /// </summary>
        public Season Season { get { return (Season)((DayIndex % DaysPerYear) / DaysPerSeason); } }
        public int DayOfSeason { get { return DayIndex % DaysPerSeason + 1; } }
        /// <summary>
        /// Night runs from 19:00 up to, but not including, 05:00.
        /// </summary>
        public bool IsNight { get { return Hour >= 19 || Hour < 5; } }

        /// <summary>Moves time forward, raising HourPassed and DayPassed for each boundary crossed.</summary>
        public void Advance(double minutes)
        {
            if (minutes <= 0) return;
            // Hours are counted as absolute hours since time zero, so a long advance raises one
            // event per crossed hour, for example 130 minutes from 05:50 raises hours 6, 7 and 8.
            long prevHour = (long)(TotalMinutes / 60);
            int prevDay = DayIndex;
            TotalMinutes += minutes;
            long hourNow = (long)(TotalMinutes / 60);
            for (long h = prevHour + 1; h <= hourNow; h++) HourPassed?.Invoke(h);
            for (int d = prevDay + 1; d <= DayIndex; d++) DayPassed?.Invoke(d);
        }

        /// <summary>Minutes until the next time the clock reads the given hour.</summary>
        public double MinutesUntil(int hour)
        {
            double m = hour * 60.0 - MinuteOfDay;
            // A target equal to the current time gives a full day rather than zero.
            if (m <= 0) m += MinutesPerDay;
            return m;
        }

        /// <summary>12 shichen, Zi/Chou => Yin/Mao => Chen/Si => Wu/Wei => Shen/You => Xu/Hai, starting hour 23.</summary>
        public static string ShichenName(int hour)
        {
            string[] sc = { "Zi", "Chou", "Yin", "Mao", "Chen", "Si", "Wu", "Wei", "Shen", "You", "Xu", "Hai" };
            // Shifting by one hour makes 23:00 and 00:00 both map to Zi; for example, hour 23
            // gives (0)/2 = 0, and hour 1 gives 2/2 = 1, which is Chou.
            return sc[((hour + 1) % 24) / 2];
        }

        public string DateLabel
        {
            get
            {
                return EraName + " " + Year + ", " + Season + " day " + DayOfSeason;
            }
        }

        public string TimeLabel { get { return "Hour of " + ShichenName(Hour) + " (" + Hour.ToString("00") + ":" + Minute.ToString("00") + ")"; } }
    }

    /// <summary>Running life-stats for the end-of-life stats screen.</summary>
    [Serializable]
    public class LifeStats
    {
        public int SacksCarried;
    }
}
