using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SynoVel.Providers;
using SynoVel.Tsa;

namespace SynoVel
{
    /// <summary>
    /// PDF签章信息接口
    /// </summary>
    [ComVisible(true)]
    [Guid("790AA7CC-4C70-4C04-8874-9AC7CD9755A2")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignature
    {
        /// <summary>
        /// 章次序
        /// </summary>
        int Number { get; }

        /// <summary>
        /// 签名状态
        /// </summary>
        SignatureState Validation { get; }

        /// <summary>
        /// 被上章的签名状态
        /// </summary>
        SignatureState ValidationByParent { get; }

        /// <summary>
        /// 数字证书字节数组
        /// </summary>
        byte[] CertificateRawBytes { get; }

        /// <summary>
        /// 获取Base64编码的数字证书的字节数组
        /// </summary>
        byte[] ConstructCertificateBase64Bytes();

        /// <summary>
        /// 获取Base64编码的数字证书的字符串
        /// </summary>
        string ConstructCertificateBase64String();

        /// <summary>
        /// 签名时间
        /// </summary>
        DateTime SignDateTime { get; }

        /// <summary>
        /// 用户信息
        /// </summary>
        IUserInformation UserInformation { get; }

        /// <summary>
        /// 印章信息
        /// </summary>
        IStamp Stamp { get; }

        /// <summary>
        /// 数字证书
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary>
        /// 数字证书的信息
        /// </summary>
        /// <param name="infoType"></param>
        /// <param name="oid"></param>
        /// <returns></returns>
        string GetCertInfo(long infoType, string oid);

        /// <summary>
        /// 数字证书的扩展域信息
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        byte[] GetCertExtension(string oid);

        /// <summary>
        /// 当前主机的信息
        /// </summary>
        IHostInformation HostInformation { get; }

        /// <summary>
        /// 所依赖的章次序信息
        /// </summary>
        int ParentSignatureNumber { get; }

        /// <summary>
        /// 加载章（字节数组）
        /// </summary>
        Error Load(byte[] bytes);

        /// <summary>
        /// 保存章（字节数据）
        /// </summary>
        byte[] Save();

        /// <summary>
        /// 验证数据流
        /// </summary>
        /// <param name="s"></param>
        void VerifyStream(Stream s);

        /// <summary>
        /// 是否可以删除
        /// </summary>
        bool CanDelete { get; }

        /// <summary>
        /// 章的时间类型
        /// </summary>
        DateTimeType DateTimeType { get; }

        /// <summary>
        /// 时间戳
        /// </summary>
        byte[] RawTimestamp { get; }

        /// <summary>
        /// Tsa服务
        /// </summary>
        /// <remarks>
        /// 这里仅指gxtsa，gtsa不支持本方法
        /// </remarks>
        ITsa Tsa { get; }

        /// <summary>
        /// 签章类型
        /// </summary>
        SignatureType Type { get; }

        /// <summary>
        /// 父章
        /// </summary>
        ISignature Parent { get; }

        /// <summary>
        /// 此签章是否在编辑模式下被抛出
        /// </summary>
        bool IsDrawed { get; }
    }
}
