/*
 * Groups the files of a XAML title by role: the main .xaml file, a thumbnail ending in .xaml.jpg,
 * and every other file as a resource. CreateCompressPackage reads files from URIs to be packed
 * into a zip. CreateUnCompressPackage wraps streams already unzipped from stored content.
 * ReplaceSource then rewrites the main file's Source attributes so they resolve inside the zip,
 * or, for unzipped content, point to copies of the resources written under a new temp folder. The
 * rewritten XML becomes the main file's stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using VZUtils;

namespace TaldeFen
{
    /// <summary>
    /// XAML文件集类
    /// </summary>
    public class XAMLFiles:IDisposable
    {
        /// <summary>
        /// 是否是被压缩的文件，即zip文件，而不是普通文件
        /// </summary>
        public bool Compress
        {
            private set; get;
        }

        /// <summary>
        /// 所有XAML文件
        /// </summary>
        public List<XAMLFile> AllXAMLFile
        {
            private set; get;
        }

        /// <summary>
        /// 获取XAML主文件
        /// </summary>
        public XAMLFile MainFile
        {
            get
            {
                // Roles come from the extension, compared case-sensitively. With several main
                // files the first in list order is returned, and with none this throws.
                var mainFiles = AllXAMLFile.Where(f => f.IsMainFile);
                if (mainFiles.Count() == 0)
                    throw new Exception("找不到.xaml文件");
                return mainFiles.First();
            }
        }

        /// <summary>
        /// 获取缩略图文件
        /// </summary>
        public XAMLFile ThumbnailFile
        {
            get
            {
                var thumbnailFiles = AllXAMLFile.Where(f => f.IsThumbnail);
                if (thumbnailFiles.Count() == 0)
                    throw new Exception("找不到缩略图");
                return thumbnailFiles.First();
            }
        }


        /// <summary>
        /// 获取资源文件
        /// </summary>
        public List<XAMLFile> ResourceFile
        {
            get
            {
                // Builds a new list on each call, so adding to it does not change AllXAMLFile.
                var resFiles = AllXAMLFile.Where(f => f.IsResource);
                return resFiles.ToList();
            }
        }

        private XAMLFiles()
        {
            AllXAMLFile = new List<XAMLFile>();
        }

        /// <summary>
        /// 创建压缩字幕文件包
        /// </summary>
        /// <param name="uriList"></param>
        /// <returns></returns>
        public static XAMLFiles CreateCompressPackage(List<string> uriList)
        {
            XAMLFiles file = new XAMLFiles();
            //读取所有字幕文件流，以名称+后缀为唯一标准                
            foreach (string uri in uriList)
            {
                // Each URI is read into a stream right away, and a null or empty stream throws
                // from the XAMLFile constructor.
                XAMLFile xamlFile = new XAMLFile(uri);
                file.AllXAMLFile.Add(xamlFile);
            }

            file.Compress = true;

            //检查重复，抛出异常
            List<XAMLFile> repeatedFiles;
            // The message joins the ToString of each repeat, which is its name plus extension,
            // such as "bg.png".
            if (file.AllXAMLFile.HasRepeat(out repeatedFiles))
            {
                string str = string.Join(",", repeatedFiles);
                throw new Exception(string.Format("具有{0}相同文件", str));
            }
            return file;
        }

        /// <summary>
        /// 创建非压缩字幕文件包
        /// </summary>
        /// <param name="uriStreamDict"></param>
        /// <returns></returns>
        public static XAMLFiles CreateUnCompressPackage(Dictionary<Uri, Stream> uriStreamDict)
        {
            XAMLFiles file = new XAMLFiles();
            //读取所有字幕文件流，以名称+后缀为唯一标准                
            foreach (var kv in uriStreamDict)
            {
                // Each key is turned into a string with Uri.ToString, and that string gives the
                // file its name and extension.
                XAMLFile xamlFile = new XAMLFile(kv.Key, kv.Value);
                file.AllXAMLFile.Add(xamlFile);
            }

            file.Compress = false;
            return file;
        }

        public void ReplaceSource()
        {
            //加载文件
            XElement element = XElement.Load(MainFile.Stream);


            // Compress is true for packages built from URIs and false for those built from
            // unzipped streams, and it decides where the Source attributes end up pointing.
            if (Compress)
            {
                //递归替换source
                RecursiveReplaceSource(element);
            }
            else
            {
                //将资源文件保存到临时文件夹，防止出巨大的内存开销
                List<XAMLFile> resources = ResourceFile;
                // A new GUID folder per call keeps the resources of separate extractions apart.
                string guid = Guid.NewGuid().ToString();
                string parent = Path.Combine(Path.GetTempPath(), guid);
                FileUtil.CreateFolderIfNotExist(parent);
                foreach (var r in resources)
                {                    
                    // Files are saved under Name+Extension, the same string RecursiveReplaceSource
                    // later matches and combines with the folder.
                    string uri = r.Name + r.Extension;
                    string filePath = Path.Combine(parent, uri);
                    FileUtil.Delete(filePath, false);
                    using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        r.Stream.CopyTo(fs);
                    }
                }

                //替换Source
                RecursiveReplaceSource(element, parent);
                
            }

            // The rewritten XML goes into a new, rewound MemoryStream that replaces the main
            // file's stream, so MainFile.Stream afterwards yields the changed document.
            MemoryStream stream = new MemoryStream();
            element.Save(stream);
            stream.Position = 0;
            MainFile.Stream = stream;           
        }

        /// <summary>
        /// 递归替换Source为新路径
        /// </summary>
        /// <param name="element"></param>
        private void RecursiveReplaceSource(XElement element, string folder = "")
        {
            if (element.HasAttributes)
            {
                // Only an attribute named exactly Source is handled. Other attributes and element
                // text are left as they are.
                XAttribute attr = element.Attribute("Source");
                if (attr != null)
                {
                    //新路径
                    attr.Value = PathUtil.GetLastSubPath(attr.Value);
                    
                    // The reduced value must equal some resource's Name+Extension, ignoring case.
                    // The main file and the thumbnail are not resources, so a Source naming either
                    // of them throws.
                    var resources = ResourceFile.Where(r => (r.Name + r.Extension).ToLower() == attr.Value.ToLower());

                    if (resources.Count() == 0)
                    {
                        throw new Exception(string.Format("缺少{0}资源文件", attr.Value??""));
                    }

                    // In compressed mode the reduced name is kept so it resolves inside the zip.
                    // Otherwise it becomes the full path of the copy written under the temp
                    // folder.
                    if (!Compress)
                    {
                        XAMLFile rf = resources.First();
                        attr.Value = Path.Combine(folder, rf.Name + rf.Extension);
                    }
                    
                }
            }
            if (element.HasElements)
            {
                // Walks all descendants depth-first and passes the same folder down.
                foreach (XElement ele in element.Elements())
                {
                    RecursiveReplaceSource(ele,folder);
                }
            }
        }

        /// <summary>
        /// 主文件类
        /// </summary>
        public class XAMLFile:IDisposable
        {
            /// <summary>
            /// 是否是主文件
            /// </summary>
            public bool IsMainFile
            {
                private set; get;
            }

            /// <summary>
            /// 是否是缩略图
            /// </summary>
            public bool IsThumbnail
            {
                private set; get;
            }

            /// <summary>
            /// 是否是资源文件
            /// </summary>
            public bool IsResource
            {
                private set; get;
            }

            /// <summary>
            /// 文件标识
            /// </summary>
            public string Uri
            {
                private set; get;
            }

            /// <summary>
            /// 文件名
            /// </summary>
            public string Name
            {
                private set; get;
            }

            /// <summary>
            /// 扩展名
            /// 扩展名优先找".xaml.jpg"
            /// </summary>
            public string Extension
            {
                private set; get;
            }

            /// <summary>
            /// 流
            /// </summary>
            public Stream Stream
            {
                set
                {
                    stream = value;
                }
                get
                {
                    // Only MemoryStreams are rewound on read. Other streams are returned at
                    // whatever position they are in.
                    if (stream!=null && stream is MemoryStream)
                    {
                        stream.Position = 0;
                    }
                    return stream;
                }
            }

            private Stream stream = null;

            private XAMLFile(string uri, Stream stream)
            {
                this.Uri = uri;                
                Name = Path.GetFileNameWithoutExtension(uri);
                // For "title.xaml.jpg", Extension is ".xaml.jpg" while Name is "title.xaml",
                // because only the last extension is stripped. The IndexOf test above 0 means the
                // marker does not count at the very start of the URI.
                Extension = this.Uri.IndexOf(".xaml.jpg")>0?".xaml.jpg":Path.GetExtension(uri);
                // Reading Length needs a seekable stream.
                if (stream == null || stream.Length == 0)
                {
                    throw new Exception(string.Format("读取{0}流失败", this.Uri));
                }

                this.stream = stream;

                // The three roles are exclusive: a file is main, thumbnail or resource, decided by
                // Extension alone.
                IsMainFile = Extension.Equals(".xaml");
                IsThumbnail = Extension.Equals(".xaml.jpg");
                IsResource = !IsMainFile && !IsThumbnail;
            }

            /// <summary>
            /// 创建XAMLFile，从UriString，即uri.ToString()
            /// </summary>
            /// <param name="uri"></param>
            internal XAMLFile(string uri):this(uri,StreamUtil.ReadFromUri(uri))
            {
                
            }

            /// <summary>
            /// 创建XAMLFile，从Uri
            /// </summary>
            /// <param name="uri"></param>
            /// <param name="stream"></param>
            internal XAMLFile(Uri uri, Stream stream)
                :this(uri.ToString(),stream)
            {
            }

            /// <summary>
            /// Equality and hash use ToString, which is Name+Extension, so two URIs in different
            /// folders with the same file name are equal. The string comparison is case-sensitive.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || this.GetType() != obj.GetType())
                {
                    return false;
                }
                return this.ToString().Equals(obj.ToString());
            }

            public override int GetHashCode()
            {
                return this.ToString().GetHashCode();
            }

            public override string ToString()
            {
                return Name+Extension;
            }


            public void Dispose()
            {       
                // After the stream is closed and set to null, a later read of Stream returns null.
                stream?.Close();
                stream = null;
            }
        }

        public void Dispose()
        {
            // Closes the current stream of every file, including a main-file stream set by
            // ReplaceSource.
            if(AllXAMLFile.Count>0)
            {
                foreach(var xamlFile in AllXAMLFile)
                {
                    xamlFile.Dispose();
                }
            }
        }
    }
}
