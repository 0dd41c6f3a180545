namespace SynoVel
{
    /// <summary>
    /// 签章验证状态
    /// </summary>
    public enum SignatureValidation
    {
        /// <summary>
        /// 不确认
        /// </summary>
        Unknown,

        /// <summary>
        /// 合法
        /// </summary>
        Valid,

        /// <summary>
        /// 非法
        /// </summary>
        Invalid
    }
}
