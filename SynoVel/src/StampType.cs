using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 印章类型
    /// </summary>
    [ComVisible(true)]
    public enum StampType
    {
        /// <summary>
        /// 普通印章
        /// </summary>
        Single,

        /// <summary>
        /// 复制印章
        /// </summary>
        Multi,

        /// <summary>
        /// 骑缝章
        /// </summary>
        Cross
    }
}
