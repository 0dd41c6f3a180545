/*
 * Four int edges at fixed byte offsets 0, 4, 8 and 12 form a 16-byte block in Left, Top, Right,
 * Bottom order, passed by ref to the HWControl.dll imports.
 */
using System.Runtime.InteropServices;

namespace SynoVel.Helper
{
    /// <summary>
    /// 矩形
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Rect
    {
        [FieldOffset(0)] public int Left;
        [FieldOffset(4)] public int Top;
        [FieldOffset(8)] public int Right;
        [FieldOffset(12)] public int Bottom;
    }
}
