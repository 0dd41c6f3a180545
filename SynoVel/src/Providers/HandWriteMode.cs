namespace SynoVel.Providers
{
    /// <summary>
    /// 手写模式
    /// </summary>
    internal enum HandWriteMode
    {
        /// <summary>
        /// 全屏模式
        /// </summary>
        FullScreen,

        /// <summary>
        /// 弹窗模式
        /// </summary>
        Window
    }
}
