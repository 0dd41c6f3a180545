/*
 * Rectangle in double coordinates anchored at its left and bottom edges; the internal constructor
 * copies the four values from a CrossSignaturePart.
 */
using System.Runtime.InteropServices;

namespace SynoVel
{
    [ComVisible(false)]
    public class StampRectangle
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        internal StampRectangle() { }

        internal StampRectangle(CrossSignaturePart part)
        {
            Left = part.Left;
            Bottom = part.Bottom;
            Width = part.Width;
            Height = part.Height;
        }
    }
}
