using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 签章服务接口
    /// </summary>
    [ComVisible(true)]
    [Guid("20875FC0-24F4-4E40-96DB-ED940EB4B15A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISigner
    {
        /// <summary>
        /// 用于签名的印章提供者
        /// </summary>
        ISignatureProvider SignatureProvider { get; set; }

        /// <summary>
        /// 对帐章字节中的内容使用印章提供者中的印泥和证书进行签章
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="signatureNumber"></param>
        /// <returns></returns>
        ISignature Sign(byte[] bytes, int signatureNumber);

        /// <summary>
        /// 计算Hash值
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        byte[] ComputeHash(byte[] data);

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
