using System.Security.Cryptography.X509Certificates;
using Gallera.Licence;

namespace SynoVel.Providers
{
    /// <summary>
    /// 数字证书提供者
    /// </summary>
    public interface ICertificateProvider : IEnableError
    {
        /// <summary>
        /// 加载证书
        /// </summary>
        /// <returns></returns>
        Error Load();

        /// <summary>
        /// 数字证书
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary>
        /// 印泥提供者中的授权信息
        /// </summary>
        GxLicence Licence { get; }

        /// <summary>
        /// 数字证书自检
        /// </summary>
        /// <returns></returns>
        Error TriggerValidation();
    }
}
