/*
 * Bundles a point, a float width, a colour and an integer shape number into one mutable object
 * filled by the constructor.
 */
using System.Drawing;

namespace SynoVel.Providers
{
    public class Shape
    {
        public Point Location;
        public float Width;
        public Color Colour;
        public int ShapeNumber;

        public Shape(Point l, float w, Color c, int s)
        {
            Location = l;
            Width = w;
            Colour = c;
            ShapeNumber = s;
        }
    }
}
