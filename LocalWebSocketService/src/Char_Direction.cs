/*
 * Names four directions, fixed to integer values zero through three.
 */
namespace LocalWebSocketService
{
    public enum Char_Direction
    {
        Center = 0,
        OutSide = 1,
        ClockWise = 2,
        AntiClockWise = 3,
    }
}
