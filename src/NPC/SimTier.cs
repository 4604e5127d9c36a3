/*
 * Names four SimTier levels, from Near through District and City to Region.
 */
using Ancient.Career;
using Ancient.Core;

namespace Ancient.NPC
{
    public enum SimTier { Near, District, City, Region }
}
