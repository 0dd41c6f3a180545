/*
 * Public enum of four cut-order values, excluded from COM, with no logic attached.
 */
using System.Runtime.InteropServices;

namespace SynoVel.Helper
{
    [ComVisible(false)]
    public enum ImageCutMode
    {
        TopFirst,
        LeftFirst,
        BottomFirst,
        RightFirst
    }
}
