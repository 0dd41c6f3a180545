/*
 * Builds a new bitmap in which the near-white seal background is transparent, pixel by pixel; the
 * input bitmap is left unchanged.
 */
using System.Drawing;

namespace LocalWebSocketService
{
    public static class ToolClass
    {
        /// <summary>
        /// 印章图片去白底：近白色像素变为透明。
        /// </summary>
        public static Bitmap MakeTransparent(Bitmap bitmap)
        {
            var result = new Bitmap(bitmap.Width, bitmap.Height);
            for (var x = 0; x < bitmap.Width; x++)
                for (var y = 0; y < bitmap.Height; y++)
                {
                    var c = bitmap.GetPixel(x, y);
                    // All three channels must exceed 200: (210, 220, 205) turns transparent, while
                    // (250, 250, 150) stays.
                    result.SetPixel(x, y, c.R > 200 && c.G > 200 && c.B > 200 ? Color.Transparent : c);
                }
            return result;
        }
    }
}
