namespace Gallera.Licence
{

    public enum ValidateOptions
    {
        /// <summary>
        /// 验证失败时返回 false，而不是抛出异常，已防止性能开销
        /// </summary>
        NoThrow = 0x0,

        /// <summary>
        /// A flag value; NoThrow is zero, so it is the default.
        /// </summary>
        ThrowInvalid = 0x1,

        /// <summary>
        /// 以入口程序集中提供者的公钥验证注册信息签名
        /// </summary>
        EntryProviderPublicKey = 0x2,
    }
}
