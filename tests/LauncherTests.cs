/*
 * Drives the launcher and the BugUtil upload helpers end to end and checks their effects through
 * files. The picker test calls the program's real Main on the test thread and lets a WinForms
 * timer act on the form from inside the message loop Main runs. The BugUtil tests hand each helper
 * the BugReport.exe beside the test binaries and read its calls back from BugReport.log, one line
 * per call with the arguments separated by tabs. All tests share that log, the nortarix folder
 * under ApplicationData and BugUtil's static paths, so they rely on tests not running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NortaRix;
using Startup;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        static readonly string Tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BugReport.exe");
        static readonly string ToolLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BugReport.log");
        static readonly string AppFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\nortarix\\";

        /// <summary>
        /// A fresh folder under the temp path for each test, since xUnit builds a new instance of
        /// the class for every test.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public LauncherTests()
        {
            // Deleting the log first means every line ToolCalls reads was written during the
            // current test.
            File.Delete(ToolLog);
        }

        /// <summary>
        /// Runs the launcher's Main; the first tick tries to close and to minimize the dialog, the
        /// next clicks the named control of the card.
        /// </summary>
        private static bool RunLauncher(string control)
        {
            // Set on the first tick that finds the picker and returned at the end, so false means
            // Main ended without ever showing the form.
            var shown = false;
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<FrmSelectVersion>().FirstOrDefault();
                if (form == null) return;
                if (!shown)
                {
                    shown = true;
                    form.Close();
                    // 0x0112 is the system-command message; passing it with SC_MINIMIZE straight
                    // to the protected WndProc exercises the form's own handling of minimize, and
                    // the next tick requires the form to still be visible after both this and the
                    // Close call.
                    var minimize = Message.Create(form.Handle, 0x0112, (IntPtr)FrmSelectVersion.SC_MINIMIZE, IntPtr.Zero);
                    typeof(FrmSelectVersion).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { minimize });
                    return;
                }
                timer.Stop();
                Assert.True(form.Visible);
                // The control is looked up by its private field name and clicked through the
                // protected OnClick; that click has to store the choice and let Main return, or
                // the Invoke below never comes back.
                var target = (Control)typeof(FrmSelectVersion).GetField(control, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { EventArgs.Empty });
            };
            timer.Start();
            // Blocks until Main returns; the timer's ticks are delivered only while Main pumps
            // messages on this same thread.
            typeof(FrmSelectVersion).Assembly.EntryPoint.Invoke(null, null);
            timer.Stop();
            return shown;
        }

        [Fact]
        public void PickerStoresTheClickedEditionAndIsSkippedOnceStored()
        {
            var file = Constant.ConfigDataDirectory + "\\version_selection.cfg";
            // Each pair is a private control of the picker and the edition its click must store;
            // deleting the file before every run makes the picker show again.
            foreach (var pick in new[] { Tuple.Create("label3", VersionSelectType.ECommerce), Tuple.Create("pictureBox2", VersionSelectType.Normal), Tuple.Create("pEcommerce", VersionSelectType.ECommerce) })
            {
                File.Delete(file);
                Assert.True(RunLauncher(pick.Item1));
                Assert.Equal(pick.Item2, VersionSelection.LoadVersionSelection().VersionSelectType);
            }
            // ECommerce is still stored from the last pick, so Main must skip the picker: the
            // timer never finds the form and RunLauncher returns false.
            Assert.False(RunLauncher("label2"));
            File.Delete(file);
        }

        private static List<string[]> ToolCalls(int count)
        {
            // Polls up to 200 times at 50 ms, about 10 s, until the log holds count lines; with
            // count 0 and no log it waits the full 10 s. The extra 300 ms lets late, unexpected
            // calls arrive, so callers can check an exact count.
            for (var i = 0; i < 200 && (!File.Exists(ToolLog) || File.ReadAllLines(ToolLog).Length < count); i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(300);
            return File.Exists(ToolLog) ? File.ReadAllLines(ToolLog).Select(l => l.Split('\t')).ToList() : new List<string[]>();
        }

        private string MakeFile(string folder, string name, int size)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Enumerable.Repeat((byte)'x', size).ToArray());
            return path;
        }

        [Fact]
        public void BugReportWritesTheReportAndHandsItToTheTool()
        {
            // Judging by the later checks, the report carries the name, version, time range,
            // processor count and both the outer and the inner exception with their messages.
            BugUtil.ShowBugReport(Tool, "app", "1.2", "10:00-11:00", new InvalidOperationException("outer", new ArgumentException("inner")));
            var call = ToolCalls(1).Single();
            // Every argument except the report path at index 1 is fixed: the tool gets 2, null,
            // true, the unique id and 0.
            Assert.Equal(new[] { "2", "null", "true", BugUtil.UniqueId, "0" }, call.Where((a, i) => i != 1));
            var report = File.ReadAllText(call[1]);
            // Slashes are unified on both sides so the prefix check holds whichever separator each
            // path uses.
            Assert.StartsWith(AppFolder.Replace('\\', '/'), call[1].Replace('\\', '/'));
            foreach (var part in new[] { "应用程序名称：app", "应用程序版本：1.2", "系统运行时间段：10:00-11:00", "处理器个数", "InvalidOperationException: outer", "ArgumentException: inner" })
            {
                Assert.Contains(part, report);
            }
        }

        [Fact]
        public void CrashUploadSendsLargeDumpsOfTheWindowThenASummary()
        {
            BugUtil.DMP_FOLDER_PATH = Path.Combine(dir, "crash");
            // 819201 bytes is one over 819200 (800 × 1024); the small dump sits exactly at 819200
            // and must not be sent.
            var big = MakeFile(BugUtil.DMP_FOLDER_PATH, "big.dmp", 819201);
            MakeFile(BugUtil.DMP_FOLDER_PATH, "small.dmp", 819200);

            // A window that ended an hour ago excludes the dumps just written, so no call may
            // appear; the sleep gives a wrongly started tool time to write its line.
            BugUtil.UploadCrashFiles(Tool, "app", "1.0", "range", DateTime.Now.AddHours(-2), DateTime.Now.AddHours(-1)).Task.Wait();
            Thread.Sleep(1500);
            Assert.Empty(ToolCalls(0));

            BugUtil.UploadCrashFiles(Tool, "app", "1.0", "range", DateTime.Now.AddMinutes(-1), DateTime.Now).Task.Wait();
            // With the window around now, the big dump is sent in a call whose last argument is 1,
            // and a summary file in a call ending in 0.
            var calls = ToolCalls(2);
            Assert.Equal(2, calls.Count);
            var dump = calls.Single(c => c.Last() == "1");
            Assert.Equal(big, dump[1]);
            var summary = calls.Single(c => c.Last() == "0");
            Assert.EndsWith("nortarix_dmp.txt", summary[1]);
        }

        [Fact]
        public void StreamLogsArePackedIntoOneArchive()
        {
            BugUtil.STREAM_LOG_FOLDER_PATH = dir + "\\peldaro\\streamlog";
            var a = MakeFile(BugUtil.STREAM_LOG_FOLDER_PATH, "a.txt", 10);
            var b = MakeFile(BugUtil.STREAM_LOG_FOLDER_PATH, "b.txt", 20);
            var empty = MakeFile(BugUtil.STREAM_LOG_FOLDER_PATH, "empty.txt", 0);

            // One call, last argument 2, carries an archive; the non-empty logs are deleted once
            // packed while the empty one stays in place.
            BugUtil.UploadPushStreamFiles(Tool).Task.Wait();
            var call = ToolCalls(1).Single();
            Assert.Equal("2", call.Last());
            Assert.False(File.Exists(a) || File.Exists(b));
            Assert.True(File.Exists(empty));

            // Lists the archive with the 7z command, which must be on the PATH; the listing must
            // count 2 files and leave out the empty log.
            var list = Process.Start(new ProcessStartInfo("7z", "l \"" + call[1].Replace('\\', '/') + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var listing = list.StandardOutput.ReadToEnd();
            list.WaitForExit();
            Assert.Contains("2 files", listing);
            Assert.Contains("a.txt", listing);
            Assert.DoesNotContain("empty.txt", listing);
        }

        [Fact]
        public void LogUploadsFollowTheirRules()
        {
            // Clears the subfolders first, since files left by earlier runs would show up as extra
            // calls.
            foreach (var sub in new[] { "error", "info", "debug", "beauty" })
            {
                if (Directory.Exists(AppFolder + sub)) Directory.Delete(AppFolder + sub, true);
            }
            var error = MakeFile(AppFolder + "error", "error1.txt", 10);
            MakeFile(AppFolder + "error", "tiny.txt", 3);
            var report = MakeFile(AppFolder + "error", "SdkReport_1.txt", 10);
            var info = MakeFile(AppFolder + "info", "info.txt", 10);
            MakeFile(AppFolder + "info", "huge.txt", 1048576);
            var debug = MakeFile(AppFolder + "debug", "debug.txt", 1048576);
            var beauty = MakeFile(AppFolder + "beauty", "beauty.txt", 10);
            // Points the dump folder at a path with no dumps, so none can count toward the beauty
            // rule until any.dmp is made.
            BugUtil.DMP_FOLDER_PATH = Path.Combine(dir, "nodumps");
            // Forget the dumps that an earlier crash upload counted.
            typeof(BugUtil).GetField("dmpFileCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);

            var from = DateTime.Now.AddMinutes(-1);
            var to = DateTime.Now.AddMinutes(1);
            BugUtil.existErrorFile = false;
            // A window two hours back misses every file just made, yet the SdkReport file is still
            // sent, with true as its fourth argument.
            BugUtil.UploadTxtFiles(Tool, from.AddHours(-2), from.AddHours(-1)).Task.Wait();
            Assert.Equal(new[] { report + " true" }, ToolCalls(1).Select(c => c[1] + " " + c[3]));

            File.Delete(ToolLog);
            // Inside the window error1.txt is sent too, with false, while tiny.txt at 3 bytes is
            // not, and existErrorFile gets set; OrderBy makes the check independent of the order
            // the calls arrive in.
            BugUtil.UploadTxtFiles(Tool, from, to).Task.Wait();
            Assert.Equal(new[] { error + " false", report + " true" }, ToolCalls(2).Select(c => c[1] + " " + c[3]).OrderBy(s => s));
            Assert.True(BugUtil.existErrorFile);

            File.Delete(ToolLog);
            // info.txt is sent but the 1 MiB huge.txt beside it is not, while the 1 MiB debug.txt
            // is, so the size rule differs between the folders.
            BugUtil.UploadInfoFiles(Tool, from, to).Task.Wait();
            BugUtil.UploadDebugFiles(Tool, from, to).Task.Wait();
            Assert.Equal(new[] { debug, info }, ToolCalls(2).Select(c => c[1]).OrderBy(s => s));

            File.Delete(ToolLog);
            // With no dump present no beauty file is sent; once any.dmp exists in the dump folder
            // the same call sends beauty.txt.
            BugUtil.UploadBeautyFiles(Tool, from, to).Task.Wait();
            Thread.Sleep(1500);
            Assert.Empty(ToolCalls(0));
            MakeFile(BugUtil.DMP_FOLDER_PATH, "any.dmp", 1);
            BugUtil.UploadBeautyFiles(Tool, from, to).Task.Wait();
            Assert.Equal(new[] { beauty }, ToolCalls(1).Select(c => c[1]));
        }
    }
}
