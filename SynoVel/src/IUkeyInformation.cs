using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SynoVel
{
    /// <summary>
    /// Ukey信息获取
    /// </summary>
    [Guid("0C2FFF16-F62D-4430-BEF7-8086BC8E8F3E")]
    [ComVisible(false)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUkeyInformation
    {
        /// <summary>
        /// 批量加载
        /// </summary>
        Error LoadAll();

        /// <summary>
        /// 数字证书字节数据
        /// </summary>
        byte[] CertificateBytes { get; }

        /// <summary>
        /// 印泥字节数据
        /// </summary>
        byte[] BitmapBytes { get; }

        /// <summary>
        /// 数字证书
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary>
        /// 印泥图片
        /// </summary>
        Bitmap Bitmap { get; }

        /// <summary>
        /// 用户信息
        /// </summary>
        IUserInformation UserInformation { get; }

        /// <summary>
        /// 获取上一次错误码
        /// </summary>
        Error LastError { get; }

        /// <summary>
        /// 获取上一次错误码详细信息
        /// </summary>
        string LastErrorDetail { get; }
    }
}
