/*
 * Finds crash dumps, stream logs and text logs under the user's AppData folders, filters them by
 * creation time and size, and passes each chosen file's path to an external program at
 * bugReportPath through ProcessUtil.Run. Each Upload method does its work inside a CancelableTask.
 * Two static flags link the methods. UploadCrashFiles sets dmpFileCount, which ExistDump reads,
 * and UploadTxtFiles sets existErrorFile. The beauty, info and debug uploads check these flags, so
 * they only see crashes or error logs found by uploads that have already run. Every launch passes
 * the same cached UniqueId.
 */
using System;
using System.IO;
using System.Text;
using VZUtils;
using VZUtils.Setting;
namespace Startup
{
    /// <summary>
    /// All members are static, so the flags and the cached id are shared by every caller in the
    /// process.
    /// </summary>
    public class BugUtil
    {
        /// <summary>
        /// Crash dumps of MIN_DMP_LEN bytes or fewer are never uploaded. Only larger ones pass the
        /// size test.
        /// </summary>
        private const Int32 MIN_DMP_LEN = 819200;
        /// <summary>
        /// Dump folder that UploadCrashFiles and ExistDump search, and that CreateCrashFolder
        /// creates if missing.
        /// </summary>
        public static string DMP_FOLDER_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\nortarix\\crash";
        /// <summary>
        /// Stream log folder. UploadPushStreamFiles reads its .txt files and also writes its
        /// archive into this same folder.
        /// </summary>
        public static string STREAM_LOG_FOLDER_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\peldaro\\nortarix\\streamlog";

        public static void CreateCrashFolder()
        {
            VZUtils.FileUtil.CreateFolderIfNotExist(DMP_FOLDER_PATH);
        }
        /// <summary>
        /// Count of dumps sent by the most recent UploadCrashFiles run that found any .dmp file. A
        /// nonzero value lets ExistDump return true without searching the disk again.
        /// </summary>
        private static Int32 dmpFileCount = 0;
        private static string uniqueId;
        /// <summary>
        /// UploadTxtFiles sets this to true when it sends any log. Nothing here sets it back to
        /// false, so it stays true for the rest of the process.
        /// </summary>
        public static bool existErrorFile = false;
        public static string LOG_FOLDER_PATH
        {
            get
            {
                return ErrorLogFolder;
            }
        }

        /// <summary>
        /// The result ends with a backslash, so the subfolder properties below append their names
        /// directly, giving paths such as AppData\&lt;ApplicationWithVersion&gt;\error.
        /// </summary>
        private static string Folder
        {
            get
            {
                var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return string.Format("{0}\\{1}\\", appdata, NortaRix.Constant.ApplicationWithVersion);
            }
        }

        private static string ErrorLogFolder
        {
            get
            {
                return Folder+ "error";
            }
        }

        private static string BeautyFolder
        {
            get
            {
                return Folder + "beauty";
            }
        }

        private static string DebugFolder
        {
            get
            {
                return Folder + "debug";
            }
        }

        private static string InfoFolder
        {
            get
            {
                return Folder + "info";
            }
        }

