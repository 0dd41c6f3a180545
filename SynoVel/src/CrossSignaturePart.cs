/*
 * Holds one bitmap and the four values (left, bottom, width, height) that place it, with no
 * behaviour of its own.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace SynoVel
{
    [ComVisible(false)]
    public class CrossSignaturePart
    {
        public Bitmap BitmapToDraw { get; set; }
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
