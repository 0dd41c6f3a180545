using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// Ukey是否可用接口
    /// </summary>
    [ComVisible(true)]
    [Guid("0E3BCFB9-FA2E-43A1-B680-8B6EFA5A4713")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUkeyChecker
    {
        /// <summary>
        /// 检查Ukey是否可用
        /// </summary>
        bool IsUkeyAvailable();
    }
}
