/*
 * Lists NPC roles; BookshopCounter passes Bookseller when its till is stolen.
 */
namespace Ancient.NPC
{
    public enum NpcRole
    {
        BunSeller, NoodleCook, Innkeeper, DockForeman, Porter, Farmer, Monk,
        Shopkeeper, Townsfolk, Constable, Teacher, Bookseller, Clerk,
        Magistrate, Ruffian, Banker
    }
}
