using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 签章提供者工厂接口
    /// </summary>
    [ComVisible(true)]
    [Guid("0DA37874-25FD-4DD5-8E48-B087571059AE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureProviderFactory
    {
        /// <summary>
        /// 通过签章数据提供技术名称创建签章提供者
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        ISignatureProvider CreateProvider(string type);

        /// <summary>
        /// 创建签章提供者
        /// </summary>
        /// <param name="bitmapSourceType">印泥数据提供者</param>
        /// <param name="certificateSourceType">数字证书提供者</param>
        /// <returns></returns>
        ISignatureProvider CreateProvider(string bitmapSourceType, string certificateSourceType);

        /// <summary>
        /// 设置产品Key
        /// </summary>
        /// <param name="productKey"></param>
        void SetProductKey(string productKey);
    }
}
