using System.Drawing;
using System.Runtime.InteropServices;
using SynoVel.Providers;

namespace SynoVel
{
    /// <summary>
    /// 印章接口
    /// </summary>
    [ComVisible(true)]
    [Guid("4E3682A9-0828-42FE-BB3F-15402867B700")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IStamp
    {
        /// <summary>
        /// 印章类型
        /// </summary>
        StampType Type { get; set; }

        /// <summary>
        /// 签章页码
        /// </summary>
        int PageNumber { get; set; }

        /// <summary>
        /// 印章编辑中，如果此章有更新，应当移动到的页码集。页码从1开始。
        /// </summary>
        int[] PageList { get; set; }

        /// <summary>
        /// 签章位置（PDF坐标系）
        /// </summary>
        double Left { get; set; }

        /// <summary>
        /// Lower edge in PDF coordinates; with Left this anchors the stamp.
        /// </summary>
        double Bottom { get; set; }

        /// <summary>
        /// Width and Height are in the same PDF units as Left and Bottom.
        /// </summary>
        double Width { get; set; }

        double Height { get; set; }

        /// <summary>
        /// 可用于签章的印泥图片
        /// </summary>
        [ComVisible(false)]
        Bitmap Bitmap { get; }

        /// <summary>
        /// 印章内部的印章相关图片
        /// </summary>
        [ComVisible(false)]
        StampImage StampImage { get; set; }

        /// <summary>
        /// 印泥原始图像
        /// </summary>
        byte[] BitmapBytes { get; set; }

        /// <summary>
        /// 骑缝章配置
        /// </summary>
        ICrossStampConfigure CrossConfigure { get; }

        /// <summary>
        /// 章的透明模式
        /// </summary>
        SignatureTransparentMode TransparentMode { get; }

        /// <summary>
        /// 设置矩形集
        /// </summary>
        /// <param name="parts"></param>
        [ComVisible(false)]
        void SetStampRectangles(CrossSignaturePart[] parts);
    }
}
