namespace SynoVel
{
    /// <summary>
    /// 骑缝章模式
    /// </summary>
    public enum CrossSignMode
    {
        /// <summary>
        /// 左侧
        /// </summary>
        Left,

        /// <summary>
        /// 上侧
        /// </summary>
        Top,

        /// <summary>
        /// 右侧
        /// </summary>
        Right,

        /// <summary>
        /// 下侧
        /// </summary>
        Bottom,


        /// <summary>
        /// 上下侧
        /// </summary>
        TopBottom,

        /// <summary>
        /// 左右侧
        /// </summary>
        LeftRight
    }
}
