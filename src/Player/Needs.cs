/*
 * Tracks the player's satiety, energy and health on a 0 to 100 scale and moves them forward by
 * elapsed game hours. Tick and Sleep change satiety and energy first, then ApplyHealth turns empty
 * satiety, empty energy or illness into health loss, or restores health when none of these apply
 * and satiety is above 50. Died is raised with a cause when health reaches zero, and every change
 * goes through Clamp.
 */
using System;
using Ancient.Core;

namespace Ancient.Player
{
    // Body needs, 0–100. Health reaching zero kills.
    [Serializable]
    public class Needs
    {
        public float Satiety = 70f;
        public float Energy = 80f;
        public float Health = 100f;

        // Illness drains health until it passes.
        public bool Sick;
        public float SickHoursLeft;

        public bool IsDead => Health <= 0f;
        public bool IsStarving => Satiety <= 0f;
        public bool IsExhausted => Energy <= 0f;

        public event Action<string> Died;

        public void Tick(float hours, Exertion exertion)
        {
            if (hours <= 0f || IsDead)
            {
                return;
            }

            Satiety = Clamp(Satiety - Balance.SatietyLossPerHour * hours);
            // Running and carrying scale energy loss by their Balance multipliers; any other
            // exertion drains at the base rate.
            float drain = exertion switch
            {
                Exertion.Running => Balance.RunEnergyMultiplier,
                Exertion.Carrying => Balance.CarryEnergyMultiplier,
                _ => 1.0f
            };
            Energy = Clamp(Energy - Balance.EnergyLossPerHour * drain * hours);

            ApplyHealth(hours);
        }

        public void Sleep(float hours, float quality)
        {
            if (hours <= 0f || IsDead)
            {
                return;
            }

            // Sleep still burns satiety at a fixed 2.25 per hour, and the energy it restores
            // scales with quality.
            Satiety = Clamp(Satiety - 2.25f * hours);
            Energy = Clamp(Energy + Balance.EnergyGainPerHourSleeping * quality * hours);
            ApplyHealth(hours);
        }

        // Direct harm. Reaching zero ends the life.
        public void Hurt(float amount, string cause)
        {
            if (IsDead || amount <= 0f)
            {
                return;
            }

            Health = Clamp(Health - amount);
            if (IsDead)
            {
                Died?.Invoke(cause);
            }
        }

        // A meal restores satiety.
        public void Eat(float satiety)
        {
            Satiety = Clamp(Satiety + satiety);
        }

        // Toil costs energy, not just satiety.
        public void SpendEnergy(float amount)
        {
            Energy = Clamp(Energy - amount);
        }

        public void FallSick(float hours)
        {
            Sick = true;
            // Taking the larger value means a shorter new illness never cuts an existing one
            // short.
            SickHoursLeft = Math.Max(SickHoursLeft, hours);
        }

        void ApplyHealth(float hours)
        {
            string cause = null;
            float damage = 0f;

            // These checks see this call's satiety and energy changes, and the first condition
            // found names the cause: starvation, then exhaustion, then illness.
            if (IsStarving)
            {
                damage += Balance.StarveHealthLossPerHour;
                cause = "starvation";
            }

            if (IsExhausted)
            {
                damage += Balance.ExhaustedHealthLossPerHour;
                cause ??= "exhaustion";
            }

            if (Sick)
            {
                damage += Balance.SickHealthLossPerHour;
                cause ??= "illness";
                SickHoursLeft -= hours;
                // Example: with 3 hours left, Tick(2) leaves 1; a second Tick(2) takes it to -1
                // and ends the illness, yet both ticks still apply the full illness damage.
                if (SickHoursLeft <= 0f)
                {
                    Sick = false;
                    SickHoursLeft = 0f;
                }
            }

            if (damage > 0f)
            {
                Health = Clamp(Health - damage * hours);
            }
            else if (Satiety > 50f)
            {
                Health = Clamp(Health + Balance.HealthRegenPerHour * hours);
            }

            if (IsDead)
            {
                Died?.Invoke(cause ?? "unknown causes");
            }
        }

        static float Clamp(float v) => v < 0f ? 0f : (v > 100f ? 100f : v);
    }
}
