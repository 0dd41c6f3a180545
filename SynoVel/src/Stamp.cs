/*
 * Exposes an internal PdfStamp through IStamp. Every member reads or writes straight through to
 * PdfStamp, so PdfStamp must be assigned before any member is used. TransparentMode and Bitmap are
 * read-only.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using SynoVel.Providers;

namespace SynoVel
{
    public class Stamp : IStamp {
        [ComVisible(false)]
        internal PdfStamp PdfStamp { get; set; }

        public StampType Type
        {
            get { return PdfStamp.Type; }
            set { PdfStamp.Type = value; }
        }

        public int PageNumber
        {
            get { return PdfStamp.PageNumber; }
            set { PdfStamp.PageNumber = value; }
        }

        public int[] PageList
        {
            // ToArray returns a copy, and the setter copies into a new List, so changing either
            // array later leaves the stamp's page list as it was.
            get { return PdfStamp.PageList.ToArray(); }
            set { PdfStamp.PageList = new List<int>(value); }
        }

        public double Left
        {
            get { return PdfStamp.Left; }
            set { PdfStamp.Left = value; }
        }

        public double Bottom
        {
            get { return PdfStamp.Bottom; }
            set { PdfStamp.Bottom = value; }
        }

        public double Width
        {
            get { return PdfStamp.Width; }
            set { PdfStamp.Width = value; }
        }

        public double Height
        {
            get { return PdfStamp.Height; }
            set { PdfStamp.Height = value; }
        }

        public Bitmap Bitmap
        {
            // Converts the StampImage to a new Bitmap on each read.
            get { return PdfStamp.StampImage.ToBitmap(); }
        }

        public StampImage StampImage
        {
            get { return PdfStamp.StampImage; }
            set { PdfStamp.StampImage = value; }
        }

        public byte[] BitmapBytes
        {
            get { return PdfStamp.ImageRawData; }
            set { PdfStamp.ImageRawData = value; }
        }

        public ICrossStampConfigure CrossConfigure
        {
            // On the first read, creates a CrossStampConfig and stores it on PdfStamp. Later reads
            // wrap that same configuration instead of a fresh one.
            get { return (PdfStamp.CrossConfig == null ? (PdfStamp.CrossConfig = new CrossStampConfig()) : PdfStamp.CrossConfig).ToComObject(); }
        }

        public SignatureTransparentMode TransparentMode
        {
            get
            {
                return PdfStamp.TransparentMode;
            }
        }

        public void SetStampRectangles(CrossSignaturePart[] parts) {
            PdfStamp.SetStampRectangles(parts);
        }
    }
}
