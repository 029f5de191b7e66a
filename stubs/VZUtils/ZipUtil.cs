// Stand-in for the maker's utility library VZUtils, which can't be had: zip packages of
// URI-named parts.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace VZUtils
{
    /// <summary>
    /// Zip packages whose parts are named by URIs such as "/a.xaml". The caller's stream is left
    /// open.
    /// </summary>
    public static class ZipUtil
    {
        public static MemoryStream ReadFromZip(Stream stream, string partPath)
        {
            var part = CreatePartUri(new Uri(partPath, UriKind.Relative)).ToString();
            return ReadFromZip(stream, p => string.Equals(p, part, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first part whose URI matches, or null.
        /// </summary>
        public static MemoryStream ReadFromZip(Stream stream, Func<string, bool> match)
        {
            stream.Position = 0;
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                var entry = zip.Entries.FirstOrDefault(e => match("/" + e.FullName));
                return entry == null ? null : Read(entry);
            }
        }

        public static Dictionary<Uri, Stream> UnZip(Stream stream)
        {
            stream.Position = 0;
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                return zip.Entries.Where(e => e.Name.Length > 0)
                    .ToDictionary(e => new Uri("/" + e.FullName, UriKind.Relative), e => (Stream)Read(e));
            }
        }

        public static Uri CreatePartUri(Uri uri)
        {
            return new Uri("/" + uri.OriginalString.Replace('\\', '/').TrimStart('/'), UriKind.Relative);
        }

        public static Stream CompressZip(Dictionary<Uri, Stream> parts)
        {
            var result = new MemoryStream();
            using (var zip = new ZipArchive(result, ZipArchiveMode.Create, true))
            {
                foreach (var part in parts)
                {
                    using (var entry = zip.CreateEntry(part.Key.OriginalString.TrimStart('/')).Open())
                    {
                        part.Value.CopyTo(entry);
                    }
                }
            }
            result.Position = 0;
            return result;
        }

        private static MemoryStream Read(ZipArchiveEntry entry)
        {
            var ms = new MemoryStream();
            using (var s = entry.Open())
            {
                s.CopyTo(ms);
            }
            ms.Position = 0;
            return ms;
        }
    }
}
