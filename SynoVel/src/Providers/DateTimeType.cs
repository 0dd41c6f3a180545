namespace SynoVel.Providers
{
    /// <summary>
    /// 印章时间类型
    /// </summary>
    public enum DateTimeType
    {
        /// <summary>
        /// 本地系统时间
        /// </summary>
        Local,

        /// <summary>
        /// GxTsa服务的时间
        /// </summary>
        GxTsa
    }
}
