using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 骑缝章配置
    /// </summary>
    [Guid("09D5264E-D5EC-4074-AC75-B3755815BF08")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICrossStampConfigure
    {
        /// <summary>
        /// 模式
        /// </summary>
        CrossSignMode Mode { get; set; }

        /// <summary>
        /// 左侧或底部偏移百分比
        /// </summary>
        /// <remarks>
        /// 当Mode为Left和Right时，为左侧偏移量
        /// 当Mode为Top和Bottom时，为底部偏移量
        /// </remarks>
        double XPercent { get; set; }

        /// <summary>
        /// 右侧或顶部偏移百分比
        /// </summary>
        double YPercent { get; set; }

        /// <summary>
        /// 第一对矩形大小百分比
        /// </summary>
        double FirstPercent { get; set; }
    }
}
