using System.Collections.Generic;
using System.IO;

namespace TaldeFen
{
    /// <summary>
    /// One implementation per TitleType; it converts between source files and the bytes kept as
    /// file content.
    /// </summary>
    interface ITitleSource
    {
        /// <summary>
        /// 保存源流
        /// </summary>
        /// <returns></returns>
        Stream SaveOriginTitle();

        /// <summary>
        /// 读取缩略图
        /// </summary>
        /// <returns></returns>
        byte[] ReadThumbnail();

        /// <summary>
        /// 将字幕规范打包为Stream
        /// </summary>
        /// <returns></returns>
        Stream Package(string path);


        /// <summary>
        /// Packages several source files into one stream; each implementation decides how many it
        /// accepts.
        /// </summary>
        Stream Package(List<string> uriList);
    }
}
