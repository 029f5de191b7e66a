/*
 * Writes a crash report for an exception into a per-user temp log folder, then launches the
 * BugReport.exe that sits beside the running assembly. The static constructor captures the values
 * that stay fixed during a run: the process handle, the folder and helper paths, the padded
 * version, the product name, the assembly path and the machine name. That leaves ReportBug to add
 * only live process figures and the exception text. NewId names each report file from the current
 * time plus a shared counter. ClearBugReport removes the whole report folder in the background.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GTDesigner
{
    /// <summary>
    /// 提供报告Bug的功能
    /// </summary>
    public static class BugReporter
    {
        internal static string BaseDirectory
        {
            get { return m_BaseDirectory; }
        }
        /// <summary>
        /// Static field initializers run before the static constructor body, so this is already set
        /// when the constructor reads BaseDirectory to build the helper path.
        /// </summary>
        readonly static string m_BaseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// 保存 Bug 信息的目录（本地维护的副本）
        /// </summary>
        readonly static string _writeDirectory;

        /// <summary>
        /// BugReport.exe 的路径
        /// </summary>
        readonly static string _bugReporterPath;

        /// <summary>
        /// Handle to this process, captured once and refreshed before each report reads memory,
        /// thread count and start time from it.
        /// </summary>
        readonly static Process m_Process;

        /// <summary>
        /// 版本号
        /// </summary>
        static string _versionCode;

        /// <summary>
        /// 产品名
        /// </summary>
        static string _productName;

        /// <summary>
        /// 程序运行目录
        /// </summary>
        static string _assemblyLocation;

        /// <summary>
        /// 计算机名
        /// </summary>
        static string _computerName;

        static BugReporter()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Captured once and reused by every report; ReportBug calls Refresh first because a
            // Process object caches the values it has already read.
            m_Process = Process.GetCurrentProcess();

            // Reports go under the user's Personal (Documents) folder; ClearBugReport deletes this
            // whole folder and ReportBug recreates it when it is missing.
            _writeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NortaRixGTDesigner\\Logs\\Temp");
            _bugReporterPath = Path.Combine(BaseDirectory, "BugReport.exe");
            _versionCode = assembly.GetName().Version.ToString().Split('.').Aggregate((a, b) => a.PadLeft(2, '0') + "." + b.PadLeft(2, '0'));
            // Falls back to a fixed name when the attribute's Product is null.
            _productName = (Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute)) as AssemblyProductAttribute).Product ?? "芯象字幕编辑";
            _assemblyLocation = assembly.Location;
            _computerName = GetComputerName();
        }

        /// <summary>
        /// 清理缓存目录
        /// </summary>
        internal static void ClearBugReport()
        {
            // Runs on a thread-pool task, so the caller does not wait; any delete error, such as a
            // file still open, is swallowed and the folder stays in place.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (Directory.Exists(_writeDirectory))  // 缓存目录存在的话
                    {
                        Directory.Delete(_writeDirectory, true);  // 就把这个目录删掉
                    }
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Shared counter for NewId; it starts at -1 so the first Interlocked.Add returns 0.
        /// </summary>
        static int _id = -1;

        /// <summary>
        /// 该 ID 前三位为年，接着两位为月份，然后两位为日，接着两位为小时，后四位为一年中的秒数和一个自增ID，总长度为16，
        /// 后四位可能会有碰撞，加上前面的时间值能防止碰撞
        /// </summary>
        internal static string NewId()
        {
            // Builds the name from these parts in order: the year as at least three hex digits,
            // the month as one hex digit, one character each derived from the day and the hour,
            // two-digit minute and second, and the counter in hex. The counter part is one to four
            // hex digits, so names are usually 11 to 14 characters. When the counter reaches
            // short.MaxValue (32767), it is reset to -1 and the suffix 0 is used, so the next call
            // starts again at 0.
            var id = -1;
            var dt = DateTime.Now;
            if ((id = Interlocked.Add(ref _id, 1)) == short.MaxValue)
            {
                Interlocked.Exchange(ref _id, -1);
                return dt.Year.ToString("x3") + (dt.Month.ToString("x1")) + ((char)(dt.Day + 92)) + ((char)(dt.Hour + 93)) + dt.Minute.ToString("00") + dt.Second.ToString("00") + Convert.ToString(0, 16);
            }
            return dt.Year.ToString("x3") + (dt.Month.ToString("x1")) + ((char)(dt.Day + 92)) + ((char)(dt.Hour + 93)) + dt.Minute.ToString("00") + dt.Second.ToString("00") + Convert.ToString(id, 16);
        }

        /// <summary>
        /// Reads the machine name from the environment; an unset variable gives null, which appends
        /// nothing to the report, and only an exception gives an empty string.
        /// </summary>
        static string GetComputerName()
        {
            try
            {
                return Environment.GetEnvironmentVariable("computername");
            }
            catch { return ""; }
        }

        /// <summary>
        /// 报告 Bug 到本地缓存目录
        /// </summary>
        /// <param name="err">异常</param>
        /// <param name="isShowWindow">是否需要弹出上报Bug对话框</param>
        internal static void ReportBug(Exception err, bool isShowWindow = false)
        {
            // A null exception produces no report.
            if (null == err)
            {
                return;
            }
            // Under a debugger the exception is rethrown to the caller instead of being written,
            // so no file is saved and no helper is started.
            if (Debugger.IsAttached)
            {
                throw err;
            }

            // Any failure while gathering data, writing the file or starting the helper is
            // swallowed, so reporting never throws to the caller.
            try
            {
                // Bug 信息
                string exception = err.ToString();

                // Initial capacity is the exception text plus room for the header lines.
                var content = new StringBuilder(exception.Length + 300);
                m_Process.Refresh();
                content.Append("产品名：").Append(_productName).Append(" 版本号：").Append(_versionCode).AppendLine();
                content.Append("客户端时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).AppendLine();
                content.Append("进程路径：").Append(_assemblyLocation).AppendLine();
                // The working set is converted from bytes to megabytes with two decimals;
                // 52,428,800 bytes prints as 50.00M.
                content.Append("进程占用内存：").AppendFormat("{0:N}M", m_Process.WorkingSet64 / 1024.0 / 1024.0).AppendLine();
                content.Append("进程线程数：").AppendFormat(m_Process.Threads.Count.ToString()).AppendLine();
                // Uptime is shown as the TimeSpan's day, hour, minute and second components, not
                // as totals.
                TimeSpan ts = DateTime.Now - m_Process.StartTime;
                content.Append("进程已运行时间：").Append(string.Format("{0} 天 {1} 小时 {2} 分钟 {3} 秒", ts.Days, ts.Hours, ts.Minutes, ts.Seconds)).AppendLine();
                content.Append("操作系统版本号：").Append(Environment.OSVersion.VersionString).AppendLine();
                content.Append("操作系统位数：").Append(Environment.Is64BitOperatingSystem ? "64bit" : "32bit").AppendLine();
                content.Append("主机名：").Append(_computerName).AppendLine();
                content.Append("处理器个数：").Append(Environment.ProcessorCount).AppendLine();
                content.Append("显示器数量：").Append(SystemInformation.MonitorCount).AppendLine();
                content.Append("显示器分辨率：").Append(SystemInformation.PrimaryMonitorMaximizedWindowSize.Width + " x " + SystemInformation.PrimaryMonitorMaximizedWindowSize.Height).AppendLine();
                content.Append("主显示器当前分辨率：").Append(SystemInformation.PrimaryMonitorSize.Width + " x " + SystemInformation.PrimaryMonitorSize.Height).AppendLine();
                content.Append("异常信息：").Append(exception).AppendLine();

                // Recreated here because ClearBugReport may have deleted it.
                if (!Directory.Exists(_writeDirectory))
                {
                    Directory.CreateDirectory(_writeDirectory);
                }

                // 本地存储
                var writeTo = Path.Combine(_writeDirectory, NewId() + (isShowWindow ? ".log" : ".txt"));
                // Overwrites any file with the same name; the name is NewId plus .log when
                // isShowWindow is set or .txt otherwise, which is the only effect of that flag
                // here.
                File.WriteAllText(writeTo, content.ToString());

                var psi = new ProcessStartInfo();
                psi.FileName = _bugReporterPath;
                // Passes two quoted arguments, the literal 3 and the report path, giving "3"
                // "...\Temp\<id>.txt"; the quotes keep a path with spaces together as one
                // argument.
                psi.Arguments = string.Concat("\"", 3, "\" \"", writeTo, "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Starts the helper without a shell or window and releases the Process handle at
                // once; this method does not wait for the helper to finish.
                Process.Start(psi)?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
