// Stand-in for the maker's utility library VZUtils, which can't be had: files, paths,
// processes, 7z archives, exception text and list helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VZUtils
{
    public static class FileUtil
    {
        public static void CreateFolderIfNotExist(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// A path in folder named after the current time and suffix that no file holds yet.
        /// </summary>
        public static string CreateTimeFilePath(string folder, string suffix, string ext)
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            var path = Path.Combine(folder, string.Format("{0}_{1}.{2}", stamp, suffix, ext));
            for (var i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(folder, string.Format("{0}_{1}_{2}.{3}", stamp, suffix, i, ext));
            }
            return path;
        }

        /// <summary>
        /// Files directly in folder whose extension is one of exts; null when the folder is missing.
        /// </summary>
        public static List<string> SearchFilesByExts(string folder, params string[] exts)
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            return Directory.GetFiles(folder)
                .Where(f => exts.Any(e => string.Equals(Path.GetExtension(f), e, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        public static bool IsFileExist(string path)
        {
            return File.Exists(path);
        }

        public static bool DeleteFile(string path)
        {
            return Delete(path, false);
        }

        /// <summary>
        /// Deletes a file or a whole folder; a failure returns false, or is thrown when throwOnError
        /// is set.
        /// </summary>
        public static bool Delete(string path, bool throwOnError)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return false;
            }
        }
    }

    public static class PathUtil
    {
        /// <summary>
        /// The last segment after '/' or '\'.
        /// </summary>
        public static string GetLastSubPath(string path)
        {
            return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }
    }

    public static class ProcessUtil
    {
        /// <summary>
        /// Starts exe with each argument quoted and does not wait for it.
        /// </summary>
        public static Process Run(string exe, params string[] args)
        {
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            return Process.Start(psi);
        }
    }

    public static class SevenZipUtil
    {
        /// <summary>
        /// Packs files into a 7z archive at archivePath with the 7z command; a '\' in the paths
        /// separates folders here too.
        /// </summary>
        public static void Create(string archivePath, List<string> files)
        {
            Func<string, string> quote = p => "\"" + p.Replace('\\', Path.DirectorySeparatorChar) + "\"";
            var psi = new ProcessStartInfo("7z", "a -t7z -bd -y " + quote(archivePath) + " " + string.Join(" ", files.Select(quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(psi))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException("7z failed with exit code " + process.ExitCode + " for " + archivePath);
                }
            }
        }
    }

    public static class ExceptionUtil
    {
        /// <summary>
        /// Type, message and stack of the exception and of each inner one.
        /// </summary>
        public static string Format(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// True when some item equals another; repeats receives each such item once.
        /// </summary>
        public static bool HasRepeat<T>(this List<T> list, out List<T> repeats)
        {
            repeats = list.GroupBy(i => i).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            return repeats.Count > 0;
        }
    }
}
