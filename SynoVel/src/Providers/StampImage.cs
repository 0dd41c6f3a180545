/*
 * Holds encoded image bytes that survive serialization and decodes them on demand into a cached
 * Bitmap or Image. The decoded objects are not serialized, so after deserialization they are
 * rebuilt from Bytes on first use.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace SynoVel.Providers
{
    [Serializable]
    [ComVisible(false)]
    public class StampImage
    {
        public byte[] Bytes { get; private set; }

        [NonSerialized]
        private Bitmap _bitmap;

        [NonSerialized]
        private Image _image;

        public StampImage(byte[] bytes)
        {
            Bytes = bytes;
        }

        public Bitmap ToBitmap()
        {
            if (_bitmap != null) return _bitmap;

            if (Bytes == null)
                return null;

            // GDI+ reads the stream for as long as the bitmap lives, so it stays open.
            return _bitmap = new Bitmap(new MemoryStream(Bytes));
        }

        public Image ToImage()
        {
            if (_image != null) return _image;

            if (Bytes == null)
                return null;

            // Decoded separately from ToBitmap, so calling both produces two independent objects
            // over the same bytes.
            return _image = Image.FromStream(new MemoryStream(Bytes));
        }
    }
}
