using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace SynoVel.Tsa
{
    /// <summary>
    /// Gx时间服务接口
    /// </summary>
    [Guid("A66EBB05-2A4E-4325-A89D-018FB57234D8")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITsa : IEnableError
    {
        /// <summary>
        /// 加载
        /// </summary>
        Error Load(byte[] bytes);

        /// <summary>
        /// 验证文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        Error Verify(string filename);

        /// <summary>
        /// Tsa内的SerialNumber
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Tsa的签名
        /// </summary>
        string Signature { get; }

        /// <summary>
        /// 签名时间
        /// </summary>
        string SignDateTime { get; }

        /// <summary>
        /// Hash算法的标识
        /// </summary>
        string HashAlgorithm { get; }

        /// <summary>
        /// Tsa签发的Hash值
        /// </summary>
        string Hash { get; }

        /// <summary>
        /// Tsa服务器证书信息
        /// </summary>
        string CertificateBase64 { get; }

        /// <summary>
        /// 操作用证书
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary>
        /// 数字证书的信息
        /// </summary>
        /// <param name="infoType"></param>
        /// <param name="oid"></param>
        /// <returns></returns>
        string GetCertInfo(long infoType, string oid);
    }
}
