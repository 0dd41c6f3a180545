using System.IO;
using System.Runtime.InteropServices;
using Gallera.Licence;

namespace SynoVel.Providers
{
    /// <summary>
    /// 时间源接口
    /// </summary>
    [ComVisible(false)]
    public interface IDateTimeProvider : IEnableError
    {
        /// <summary>
        /// 加载
        /// </summary>
        /// <param name="pdfSigner"></param>
        /// <returns></returns>
        Error Load(IPdfSigner pdfSigner);

        /// <summary>
        /// 验证文件与时间戳是否符合
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        Error Verify(string filename, byte[] timestamp);

        /// <summary>
        /// 验证文件与时间戳是否符合
        /// </summary>
        /// <param name="ms"></param>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        Error Verify(Stream ms, byte[] timestamp);

        /// <summary>
        /// 数据类型
        /// </summary>
        DateTimeType Type { get; }

        /// <summary>
        ///  时间源并非直接的时间戳，而是附加了额外信息的结构，因此不能简单地返回DateTime，而是应该用一个类对应特定的时间源来保存时间
        /// </summary>
        DateTimeValue Value { get; set; }

        /// <summary>
        /// 配置文件
        /// </summary>
        Configuration.IConfiguration Configuration { get; set; }

        /// <summary>
        /// 时间戳的授权信息
        /// </summary>
        GxLicence Licence { get; set; }
    }
}
