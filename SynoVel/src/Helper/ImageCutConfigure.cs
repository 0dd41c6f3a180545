/*
 * Settings read by ImageUtility.CalculateRectangle: cut direction, the first piece's share, and
 * the minimum piece size in pixels.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SynoVel;

namespace SynoVel.Helper
{
    [ComVisible(false)]
    public class ImageCutConfigure
    {
        public ImageCutMode CutMode { get; set; }
        public double FirstPercent { get; set; }
        public int MinPixel { get; set; }
    }
}
