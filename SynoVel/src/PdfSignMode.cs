namespace SynoVel
{
    /// <summary>
    /// 普通签章模式或平章模式
    /// </summary>
    public enum PdfSignMode
    {
        /// <summary>
        /// 普通签章模式
        /// </summary>
        NormalPdfSignMode = 0,

        /// <summary>
        /// 平章模式
        /// </summary>
        CounterSignPdfSignMode = 1
    }
}
