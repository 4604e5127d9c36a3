/*
 * Defines the kinds of crime, the states a case can be in, and the punishments, ordered from none
 * up to death.
 */
using UnityEngine;

namespace Ancient.Crime
{
    public enum CrimeKind
    {
        Pickpocket, TillTheft, Assault, Robbery, Murder, FalseAccusation,
        Bribery, Conspiracy
    }

    public enum CaseStatus
    {
        Unreported,
        Reported,
        Closed,
        Unsolved,
        NeverReported
    }

    public enum Punishment { None, Fine, LightCane, HeavyStick, PenalLabour, Exile, Death }
}
