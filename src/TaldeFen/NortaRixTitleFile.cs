/*
 * Reads and writes the encrypted title container: a 3-byte prefix followed by ciphertext whose
 * plain form is an 8-byte head length, the head as JSON, then the content bytes. Open copies the
 * ciphertext into memory and, for readable access, immediately picks a title source from the
 * decrypted head. HeadLength, HeadInfo and Content are cached streams, filled lazily from the
 * decrypted buffer or by their setters. Save joins the cached parts, encrypts them and rewrites
 * the underlying stream. Validation gates Visible, Available and extraction of the original title.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VZUtils;

namespace TaldeFen
{
    public class NortaRixTitleFile : IDisposable
    {
        #region 数据存储
        //属性
        private string ID { get; }

        /// <summary>
        /// Set from the static GobalValidation when a file is opened, so a later change to
        /// GobalValidation does not affect files already open.
        /// </summary>
        public Validation Validation
        {
            set; get;
        }

        //文件格式前缀
        private static readonly byte[] NORTARIX_TITLE_FILE_FORMAT_PREFIX = new byte[] { 103, 248, 62 };
        private const int READ_BUFF_SIZE = 4096;

        //文件流
        private Stream fileStream;
        //读取文件流
        private MemoryStream openStream;
        //解密文件流
        private MemoryStream decryptionStream;
        //头长度的字节
        private MemoryStream headLenStream;
        //头信息的字节
        private MemoryStream headStream;
        //内容的字节
        private MemoryStream contentStream;

        //字幕源
        private ITitleSource titleSource;

        //默认加密器
        private Encryption encryption;

        //默认验证器
        public static Validation GobalValidation=null;

        /// <summary>
        /// A null encryption falls back to AESEncryption, whose static constructor loads the key
        /// from the native library on first use.
        /// </summary>
        private NortaRixTitleFile(Encryption encryption)
        {           
            this.ID = Guid.NewGuid().ToString();
            if (encryption == null)
                encryption = new AESEncryption();

            this.encryption = encryption;            
        }

        /// <summary>
        /// 判断文件是否为SinSamTitle文件格式
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static bool IsNortaRixTitleFile(Stream stream)
        {
            // Reads from the stream's current position and leaves it just past the prefix; Open
            // relies on this so its following CopyTo takes only the ciphertext. Length requires a
            // seekable stream, and a stream shorter than 3 bytes is rejected without reading.
            if (stream.Length < NORTARIX_TITLE_FILE_FORMAT_PREFIX.Length)
                return false;

            byte[] buff = new byte[NORTARIX_TITLE_FILE_FORMAT_PREFIX.Length];
            stream.Read(buff, 0, buff.Length);
            return buff.SequenceEqual(NORTARIX_TITLE_FILE_FORMAT_PREFIX);
        }

        public static bool IsNortaRixTitleFile(string filePath)
        {
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return IsNortaRixTitleFile(stream);
            }
        }
        #endregion 数据存储    

        #region 文件操作
        //文件路径
        private string path = "";

        /// <summary>
        /// 打开SinSamTitle文件
        /// </summary>
        /// <param name="stream">文件流</param>
        /// <param name="mode">文件流打开方式</param>
        /// <param name="access">文件流读写权限</param>
        /// <returns></returns>
        public static NortaRixTitleFile Open(Stream stream, FileMode mode, FileAccess access)
        {
            return Open(stream, mode, access, null);
        }

        /// <summary>
        /// 打开SinSamTitle文件
        /// </summary>
        /// <param name="stream">文件流</param>
        /// <param name="mode">文件流打开方式</param>
        /// <param name="access">文件流读写权限</param>
        /// <returns></returns>
        public static NortaRixTitleFile Open(Stream stream, FileMode mode, FileAccess access, Encryption encryption)
        {
            try
            {
                // The instance keeps the caller's stream as fileStream, and Dispose later closes
                // it.
                NortaRixTitleFile nortarixFile = new NortaRixTitleFile(encryption) { Validation=GobalValidation };
                nortarixFile.path = "";
                nortarixFile.fileStream = stream;
                //解密并读取数据
                if ((access & FileAccess.Read) == FileAccess.Read)
                {
                    nortarixFile.openStream = new MemoryStream();
                    if (!IsNortaRixTitleFile(nortarixFile.fileStream))
                    {
                        throw new Exception("文件格式不正确");
                    }

                    //读取加密后的文件
                    nortarixFile.fileStream.CopyTo(nortarixFile.openStream);
                    nortarixFile.openStream.Position = 0;
                    // The factory reads HeadInfo, so decryption of the whole payload and the
                    // head-length check both happen during Open.
                    nortarixFile.titleSource = TitleSourceFactory.CreateTitleSource(nortarixFile);
                }

                return nortarixFile;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 打开SinSamTitle文件
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="mode">文件流打开方式</param>
        /// <param name="access">文件流读写权限</param>
        /// <returns></returns>
        public static NortaRixTitleFile Open(string path, FileMode mode, FileAccess access)
        {
            FileStream stream = null;
            try
            {
                // The FileStream is closed here only if opening fails. On success it belongs to
                // the returned file and is closed by Dispose.
                NortaRixTitleFile nortarixFile = Open(stream = new FileStream(path, mode, access), mode, access);
                nortarixFile.path = path;
                return nortarixFile;
            }
            catch
            {
                stream?.Close();
                throw;
            }
        }
        #endregion 文件操作

        #region 文件头操作
        private long HeadLength
        {
            // Stored as BitConverter's 8 bytes so Save can write them unchanged in front of the
            // head.
            set
            {
                headLenStream?.Close();
                headLenStream = new MemoryStream(BitConverter.GetBytes(value),false);
            }
            get
            {
                // The first read takes the first 8 decrypted bytes. A value below 0, or larger
                // than the bytes left after them, means the data is not a title file. Example:
                // 1128 decrypted bytes allow a head length from 0 to 1120.
                if (headLenStream == null)
                {
                    DecryptionStream.Position = 0;
                    byte[] buff = new byte[8];
                    DecryptionStream.Read(buff, 0, buff.Length);
                    long len = BitConverter.ToInt64(buff, 0);
                    if (len < 0 || len > DecryptionStream.Length - 8)
                    {
                        throw new Exception("文件格式不正确");
                    }
                    headLenStream = new MemoryStream(buff,false);
                }

                return BitConverter.ToInt64(headLenStream.ToArray(), 0);
            }
        }

        /// <summary>
        /// 解密过的字幕文件数据
        /// </summary>
        private MemoryStream DecryptionStream 
        {
            get 
            {
                // Decrypts the whole ciphertext once and keeps the result. It needs openStream,
                // which exists only when the file was opened with read access.
                if (decryptionStream == null)
                {
                    decryptionStream = new MemoryStream(encryption.Decrypt(openStream.ToArray()));
                }

                return decryptionStream;
            }
        }

        /// <summary>
        /// 文件头信息
        /// </summary>
        public HeadInfo HeadInfo
        {
            set
            {
                //已读取的文件先取出内容，内容的位置取决于原来的头长度
                if (openStream != null && contentStream == null)
                {
                    // Example: a read file with a 120-byte head has its content at offset 128.
                    // Once HeadLength changes, the Content getter would compute a different
                    // offset, so the content is pulled out before the length is replaced.
                    contentStream = (MemoryStream)Content;
                }

                byte[] headBuff = value.ToBytes();
                headStream?.Close();
                HeadLength = headBuff.Length;
                headStream = new MemoryStream(headBuff,false);
            }
            get
            {
                // The head occupies the decrypted bytes from 8 to 8+HeadLength. Only the raw bytes
                // are cached, and each read deserializes a fresh HeadInfo, so changes to a
                // returned object are lost unless it is assigned back.
                if (headStream == null)
                {
                    //读取流
                    long headLength = HeadLength;
                    byte[] headBuff = new byte[headLength];
                    DecryptionStream.Position = 8;
                    DecryptionStream.Read(headBuff, 0, (int)headLength);

                    headStream = new MemoryStream(headBuff,false);
                }
                return headStream.ToHead();
            }
        }


        /// <summary>
        /// 文件内容
        /// </summary>
        public Stream Content
        {
            private set
            {
                // Copies the given stream from position 0 into a private MemoryStream and then
                // closes the given stream. The source has to be seekable and must not be used by
                // the caller afterwards.
                contentStream?.Close();
                contentStream = new MemoryStream();
                value.Position = 0;
                value.CopyTo(contentStream);
                contentStream.Position = 0;

                value?.Close();//读取完成后及时关闭流，防止引用问题
            }
            get
            {
                if (contentStream == null)
                {
                    //读取流
                    long headLength = HeadLength;
                    // Content is everything after the length field and the head. Example: 1128
                    // decrypted bytes with a 120-byte head give 1000 content bytes starting at
                    // offset 128.
                    byte[] contentBuff = new byte[DecryptionStream.Length - headLength-8];
                    DecryptionStream.Position = headLength + 8;
                    DecryptionStream.Read(contentBuff, 0, contentBuff.Length);

                    contentStream = new MemoryStream(contentBuff,false);
                }

                // Every caller gets the same stream, rewound on each access, so one reader should
                // finish before anything else reads Content.
                contentStream.Position = 0;
                return contentStream;
            }
        }

        /// <summary>
        /// 从字幕路径设置数据内容
        /// </summary>
        /// <param name="titlePath"></param>
        public void SetContentFromPath(string titlePath)
        {
            if (string.IsNullOrEmpty(titlePath)) throw new ArgumentNullException("titlePath");
            try
            {
                // A title source already chosen, such as one taken from the head of a file opened
                // for reading, is reused. In that case the extension of titlePath is not checked
                // again and the stored title type stays.
                if (titleSource == null)
                    titleSource = TitleSourceFactory.CreateTitleSource(this, titlePath);

                Content = titleSource.Package(titlePath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 从绝对路径列表设置数据内容
        /// </summary>
        /// <param name="uriList"></param>
        public void SetContentFromUriList(List<string> uriList)
        {
            if (uriList == null || uriList.Count == 0) throw new ArgumentNullException("uriList is null or count=0");
            string path = "";
            // With several URIs, exactly one must end in .xaml, ignoring case, and that one picks
            // the source type. Example: ["a.xaml", "b.png"] selects a.xaml and so a XAML source. A
            // single URI picks the type by its own extension.
            if (uriList.Count > 1)
            {
                var list = uriList.Where(u => u.ToLower().EndsWith(".xaml"));
                if (list.Count() == 0)
                {
                    throw new FileNotFoundException("没有找到.xaml字幕文件");
                }
                else if (list.Count() > 1)
                {
                    throw new Exception("请明确.xaml字幕文件");
                }

                path = list.First();
            }
            else
            {
                path = uriList.First();
            }
            if (titleSource == null)
                titleSource = TitleSourceFactory.CreateTitleSource(this, path);

            // All URIs are passed on, not only the chosen path, and a GT source accepts just one.
            Content = titleSource.Package(uriList);
        }

        /// <summary>
        /// 文件缩略图
        /// </summary>
        public byte[] Thumbnail
        {
            get
            {
                try
                {
                    // Returns null when no title source has been chosen yet, such as on a
                    // write-only file before its content was set.
                    return titleSource?.ReadThumbnail();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        //写入文件
        public void Save()
        {
            try
            {

                if (!fileStream.CanWrite) throw new Exception("file stream can't write");
                // The head and length streams exist once HeadInfo has been read or assigned. The
                // Content check also loads the content of a read file into contentStream, which
                // the join below uses.
                if (headStream == null) throw new ArgumentNullException("head stream is null");
                if (headLenStream == null) throw new ArgumentNullException("head length stream is null");
                if (Content == null) throw new ArgumentNullException("content stream is null");

                // Plain layout before encryption is 8 length bytes, then the head bytes, then the
                // content bytes, and the whole block is encrypted as one unit.
                byte[] src = headLenStream.ToArray()
                            .Concat(headStream.ToArray().Concat(contentStream.ToArray()).ToArray()).ToArray();
                byte[] buff = encryption.Encrypt(src);
                //读写打开时流位置在末尾，从头覆盖写入
                if (fileStream.CanSeek)
                {
                    // Truncating first stops a shorter new payload from leaving old ciphertext
                    // bytes at the end of the file.
                    fileStream.SetLength(0);
                    fileStream.Position = 0;
                }
                // The prefix is written unencrypted so IsNortaRixTitleFile can recognize the file
                // without the key.
                fileStream.Write(NORTARIX_TITLE_FILE_FORMAT_PREFIX, 0, NORTARIX_TITLE_FILE_FORMAT_PREFIX.Length);
                fileStream.Write(buff, 0, buff.Length);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion 文件头操作

        #region 验证部分
        /// <summary>
        /// 是否可见
        /// </summary>
        public bool Visible
        {
            get
            {
                // Visible and Available both delegate to the Validation object and throw when none
                // is set.
                if (this.Validation == null) throw new Exception("The Validation is null");
                return this.Validation.IsVisible(this);
            }
        }

        /// <summary>
        /// 是否可用
        /// </summary>
        public bool Available
        {
            get
            {
                if (this.Validation == null) throw new Exception("The Validation is null");
                return this.Validation.IsAvailable(this);
            }
        }

        /// <summary>
        /// 获取原始字幕流
        /// </summary>
        /// <param name="checkAvailable"></param>
        /// <returns></returns>
        public Stream GetOriginTitle(bool checkAvailable = true)
        {
            if (this.Validation == null) throw new Exception("The Validation is null");
            if (this.HeadInfo == null) throw new ArgumentNullException("HeadInfo");
            if (this.Content == null) throw new ArgumentNullException("content stream is null");
            Stream stream;
            // When checkAvailable is true, Use is called before the original title is produced,
            // and an exception from IsAvailable stops this before Use is reached.
            if (checkAvailable)
            {
                try
                {
                    bool available = this.Available;
                }
                catch
                {
                    throw;
                }
                this.Validation.Use(this);
            }

            // XAML sources write resources to a temp folder and return the rewritten main file,
            // while GT sources return a copy of the content.
            stream = titleSource.SaveOriginTitle();
            return stream;
        }

        /// <summary>
        /// 获取原始字幕到临时文件
        /// 临时文件路径为系统临时路径下的Temp目录中
        /// </summary>
        /// <param name="name">文件名，不含后缀</param>
        /// <param name="checkAvailable"></param>
        /// <returns></returns>
        public string GetOriginTitleToTemp(string name, bool checkAvailable = true)
        {
            // Each call creates its own GUID folder under the system temp path, so equal names
            // from separate calls do not overwrite each other. The folder and the file stay on
            // disk after this returns.
            string parent = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (!Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }
            string fileName = Path.Combine(parent,name);
            fileName += this.HeadInfo.titleType == TitleType.XAML ? ".xaml" : ".gtzip";
            Stream stream = GetOriginTitle(checkAvailable);
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fs);
                stream?.Close();
                return fileName;
            }
        }
        #endregion 验证部分
        #region 释放资源

        public void Dispose()
        {
            // Also closes the stream passed to Open, since the file owns it from then on.
            fileStream?.Close();
            openStream?.Close();
            decryptionStream?.Close();
            headLenStream?.Close();
            headStream?.Close();
            contentStream?.Close();
        }
        #endregion 释放资源
    }
}
