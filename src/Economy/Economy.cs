/*
 * Defines the kinds of property and what a property is used for.
 */
using Ancient.NPC;
using Ancient.World;

namespace Ancient.Economy
{
    public enum PropertyKind { Shophouse, Lot }
    public enum PropertyUse { Vacant, Home, Shop, RentedOut }
}
