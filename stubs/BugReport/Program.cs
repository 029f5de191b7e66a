using System;
using System.IO;
using System.Threading;

namespace BugReport
{
    /// <summary>
    /// Stand-in for the maker's bug-report uploader, which sends to the maker's server and can't
    /// be had: it appends its arguments, tab-separated, as one line to BugReport.log beside itself.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BugReport.log");
            // Reports may run at the same moment: a lock file made with CreateNew lets one
            // process append at a time, and gives up waiting after about two seconds.
            FileStream lockFile = null;
            for (var attempt = 0; lockFile == null && attempt < 100; attempt++)
            {
                try
                {
                    lockFile = new FileStream(log + ".lock", FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException)
                {
                    Thread.Sleep(20);
                }
            }
            using (lockFile)
            {
                File.AppendAllText(log, string.Join("\t", args) + Environment.NewLine);
            }
        }
    }
}
