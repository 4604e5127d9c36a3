using Ancient.Economy;
using Ancient.NPC;

namespace Ancient.Core
{
    /// <summary>
    /// All tuning numbers in one place, so the game can be rebalanced
    /// without hunting through gameplay code.
    /// </summary>
    public static class Balance
    {
        // ----- time -----
        /// <summary>One second of real time = this many in-game minutes.</summary>
        public const float GameMinutesPerRealSecond = 1f;

        // ----- money (qian) -----
        public const int StartCoins = 10;
        public const int DisguisePrice = 20;
        public const int KnifePrice = 25;
        public const int PenalLabourDays = 30;      // verdict survived, penal labour on the works
        public const int ExileDays = 120;

        // ----- food -----
        public const int BunPrice = 2;
        public const float BunSatiety = 25f;
        public const int NoodlePrice = 6;
        public const float NoodleSatiety = 60f;
        public const int InnPrice = 5;
        public const float RoughSleepQuality = 0.6f;
        /// <summary>
        /// This is a probability between 0 and 1, rolled once per night.
        /// </summary>
        public const float RoughSleepSickChance = 0.2f;   // per night
        public const float RoughSleepSickChanceWinter = 0.45f; // per night in winter
        public const int SackPay = 3;
        public const float SackEnergyCost = 4f; // per work trip
        public const int WorkStartHour = 6;
        public const int WorkEndHour = 18;

        public const float CarrySpeedMultiplier = 0.75f;

        // ----- needs rates -----
        public const float SatietyLossPerHour = 4.5f;
        public const float EnergyLossPerHour = 5f;
        public const float EnergyGainPerHourSleeping = 14f;
        public const float StarveHealthLossPerHour = 6f;
        public const float ExhaustedHealthLossPerHour = 2f;
        public const float SickHealthLossPerHour = 1.5f;
        public const float HealthRegenPerHour = 1f;
        public const float RunEnergyMultiplier = 1.8f;
        public const float CarryEnergyMultiplier = 1.5f;

        // ----- countryside and property -----
        public const int CropDays = 24;
        public const int SeedCost = 8;
        public const int CropBaseYield = 12;
        public const float TendEnergy = 8f;
        public const int TendMinutes = 60;
        public const float HarvestEnergy = 12f;
        public const int HarvestMinutes = 120;
        public const int PlotLeaseRent = 45;
        public const int PlotBuyPrice = 240;
        public const int PlotTax = 10;
        public const int ShopLeaseRent = 80;
        public const int ShopBuyPrice = 900;
        public const int ShopTenantRent = 70;
        public const int LotBuyPrice = 200;
        public const int CottageMaterials = 260;
        /// <summary>
        /// The total labour a cottage needs; the build is finished once progress reaches this
        /// value.
        /// </summary>
        public const float CottageWork = 10f;          // worker-days of labour
        /// <summary>
        /// Set against CottageWork, 10 worker-days, as a cottage's total labour.
        /// </summary>
        public const float PlayerBuildRate = 1f;       // worker-days credited when the player labours
        public const float BuildEnergy = 15f;
        public const int BuildMinutes = 180;
        public const int CottageTenantRent = 35;
        public const int PropertyTax = 20;
        /// <summary>
        /// Days of a season count from 1, matching GameClock.DayOfSeason.
        /// </summary>
        public const int TaxDayOfSeason = 14;          // tax falls due on day 14 of each season
        public const int BrokerFee = 10;

        // ----- wage work -----
        public const int WageMin = 4;
        public const int WageMax = 10;
        public const int MaxWorkers = 8;
        public const int UnpaidDaysBeforeQuit = 3;
        public const float TheftChance = 0.25f;        // employee pocketing part of the cash daily
        public const float AuditDetectChance = 0.7f;
        public const int AuditMinutes = 120;

        // ----- porter work -----
        public const int HiredSackPay = 2;
        public const float PorterExtraSackChance = 0.6f;
        public const float PorterTripMeters = 19f;
        public const float PorterTripPauses = 2.7f;
        public const int DockSacksPerDay = 45;
        /// <summary>
        /// Each point of skill adds 0.3 to walking speed, so a skill of 1 gives a
        /// loaded speed of 1.3 and an empty speed of 1.75.
        /// </summary>
        public static float PorterLoadedSpeed(float skill) { return 1f + 0.3f * skill; }
        public static float PorterEmptySpeed(float skill)  { return 1.45f + 0.3f * skill; }
        /// <summary>
        /// One round trip is loaded walk plus empty walk plus pauses. At skill 0 that is 19 +
        /// 19/1.45 + 2.7 ≈ 34.8 minutes, and the result is the hour's 60 minutes divided by it, about 1.72.
        /// </summary>
        public static float PorterSacksPerHour(float skill) {
            float walk = PorterTripMeters / PorterLoadedSpeed(skill) + PorterTripMeters / PorterEmptySpeed(skill) + PorterTripPauses;
            return 60f / walk;
        }

        // ----- shops -----
        public const float RetailMarkup = 1.25f;       // sell price = buy price * markup
        public const float FishRetailMarkup = 1.6f;
        public const int InnFishPerDay = 12;
        public const int ShopOpenHour = 7;
        public const int ShopCloseHour = 19;
        public const int ShopCustomerSlots = 3;
        public const float ShopCustomerChance = 0.3f;  // per slot
        public const float ShopBurglaryChance = 0.05f; // per night
        public const int MindCounterMinutes = 120;

        // ----- market -----
        public const int RiceBasePrice = 20; // per sack
        public const int TeaBasePrice = 60;
        public const int ClothBasePrice = 45;
        public const float MarketSpread = 0.1f;
        public const float MarketEventChance = 0.06f;
        public const int TraderEveryDays = 5;
        public const float TraderDiscount = 0.65f;     // sells cheap
        public const float TraderRicePremium = 1.3f;   // pays dear
        public const int TraderStock = 8;
        public const int TraderRiceWanted = 20;

        // ----- language -----
        public const string OllamaUrl = "http://127.0.0.1:11434";
        public const string OllamaModel = "llama3.2:3b";
        /// <summary>
        /// The longer first timeout covers loading the model on the first request.
        /// </summary>
        public const float LlmTimeoutFirst = 120f;     // includes model load
        public const float LlmTimeout = 30f;

        // ----- introductions -----
        public const int GiftCoins = 10;
        public const float GuarantorAffinity = 30f;

        // ----- learning -----
        public const int PrimerPrice = 25;
        public const int ClassicsPrice = 120;
        public const float SelfStudyGain = 1.5f;
        public const float LessonGain = 3.5f;
        public const int StudyMinutes = 120;
        public const int LessonMinutes = 180;
        public const float StudyEnergy = 10f;
        public const float LessonEnergy = 10f;
        public const int LessonFee = 15;               // per session
        public const int CopyMinLearning = 25;
        public const int CopyBasePay = 6;              // per session
        public const int CopyMinutes = 120;
        public const float CopyEnergy = 8f;

        // ----- the examination and office -----
        public const int ExamFee = 30;
        public const float PrefecturalPass = 62f;
        public const float DepartmentalPass = 80f;
        public const int ExamMinutes = 540;
        public const float ExamEnergy = 30f;
        public const int CapitalTripCost = 150;
        public const int CapitalTripDays = 25;
        public const int RegistrarSalary = 40;
        public const int MagistrateSalary = 90;
        public const int HeavyTaxSkim = 60;
        public const int PromotionMerit = 30;
        public const int PromotionMinDays = 30;
        public const int DutyMinutes = 180;
        public const float DutyEnergy = 10f;
        public const double BribeSuspicionChance = 0.35;
    }
}
