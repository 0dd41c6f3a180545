/*
 * Holds one process-wide, writable scale factor, starting at 1.0.
 */
using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 文档相关信息
    /// </summary>
    [ComVisible(false)]
    public static class DocumentInformation
    {
        public static float ScaleRate = 1.0f;
    }
}
