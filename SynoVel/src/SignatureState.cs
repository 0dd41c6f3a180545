namespace SynoVel
{
    /// <summary>
    /// 签章状态
    /// </summary>
    public enum SignatureState
    {
        /// <summary>
        /// 合法
        /// </summary>
        Valid,

        /// <summary>
        /// 签章有修改
        /// </summary>
        SignatureModified,

        /// <summary>
        /// 被上章的文件内容有修改
        /// </summary>
        ContentModified
    }
}
