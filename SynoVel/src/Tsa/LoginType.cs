namespace SynoVel.Tsa
{
    /// <summary>
    /// 登录类型
    /// </summary>
    internal enum LoginType
    {
        /// <summary>
        /// 证书登录
        /// </summary>
        Ukey,

        /// <summary>
        /// 用户名密码登录
        /// </summary>
        Password
    }
}
