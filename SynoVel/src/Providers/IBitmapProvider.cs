using System.Runtime.InteropServices;

namespace SynoVel.Providers
{
    /// <summary>
    /// 印泥图片提供者
    /// </summary>
    [ComVisible(false)]
    public interface IBitmapProvider : IEnableError
    {
        /// <summary>
        /// 加载印泥
        /// </summary>
        /// <param name="userInformation"></param>
        /// <returns></returns>
        Error Load(IUserInformation userInformation);

        /// <summary>
        /// 印泥图片
        /// </summary>
        StampImage StampImage { get; }
    }
}
