using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 返回错误信息接口
    /// </summary>
    [ComVisible(true)]
    [Guid("A7448F18-75F5-406A-9B3D-E001B32AECAA")]
    public interface IEnableError
    {
        /// <summary>
        /// 取得上一次操作返回的错误码
        /// </summary>
        Error LastError { get; }

        /// <summary>
        /// 取得上一次操作返回的错误码的详细描述
        /// </summary>
        string LastErrorDetail { get; }
    }
}
