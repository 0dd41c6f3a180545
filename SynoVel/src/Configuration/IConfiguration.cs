namespace SynoVel.Configuration
{
    /// <summary>
    /// 配置接口
    /// </summary>
    public interface IConfiguration : IEnableError
    {
        /// <summary>
        /// 从字符串加载
        /// </summary>
        /// <param name="source">设置为null表示使用配置类型本身的配置源</param>
        Error Load(string source = null);

        /// <summary>
        /// 将配置保存到字符串中
        /// </summary>
        /// <param name="destination">设置为null表示使用配置类型本身的配置目标</param>
        Error Save(string destination = null);

        /// <summary>
        /// 查询配置项
        /// </summary>
        /// <param name="key"></param>
        string Query(string key);

        /// <summary>
        /// 设置配置项
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        string Set(string key, string value);
    }
}
