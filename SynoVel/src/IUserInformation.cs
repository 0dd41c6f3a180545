using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SynoVel
{
    /// <summary>
    /// 签章用户信息接口
    /// </summary>
    [ComVisible(true)]
    [Guid("04C7F485-3A30-441D-A4C8-D0DF6D3E7004")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUserInformation
    {
        /// <summary>
        /// 用户名
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// 单位
        /// </summary>
        string Department { get; }

        /// <summary>
        /// 职务
        /// </summary>
        string Role { get; }

        /// <summary>
        /// 认证机构
        /// </summary>
        string Ca { get; }

        /// <summary>
        /// 具体信息
        /// </summary>
        string Detail { get; }

        /// <summary>
        /// 证书
        /// </summary>
        [ComVisible(false)]
        X509Certificate2 Certificate { get; }
    }
}
