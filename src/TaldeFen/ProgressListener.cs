using System;

namespace TaldeFen
{
    /// <summary>
    /// 读取/写入 进度接口
    /// </summary>
    public interface ProgressListener
    {
        /// <summary>
        /// 读取/写入 进度
        /// </summary>
        /// <param name="id">编号</param>
        /// <param name="type">读/写类型</param>
        /// <param name="precent">百分比</param>
        /// <param name="ex">异常</param>
        void OnProgress(string id, ProgressType type, int precent, Exception ex);

        /// <summary>
        /// 加密进度
        /// </summary>
        /// <param name="id">编号</param>
        /// <param name="type">读/写类型</param>
        /// <param name="precent">百分比</param>
        /// <param name="ex">异常</param>
        void OnEncryptionProgress(string id, ProgressType type, int precent, Exception ex);

        /// <summary>
        /// 读/写完成
        /// </summary>
        /// <param name="id">编号</param>
        /// <param name="type">读/写类型</param>
        /// <param name="ex">异常</param>
        void OnComplete(string id, ProgressType type, Exception ex);
    }

    /// <summary>
    /// Steps reported through ProgressListener; the type tells which phase a callback refers to.
    /// </summary>
    public enum ProgressType
    {
        //读取过程
        ReadOriginTitle,
        EncryptOriginTile,
        EncryptDataTransfer,

        //写入过程
        ReadNortaRixTitle,
        DecryptNortaRixTitle,
        DecryptDataTransfer
    }
}
