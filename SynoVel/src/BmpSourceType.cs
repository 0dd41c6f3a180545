/*
 * Internal enum with the two values Gx and Ca; it carries no behaviour of its own.
 */
namespace SynoVel
{
    internal enum BmpSourceType
    {
        Gx,
        Ca
    }
}
