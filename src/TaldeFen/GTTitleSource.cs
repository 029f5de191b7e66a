/*
 * Title source for GT titles, whose content is kept as the raw bytes of one file. Package reads
 * that single file from its URI, and NortaRixTitleFile stores it unchanged as Content.
 * SaveOriginTitle hands back a copy of Content, and ReadThumbnail opens that copy as a zip and
 * reads its /thumbnail.png entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VZUtils;

namespace TaldeFen
{
    /// <summary>
    /// GT字幕源
    /// </summary>
    class GTTitleSource : ITitleSource
    {
        private NortaRixTitleFile nortarixTitleFile = null;

        public GTTitleSource(NortaRixTitleFile nortarixTitleFile)
        {
            this.nortarixTitleFile = nortarixTitleFile;
        }

        #region ITitleSource实现

        public Stream Package(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path为nul或空");
            return StreamUtil.ReadFromUri(path);
        }

        public Stream Package(List<string> uriList)
        {
            // Exactly one URI is accepted, so both an empty list and a list of several throw.
            if (uriList.Count != 1) throw new Exception("GT字幕只能提交一个文件");
            return Package(uriList[0]);
        }

        public byte[] ReadThumbnail()
        {
            try
            {
                using (Stream stream = ZipUtil.ReadFromZip(SaveOriginTitle(), "/thumbnail.png"))
                {
                    byte[] buff = (stream as MemoryStream).ToArray();
                    stream.Close();
                    return buff;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Stream SaveOriginTitle()
        {
            // Copies into a fresh MemoryStream so the caller can read or close it without moving
            // or closing the shared Content stream.
            MemoryStream stream =new MemoryStream();
            nortarixTitleFile.Content.CopyTo(stream);
            stream.Position = 0;
            return stream;
        }

        #endregion ITitleSource实现
    }
}
