/*
 * Names the four seasons, in order from spring to winter.
 */
namespace Ancient.Core
{
    public enum Season { Spring, Summer, Autumn, Winter }
}
