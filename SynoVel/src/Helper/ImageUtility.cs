/*
 * Static System.Drawing helpers for stamp images: PNG encoding, resampling to a 300 DPI document
 * resolution, measuring size in points, scaling, trimming transparent borders, making a background
 * colour transparent and slicing an image into pieces. Cut asks CalculateRectangle for each
 * piece's rectangle, which reads an ImageCutConfigure: piece 0 takes FirstPercent of the width or
 * height at one edge, and the remainder is shared evenly among the other pieces, each at least
 * MinPixel across. The Bitmap-returning helpers allocate new bitmaps and leave their input
 * unchanged, and the per-pixel loops use GetPixel and SetPixel, so their cost grows with image
 * area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SynoVel.Helper
{
    [ComVisible(false)]
    public static class ImageUtility
    {
        /// <summary>
        /// Divisor used by PixelToPoints to turn inches into points.
        /// </summary>
        public const int PointsPerInch = 72;
        public const float DocumentResolution = 300;
        public static byte[] ToBitmapBytes(Image image)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Encodes as PNG whatever the method name says, which keeps the alpha channel.
                image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                return memoryStream.ToArray();
            }
        }

        public static double PixelToPoints(double pixel, double dpi)
        {
            // Pixels divided by dpi give inches, times 72 gives points: 150 pixels at 300 dpi is
            // 72 * 150 / 300 = 36 points.
            return PointsPerInch * pixel / dpi;
        }

        public static Bitmap ToDocumentBitmap(Bitmap bitmap)
        {
            // Pixel size is rescaled so the physical size stays the same: 200 pixels wide at 96
            // dpi becomes 200 * 300 / 96 = 625 pixels, with the cast truncating any fraction.
            var documentBitmap = new Bitmap((int)(bitmap.Width * DocumentResolution / bitmap.HorizontalResolution), (int)(bitmap.Height * DocumentResolution / bitmap.VerticalResolution));
            documentBitmap.SetResolution(DocumentResolution, DocumentResolution);
            using (var graphics = Graphics.FromImage(documentBitmap))
            {
                graphics.DrawImage(bitmap, new Rectangle(0, 0, documentBitmap.Width, documentBitmap.Height), new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);
            }
            return documentBitmap;
        }

        public static Bitmap CopyBitmap(Bitmap bitmap)
        {
            // Same pixel size and resolution as the source; Bitmap(int, int) yields a 32bpp ARGB
            // surface, so transparency is kept.
            var documentBitmap = new Bitmap(bitmap.Width, bitmap.Height);
            documentBitmap.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
            using (var graphics = Graphics.FromImage(documentBitmap))
            {
                graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);
            }
            return documentBitmap;
        }

        public static void GetImageSizeInPoints(out double width, out double height, Image image)
        {
            var unit = GraphicsUnit.Point;
            // GetBounds overwrites unit with the unit its bounds are given in, so the requested
            // Point is only a starting value; bitmaps usually report Pixel.
            var bounds = image.GetBounds(ref unit);
            switch (unit)
            {
                case GraphicsUnit.Point:
                    width = bounds.Width;
                    height = bounds.Height;
                    break;
                case GraphicsUnit.Pixel:
                    // Pixel bounds are converted per axis using that axis's resolution.
                    width = PixelToPoints(bounds.Width, image.HorizontalResolution);
                    height = PixelToPoints(bounds.Height, image.VerticalResolution);
                    break;
                // Any other unit, such as Inch or Millimeter, throws.
                default:
                    throw new Exception($"不支持的分辨率类型[{unit}]，请联系客服升级新版本");
            }
        }

        public static Bitmap Scale(Bitmap originalBitmap, double scaleRate)
        {
            // Uniform scaling uses the same rate on both axes.
            return Scale(originalBitmap, scaleRate, scaleRate);
        }

        public static Bitmap Scale(Bitmap originalBitmap, double horizonScaleRate, double verticalScaleRate)
        {
            // Sizes are truncated, so a rate small enough to give zero width or height makes the
            // Bitmap constructor throw.
            var scaledBitmap = new Bitmap((int)(originalBitmap.Width * horizonScaleRate), (int)(originalBitmap.Height * verticalScaleRate));
            using (var graphics = Graphics.FromImage(scaledBitmap))
            {
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(originalBitmap, 0, 0, scaledBitmap.Width, scaledBitmap.Height);
            }
            return scaledBitmap;
        }

        public static Bitmap CutEdge(Bitmap orignalBitmap)
        {
            // Bounds start inverted so the first visible pixel found sets all four of them.
            int maxX = 0;
            int maxY = 0;
            int minX = orignalBitmap.Width - 1;
            int minY = orignalBitmap.Height - 1;
            for (int width = 0; width < orignalBitmap.Width; width++)
            {
                for (int height = 0; height < orignalBitmap.Height; height++)
                {
                    var pixelColor = orignalBitmap.GetPixel(width, height);
                    // Any pixel with alpha above zero counts as content.
                    if (pixelColor.A > 0)
                    {
                        maxX = width > maxX ? width : maxX;
                        maxY = height > maxY ? height : maxY;
                        minX = width < minX ? width : minX;
                        minY = height < minY ? height : minY;
                    }
                }
            }

            // With no visible pixel the bounds stay inverted: for a 100x100 image maxX is 0 and
            // minX is 99, giving a width of -98, which the check below turns into null.
            int resultWidth = maxX - minX + 1;
            int resultHeight = maxY - minY + 1;
            // Null only when both sides are under 20 pixels; a 10x300 result is still returned.
            if (resultWidth < 20 && resultHeight < 20)
                return null;
            var resultBitmap = new Bitmap(resultWidth, resultHeight);
            // The trimmed bitmap is marked 300 DPI whatever the source resolution was.
            resultBitmap.SetResolution(DocumentResolution, DocumentResolution);
            for (var index = 0; index < resultWidth; index++)
            {
                for (var index2 = 0; index2 < resultHeight; index2++)
                {
                    // Each target pixel reads from the source shifted by the trimmed top-left
                    // corner.
                    resultBitmap.SetPixel(index, index2, orignalBitmap.GetPixel(index + minX, index2 + minY));
                }
            }
            return resultBitmap;
        }

        public static Bitmap TransparentBackground(Bitmap bitmap, Color backgroundColor, int colorRange)
        {
            // Works on a copy, so the caller's bitmap keeps its background.
            var result = new Bitmap(bitmap);
            for (var width = 0; width < result.Width; width++)
            {
                for (var height = 0; height < result.Height; height++)
                {
                    if (IsInColorRange(result.GetPixel(width, height), backgroundColor, colorRange))
                        result.SetPixel(width, height, Color.Transparent);
                }
            }
            return result;
        }

        private static bool IsInColorRange(Color colorToTest, Color baseColor, int colorRange)
        {
            // All four channels must lie strictly inside the range: against white with range 10,
            // each channel must be 246 to 255; range 1 matches only the exact colour, and range 0
            // never matches.
            return colorToTest.R > (baseColor.R - colorRange) && colorToTest.R < (baseColor.R + colorRange) &&
                   colorToTest.G > (baseColor.G - colorRange) && colorToTest.G < (baseColor.G + colorRange) &&
                   colorToTest.B > (baseColor.B - colorRange) && colorToTest.B < (baseColor.B + colorRange) &&
                   colorToTest.A > (baseColor.A - colorRange) && colorToTest.A < (baseColor.A + colorRange);
        }

        /// <summary>
        /// Returns imageCount new bitmaps, one per rectangle from CalculateRectangle; the caller
        /// owns and disposes them.
        /// </summary>
        public static Bitmap[] Cut(Image image, int imageCount, ImageCutConfigure configure)
        {
            // The working copy is disposed when Cut returns; the pieces are separate bitmaps
            // copied pixel by pixel.
            using var originalBitmap = new Bitmap(image);
            var bitmapArray = new Bitmap[imageCount];
            for (var index = 0; index < imageCount; index++)
            {
                var rectangle = CalculateRectangle(originalBitmap, index, imageCount, configure);
                var bitmap = new Bitmap(rectangle.Width, rectangle.Height);
                for (var width = 0; width < rectangle.Width; width++)
                {
                    for (var height = 0; height < rectangle.Height; height++)
                    {
                        // A piece widened to MinPixel can reach past the source edge; those pixels
                        // are left transparent.
                        if (width + rectangle.X < originalBitmap.Width && height + rectangle.Y < originalBitmap.Height)
                            bitmap.SetPixel(width, height, originalBitmap.GetPixel(width + rectangle.X, height + rectangle.Y));
                        else
                            bitmap.SetPixel(width, height, Color.Transparent);
                    }
                }
                bitmapArray[index] = bitmap;
            }
            return bitmapArray;
        }

        /// <summary>
        /// Piece 0 is the FirstPercent slice at the named edge; pieces 1 to imageCount-1 share the
        /// rest evenly, moving away from that edge, and the last one always ends at the far edge.
        /// </summary>
        public static Rectangle CalculateRectangle(Bitmap originalBitmap, int index, int imageCount, ImageCutConfigure configure)
        {
            switch (configure.CutMode)
            {
                case ImageCutMode.LeftFirst:
                    {
                        // Example: width 1000, FirstPercent 0.4 and 4 pieces give firstWidth 400
                        // and calculateWidth 600, so the pieces span 0-400, 400-600, 600-800 and
                        // 800-1000.
                        var firstWidth = (int)(configure.FirstPercent * originalBitmap.Width);
                        var calculateWidth = originalBitmap.Width - firstWidth;
                        var height = originalBitmap.Height;
                        var y = 0;
                        if (index == 0)
                        {
                            var x = 0;
                            var width = firstWidth;
                            return new Rectangle(x, y, width, height);
                        }
                        else
                        {
                            var localX1 = (int)((index - 1) / (double)(imageCount - 1) * calculateWidth) + firstWidth;
                            // The last piece runs to the right edge, absorbing rounding left over
                            // from the int casts.
                            var localX2 = index + 1 == imageCount ? originalBitmap.Width : (int)(index / (double)(imageCount - 1) * calculateWidth) + firstWidth;
                            var localWidth = localX2 - localX1;
                            // A piece narrower than MinPixel is widened to the right, possibly
                            // past the image edge.
                            var width = localWidth > configure.MinPixel ? localWidth : configure.MinPixel;
                            return new Rectangle(localX1, y, width, height);
                        }
                    }
                case ImageCutMode.TopFirst:
                    {
                        // Same split as LeftFirst, along the height and from the top.
                        var firstHeight = (int)(configure.FirstPercent * originalBitmap.Height);
                        var calculateHeight = originalBitmap.Height - firstHeight;
                        var width = originalBitmap.Width;
                        var x = 0;
                        if (index == 0)
                        {
                            var y = 0;
                            var height = firstHeight;
                            return new Rectangle(x, y, width, height);
                        }
                        else
                        {
                            var localY1 = (int)((index - 1) / (double)(imageCount - 1) * calculateHeight) + firstHeight;
                            var localY2 = index + 1 == imageCount ? originalBitmap.Height : (int)(index / (double)(imageCount - 1) * calculateHeight) + firstHeight;
                            var localHeight = localY2 - localY1;
                            var height = localHeight > configure.MinPixel ? localHeight : configure.MinPixel;
                            return new Rectangle(x, localY1, width, height);
                        }
                    }
                case ImageCutMode.RightFirst:
                    {
                        // Example: width 1000, FirstPercent 0.4 and 4 pieces: piece 0 spans
                        // 600-1000, then 400-600, 200-400 and 0-200, moving leftwards.
                        var firstWidth = (int)(configure.FirstPercent * originalBitmap.Width);
                        var calculateWidth = originalBitmap.Width - firstWidth;
                        var height = originalBitmap.Height;
                        var y = 0;
                        if (index == 0)
                        {
                            var x = originalBitmap.Width - firstWidth;
                            var width = firstWidth;
                            return new Rectangle(x, y, width, height);
                        }
                        else
                        {
                            // The last piece starts at x = 0 so it covers what rounding left at
                            // the left edge.
                            var localX1 = index + 1 == imageCount ? 0 : calculateWidth - (int)(index / (double)(imageCount - 1) * calculateWidth);
                            var localX2 = calculateWidth - (int)((index - 1) / (double)(imageCount - 1) * calculateWidth);
                            var localWidth = localX2 - localX1;
                            var width = localWidth > configure.MinPixel ? localWidth : configure.MinPixel;
                            return new Rectangle(localX1, y, width, height);
                        }
                    }
                case ImageCutMode.BottomFirst:
                    {
                        // Mirrors RightFirst along the height: piece 0 is the bottom slice and
                        // later pieces move upwards.
                        var firstHeight = (int)(configure.FirstPercent * originalBitmap.Height);
                        var calculateHeight = originalBitmap.Height - firstHeight;
                        var width = originalBitmap.Width;
                        var x = 0;
                        if (index == 0)
                        {
                            var y = originalBitmap.Height - firstHeight;
                            var height = firstHeight;
                            return new Rectangle(x, y, width, height);
                        }
                        else
                        {
                            var localY1 = index + 1 == imageCount ? 0 : calculateHeight - (int)(index / (double)(imageCount - 1) * calculateHeight);
                            var localY2 = calculateHeight - (int)((index - 1) / (double)(imageCount - 1) * calculateHeight);
                            var localHeight = localY2 - localY1;
                            var height = localHeight > configure.MinPixel ? localHeight : configure.MinPixel;
                            return new Rectangle(x, localY1, width, height);
                        }
                    }
                // Any other CutMode throws a plain Exception with no message.
                default:
                    throw new Exception();
            }
        }
    }
}
