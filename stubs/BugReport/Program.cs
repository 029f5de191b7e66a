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
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    File.AppendAllText(log, string.Join("\t", args) + Environment.NewLine);
                    return;
                }
                catch (IOException) when (attempt < 50)
                {
                    // Another report is writing the log at the same moment.
                    Thread.Sleep(20);
                }
            }
        }
    }
}