        private static string EventLogShortName
        {
            get
            {
                return NortaRix.Constant.ApplicationWithVersion + "_EventLog";
            }
        }
        public static void ShowBugReport(string bugReportPath, string appName, string appVersion, string runTimeRangeStr, Exception error, string suffix = null, string ext = "log")
        {
            // A null or empty suffix falls back to the event-log name, so plain error reports and
            // the dump summary (suffix "_dmp") produce differently named files.
            suffix = string.IsNullOrEmpty(suffix) ? EventLogShortName : suffix;
            var folder = Folder;
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // The DllNotFoundException becomes the inner exception of a new Exception with a fixed
            // message, so the original is still reachable from the wrapper.
            if (error is System.DllNotFoundException)
            {
                error = new Exception("运行目录路径", error);
            }
            var now = DateTime.Now;
            var filePath = FileUtil.CreateTimeFilePath(folder, suffix, ext);

            // FileMode.CreateNew throws if a file already exists at filePath, so the report never
            // overwrites an older one. FileShare.ReadWrite lets other processes open the file
            // while it is being written.
            using (var fsLog = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
            {
                using (var sw = new StreamWriter(fsLog, Encoding.UTF8))
                {
                    // The report holds labelled lines for app name, version, submit time and
                    // run-time range, then hardware info, then the formatted exception.
                    var strCreateLog = new StringBuilder();
                    strCreateLog.Append("应用程序名称：").Append(appName).AppendLine();
                    strCreateLog.Append("应用程序版本：").Append(appVersion).AppendLine();
                    strCreateLog.Append("提交时间：").Append(now.ToString()).AppendLine();
                    strCreateLog.Append("系统运行时间段：").Append(runTimeRangeStr).AppendLine();
                    strCreateLog.Append(HardwareUtil.GetAllHardwareInfo()).AppendLine();
                    strCreateLog.Append("异常信息如下：").AppendLine();
                    strCreateLog.Append(ExceptionUtil.Format(error)).AppendLine();
                    sw.WriteLine(strCreateLog.ToString());
                }
            }
            // The using blocks have closed and flushed the log by this point, so the external
            // program gets a complete file.
            ShowBugReport(bugReportPath, filePath);
        }
        public static void ShowBugReport(string bugReportPath, string logPath)
        {
            // Final argument is "0" here. The dump and stream uploads pass "1" and "2" in the same
            // position.
            ProcessUtil.Run(bugReportPath, "2", logPath, "null", "true", UniqueId, "0");
        }
        /// <summary>
        /// Returns true if an earlier UploadCrashFiles run sent dumps, or if any .dmp file exists
        /// now. Unlike UploadCrashFiles, it does not check size or time.
        /// </summary>
        private static bool ExistDump()
        {
            //缓存
            if (dmpFileCount > 0)
            {
                return true;
            }
            //新的dmp
            var fs = FileUtil.SearchFilesByExts(DMP_FOLDER_PATH, ".dmp");
            if (fs != null && fs.Count > 0)
            {
                return true;
            }
            return false;
        }
        public static CancelableTask UploadCrashFiles(string bugReportPath, string appName, string appVer, string runTimeRangeStr, DateTime st, DateTime et)
        {
            DateTime startTime = st;
            // One minute is added to the end time, so a dump written just after the session still
            // counts. For example, et 10:00:00 accepts dumps created up to 10:01:00.
            DateTime endTime = et.AddMinutes(1);
            return CancelableTask.StartNew(() =>
            {
                var fs = FileUtil.SearchFilesByExts(DMP_FOLDER_PATH, ".dmp");

                if (fs != null && fs.Count > 0)
                {
                    var uploadedCount = 0;
                    fs.ForEach(f =>
                    {
                        var fileInfo = new FileInfo(f);
                        // A dump is sent only if it is larger than MIN_DMP_LEN and its creation
                        // time falls within the widened window, bounds included.
                        if (fileInfo.Length > MIN_DMP_LEN && fileInfo.CreationTime >= startTime && fileInfo.CreationTime <= endTime)
                        {
                            uploadedCount++;
                            ProcessUtil.Run(bugReportPath, "2", f, "null", "true", UniqueId, "1");
                        }
                    });
                    // This overwrites the earlier count even with zero. If the search finds no
                    // .dmp files at all, this line is skipped and the earlier count stays.
                    dmpFileCount = uploadedCount;
                    if (dmpFileCount > 0)
                    {
                        string gpuInfo = "";
                        // Any failure reading the graphics config is ignored, so the summary is
                        // still sent, then with an empty exception message.
                        try
                        {
                            string configFile = NortaRix.Constant.ConfigDataDirectory + @"\graphics_engine.cfg";
                            if (FileUtil.IsFileExist(configFile))
                            {
                                gpuInfo = File.ReadAllText(configFile);
                            }
                        }
                        catch
                        {
                        }

                        // After the dumps, one .txt summary is sent. It carries the graphics
                        // config text as the exception message and uses the "_dmp" suffix.
                        ShowBugReport(bugReportPath, appName, appVer, runTimeRangeStr, new Exception(gpuInfo), NortaRix.Constant.ApplicationWithVersion+"_dmp", "txt");
                    }
                }
            });
        }
        public static CancelableTask UploadPushStreamFiles(string bugReportPath)
        {
            return CancelableTask.StartNew(() =>
            {
                var fs = VZUtils.FileUtil.SearchFilesByExts(STREAM_LOG_FOLDER_PATH, ".txt");
                if (fs != null && fs.Count > 0)
                {
                    // Empty stream logs are dropped before archiving. If every file was empty,
                    // nothing is archived or sent.
                    fs.RemoveAll(f => new FileInfo(f).Length == 0);
                    if (fs.Count > 0)
                    {
                        //生产上传包文件
                        var uploadZipFile = Path.Combine(STREAM_LOG_FOLDER_PATH, string.Format("sinsma_streamLog_{0}_{1}.txt", DateTime.Now.ToString("yyyyMMdd_HHmmssffffff"), fs.Count));
                        // The archive's name carries a timestamp down to a fraction of a second
                        // plus the number of files packed, for example ending in _3.txt for three
                        // logs.
                        try
                        {
                            VZUtils.SevenZipUtil.Create(uploadZipFile, fs);
                            ProcessUtil.Run(bugReportPath, "2", uploadZipFile, "null", "true", UniqueId, "2");
                            // Source files are deleted only after the archive has been created and
                            // handed to the tool.
                            fs.ForEach(f =>
                            {
                                VZUtils.FileUtil.DeleteFile(f);
                            });
                        }
                        catch
                        {
                            // A failure in creating or launching drops the archive and keeps the
                            // source files.
                            VZUtils.FileUtil.DeleteFile(uploadZipFile);
                        }
                    }
                }
            });
        }
        public static CancelableTask UploadBeautyFiles(string bugReportPath, DateTime startTime, DateTime endTime)
        {
            return CancelableTask.StartNew(() =>
            {
                var fs = FileUtil.SearchFilesByExts(BeautyFolder, ".txt");
                // Beauty logs are sent only when ExistDump reports a crash. They have no upper
                // size limit.
                if (ExistDump() && fs != null && fs.Count > 0)
                {
                    fs.ForEach(f =>
                    {
                        try
                        {
                            var fileInfo = new FileInfo(f);
                            // Files of 3 bytes or fewer are skipped. Errors on a single file are
                            // swallowed, so the loop goes on with the next one.
                            if (fileInfo.CreationTime >= startTime && fileInfo.CreationTime <= endTime && fileInfo.Length > 3)
                            {
                                ProcessUtil.Run(bugReportPath, "2", f, "null", "false", UniqueId, "0");
                            }
                        }
                        catch
                        {
                        }
                    });
                }
            });
        }

        public static CancelableTask UploadInfoFiles(string bugReportPath, DateTime startTime, DateTime endTime)
        {
            return CancelableTask.StartNew(() =>
            {
                var fs = FileUtil.SearchFilesByExts(InfoFolder, ".txt");
                // Info and debug logs are sent when there is either a crash dump or an error log.
                // In the error log case, existErrorFile only reflects an UploadTxtFiles run that
                // has already happened.
                if (ExistDump() || existErrorFile)
                {
                    if (fs != null && fs.Count > 0)
                    {
                        fs.ForEach(f =>
                        {
                            try
                            {
                                var fileInfo = new FileInfo(f);
                                // Info logs must be larger than 3 bytes and smaller than 1048576
                                // bytes (1 MiB).
                                if (fileInfo.CreationTime >= startTime && fileInfo.CreationTime <= endTime && fileInfo.Length > 3 && fileInfo.Length < 1048576)
                                {
                                    ProcessUtil.Run(bugReportPath, "2", f, "null", "false", UniqueId, "0");
                                }
                            }
                            catch
                            {
                            }
                        });
                    }
                }
            });
        }


        public static CancelableTask UploadDebugFiles(string bugReportPath, DateTime startTime, DateTime endTime)
        {
            return CancelableTask.StartNew(() =>
            {
                var fs = FileUtil.SearchFilesByExts(DebugFolder, ".txt");
                if (ExistDump() || existErrorFile)
                {
                    if (fs != null && fs.Count > 0)
                    {
                        fs.ForEach(f =>
                        {
                            try
                            {
                                var fileInfo = new FileInfo(f);
                                // Debug logs must be larger than 3 bytes and at most 10495760
                                // bytes, which is a looser cap than the one for info logs.
                                if (fileInfo.CreationTime >= startTime && fileInfo.CreationTime <= endTime && fileInfo.Length > 3 && fileInfo.Length <= 10495760)
                                {
                                    ProcessUtil.Run(bugReportPath, "2", f, "null", "false", UniqueId, "0");
                                }
                            }
                            catch
                            {
                            }
                        });
                    }
                }
            });
        }
        public static CancelableTask UploadTxtFiles(string bugReportPath, DateTime startTime, DateTime endTime)
        {
            return CancelableTask.StartNew(() =>
            {
                // First pass: error logs inside the time window whose names do not contain
                // SDK_REPORT_KEY_WORD.
                var fs = FileUtil.SearchFilesByExts(LOG_FOLDER_PATH, ".txt");
                if (fs != null && fs.Count > 0)
                {
                    fs.ForEach(f =>
                    {
                        try
                        {
                            var fileInfo = new FileInfo(f);
                            // The name match ignores case, so a file such as "crashREPORT.txt" is
                            // left for the second pass.
                            if (fileInfo.CreationTime >= startTime && fileInfo.CreationTime <= endTime && fileInfo.Length > 3 && fileInfo.Name.IndexOf(SDK_REPORT_KEY_WORD, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                if (!existErrorFile)
                                {
                                    existErrorFile = true;
                                }
                                ProcessUtil.Run(bugReportPath, "2", f, "null", "false", UniqueId, "0");
                            }

                        }
                        catch
                        {
                        }
                    });
                }

                // Second pass: files whose names contain the keyword are sent regardless of
                // creation time, with "true" where the first pass passes "false". Any exception
                // here ends the pass silently.
                try
                {
                    fs = FileUtil.SearchFilesByExts(LOG_FOLDER_PATH, ".txt");
                    foreach (var f in fs)
                    {
                        var fileInfo = new FileInfo(f);
                        if (fileInfo.Exists && fileInfo.Length > 3 && fileInfo.Name.IndexOf(SDK_REPORT_KEY_WORD, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (!existErrorFile)
                            {
                                existErrorFile = true;
                            }
                            ProcessUtil.Run(bugReportPath, "2", f, "null", "true", UniqueId, "0");
                        }
                    }
                }
                catch
                {
                }
            });
        }
        private const string SDK_REPORT_KEY_WORD = "Report";

        /// <summary>
        /// Computed once and cached. The machine GUID is used when available. Otherwise a random
        /// GUID is used, which changes with each new process.
        /// </summary>
        public static string UniqueId
        {
            get
            {
                if (string.IsNullOrEmpty(uniqueId))
                {
                    var id = ComputeUtil.GetMachineGuid();
                    if (!string.IsNullOrEmpty(id))
                    {
                        uniqueId = id;
                    }
                    else
                    {
                        uniqueId = Guid.NewGuid().ToString();
                    }
                }
                return uniqueId;
            }
        }
    }
}
