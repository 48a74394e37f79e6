/*
 * Names the value types. Literal is pinned to 6, so the values 4 and 5 have no name.
 */
namespace MitaVel
{
    public enum DataTypes
    {
        Char = 1,
        Number,
        Date,
        Literal = 6
    }
}
