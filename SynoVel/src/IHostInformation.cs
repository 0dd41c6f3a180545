using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 软件盘主机信息
    /// </summary>
    [ComVisible(true)]
    [Guid("C2712701-BDDD-4BA2-A83A-975C2A35D2A2")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IHostInformation
    {
        /// <summary>
        /// 主机名
        /// </summary>
        string HostName { get; }

        /// <summary>
        /// Cpu序列号列表
        /// </summary>
        string[] CpuIds { get; }

        /// <summary>
        /// 主板序列号
        /// </summary>
        string MainBoardId { get; }

        /// <summary>
        /// 磁盘序列号列表
        /// </summary>
        string[] DiskIds { get; }
    }
}
