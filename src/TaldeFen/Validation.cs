namespace TaldeFen
{
    /// <summary>
    /// 验证接口
    /// </summary>
    public interface Validation
    {
        /// <summary>
        /// 字幕是否可见
        /// </summary>
        bool IsVisible(NortaRixTitleFile file);
        /// <summary>
        /// 字幕是否可用
        /// </summary>
        bool IsAvailable(NortaRixTitleFile file);

        /// <summary>
        /// 使用字幕
        /// </summary>
        void Use(NortaRixTitleFile file);

    }
}
