using System.Runtime.InteropServices;

namespace SynoVel.Providers
{
    /// <summary>
    /// 提供器工厂接口
    /// </summary>
    [ComVisible(false)]
    public interface IProvidersFactory : IEnableError
    {
        /// <summary>
        /// 创建印泥图片获取器
        /// </summary>
        IBitmapProvider CreateBitmapProvider(string name);

        /// <summary>
        /// 创建数字证书获取器
        /// </summary>
        ICertificateProvider CreateCertificateProvider(string name);

        /// <summary>
        /// 创建印章Provider
        /// </summary>
        /// <param name="bitmapProvider"></param>
        /// <param name="certificateProvider"></param>
        /// <returns></returns>
        ISignatureProvider CreateSignatureProvider(IBitmapProvider bitmapProvider,
            ICertificateProvider certificateProvider);

        /// <summary>
        /// 创建时间源提供者
        /// </summary>
        /// <returns></returns>
        IDateTimeProvider CreateDateTimeProvider(string name);
    }
}
