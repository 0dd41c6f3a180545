using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SynoVel.Providers;
using Gallera.Licence;

namespace SynoVel
{
    /// <summary>
    /// 印章提供者接口
    /// </summary>
    [Guid("3B9A1DAC-91DD-440A-AC12-34DB98C57770")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureProvider
    {
        /// <summary>
        /// 批量加载
        /// </summary>
        /// <returns></returns>
        Error LoadAll();

        /// <summary>
        /// 加载印泥和证书
        /// </summary>
        /// <returns></returns>
        Error LoadCertificateAndUserInformation();

        /// <summary>
        /// 是否被加载过数据
        /// </summary>
        bool IsLoaded { get; }

        /// <summary>
        /// 印章图片
        /// </summary>
        [ComVisible(false)]
        StampImage StampImage { get; }

        /// <summary>
        /// 印泥图片的字节数组
        /// </summary>
        /// <returns></returns>
        byte[] FetchBitmapBytes();

        /// <summary>
        /// 数字证书
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary>
        /// 印泥内容对应的用户信息
        /// </summary>
        IUserInformation UserInformation { get; }

        /// <summary>
        /// 对象所在的应用的授权信息
        /// </summary>
        GxLicence Licence { get; }

        /// <summary>
        /// 获取上一次错误码
        /// </summary>
        Error LastError { get; }

        /// <summary>
        /// 获取上一次错误码详细信息
        /// </summary>
        string LastErrorDetail { get; }

        /// <summary>
        /// 数字证书自检
        /// </summary>
        /// <returns></returns>
        Error TriggerValidation();
    }
}
