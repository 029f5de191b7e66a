/*
 * Title source for XAML titles, whose content is a zip of the main .xaml file and its resources.
 * Package builds that zip from local URIs after ReplaceSource has reduced the Source attributes.
 * SaveOriginTitle unzips the content, writes resources to a temp folder, points the Source
 * attributes there and returns the rewritten main file. ReadThumbnail reads the .xaml.jpg entry
 * from the zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VZUtils;

namespace TaldeFen
{
    /// <summary>
    /// XAML字幕源
    /// </summary>
    class XamlTitleSource : ITitleSource
    {
        private NortaRixTitleFile nortarixTitleFile;

        public XamlTitleSource(NortaRixTitleFile nortarixTitleFile)
        {
            this.nortarixTitleFile = nortarixTitleFile;
        }

        #region 实现ITitleSource

        public Stream Package(string path)
        {
            // A single path becomes a one-file package, so a main file whose Source attributes
            // name any resource throws a missing-resource error in ReplaceSource.
            return Package(new List<string> { path });
        }

        public byte[] ReadThumbnail()
        {
            Stream stream = saveZipFile();
            // Building the package throws on any null or empty entry. The package is then
            // disposed, and the thumbnail is taken straight from the zip.
            XAMLFiles xamlFiles = XAMLFiles.CreateUnCompressPackage(ZipUtil.UnZip(stream));
            xamlFiles.Dispose();
            using (Stream thumbnailStream = ZipUtil.ReadFromZip(stream, path => path.EndsWith(".xaml.jpg")))
            {
                if (thumbnailStream == null)
                    throw new FileNotFoundException("找不到缩略图");
                byte[] buff = (thumbnailStream as MemoryStream).ToArray();
                thumbnailStream.Close();
                return buff;
            }      
        }


        public Stream SaveOriginTitle()
        {
            Stream stream = saveZipFile();
            XAMLFiles xamlFiles = XAMLFiles.CreateUnCompressPackage(ZipUtil.UnZip(stream));
            xamlFiles.ReplaceSource();
            MemoryStream resultStream = new MemoryStream();
            xamlFiles.MainFile.Stream.CopyTo(resultStream);
            resultStream.Position = 0;
            xamlFiles.Dispose();
            xamlFiles = null;
            return resultStream;
        }

        public Stream Package(List<string> uriList)
        {
            XAMLFiles xamlFiles = XAMLFiles.CreateCompressPackage(uriList);
            xamlFiles.ReplaceSource();

            Dictionary<Uri, Stream> streamDict = new Dictionary<Uri, Stream>();

            //转为压缩字典
            xamlFiles.AllXAMLFile.ForEach(f =>
            {
                // Each file becomes a zip part named after the last sub path of its URI, and
                // Dictionary.Add throws if two files map to the same part.
                streamDict.Add(ZipUtil.CreatePartUri(new Uri("/" + PathUtil.GetLastSubPath(f.Uri), UriKind.Relative)), f.Stream);
            });

            //压缩处理
            MemoryStream resultStream = new MemoryStream();
            using (Stream stream = ZipUtil.CompressZip(streamDict))
            {
                stream.CopyTo(resultStream);
            }

            resultStream.Position = 0;
            xamlFiles.Dispose();
            xamlFiles = null;

            return resultStream;

        }


        private Stream saveZipFile()
        {
            // Copies the shared Content into a separate stream so unzipping does not move its
            // position.
            MemoryStream stream = new MemoryStream();
            nortarixTitleFile.Content.CopyTo(stream);
            stream.Position = 0;
            return stream;
        }

        #endregion 实现ITitleSource
    }
}
