namespace SynoVel
{
    /// <summary>
    /// 签章类型
    /// </summary>
    public enum SignatureType
    {
        /// <summary>
        /// 普通签章
        /// </summary>
        NormalSignature,

        /// <summary>
        /// 传统导出签章
        /// </summary>
        ExportSignature
    }
}
