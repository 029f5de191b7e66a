/*
 * Tests the title-file container: packing title sources into a file, reading back its head
 * information and thumbnail, extracting the original title to a temporary place, and the errors
 * raised for bad input. Each test instance gets its own temporary directory. Write and XamlTitle
 * fill that directory with source files, and Pack turns them into a container with fixed head
 * info. Read checks go through the static GobalValidation, which the tests set before opening. The
 * static constructor sets the key environment variable before any test runs. One test runs the
 * example program without that variable, and another checks that ProgressDispatcher delivers to
 * several listeners in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TaldeFen;
using Xunit;

namespace Tests
{
    public class TitleFileTests
    {
        static TitleFileTests()
        {
            // Set once for this process so that packing in these tests finds a key. The
            // child-process test removes it only from its own copy of the environment.
            Environment.SetEnvironmentVariable("TALDEFEN_KEY", "test-key-123");
        }

        /// <summary>
        /// A GUID-named directory per test instance, so fixed names such as t.ntf never clash
        /// between tests.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        private string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            // Creates subfolders such as a and b, so sources can sit in different folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private List<string> XamlTitle()
        {
            // The XAML refers to its images by an absolute Windows path and a relative path that
            // match neither a/one.png nor b/two.png. The tests therefore expect resources to be
            // found by file name. title.xaml.jpg comes back as the thumbnail.
            return new List<string> {
                Write("title.xaml", "<Canvas><Image Source=\"C:\\art\\one.png\"/><Grid><Image Source=\"../two.png\"/></Grid></Canvas>"),
                Write("title.xaml.jpg", "thumbnail"),
                Write("a/one.png", "first image"),
                Write("b/two.png", "second image") };
        }

        private string Pack(List<string> files, string name = "t.ntf")
        {
            var path = Path.Combine(dir, name);
            // A container opened with Create and Write gets its head info and content set before
            // Save writes them. Disposing it closes the file.
            using (var file = NortaRixTitleFile.Open(path, FileMode.Create, FileAccess.Write))
            {
                file.HeadInfo = new HeadInfo { no = "7", name = "标题", author = "me", bindingUid = "u1" };
                file.SetContentFromUriList(files);
                file.Save();
            }
            return path;
        }

        [Fact]
        public void XamlTitlePacksOpensAndExtracts()
        {
            var path = Pack(XamlTitle());
            // The first three bytes must equal the container's leading bytes, and the signature
            // check must accept the file.
            Assert.Equal(new byte[] { 103, 248, 62 }, File.ReadAllBytes(path).Take(3));
            Assert.True(NortaRixTitleFile.IsNortaRixTitleFile(path));

            // Validation bound to "u1" matches the bindingUid that Pack wrote, and the file
            // reports Visible and Available.
            NortaRixTitleFile.GobalValidation = new DefaultValidation("u1");
            using (var file = NortaRixTitleFile.Open(path, FileMode.Open, FileAccess.Read))
            {
                Assert.Equal("标题", file.HeadInfo.name);
                Assert.Equal("u1", file.HeadInfo.bindingUid);
                Assert.Equal(TitleType.XAML, file.HeadInfo.titleType);
                Assert.Equal("thumbnail", System.Text.Encoding.UTF8.GetString(file.Thumbnail));
                Assert.True(file.Visible && file.Available);

                // The main file is named from the given prefix plus the title's extension, so
                // "out" becomes out.xaml. Each Image Source is rewritten to point at an extracted
                // copy, read here in document order.
                var main = file.GetOriginTitleToTemp("out");
                Assert.Equal("out.xaml", Path.GetFileName(main));
                var sources = XElement.Load(main).Descendants("Image").Select(e => e.Attribute("Source").Value).ToList();
                Assert.Equal(new[] { "first image", "second image" }, sources.Select(File.ReadAllText));
            }
        }

        [Fact]
        public void GtTitleKeepsItsBytesAndThumbnail()
        {
            var gtzip = Path.Combine(dir, "title.gtzip");
            // A GT title is a zip whose thumbnail.png entry supplies the thumbnail. The container
            // must return the zip byte for byte.
            using (var zip = ZipFile.Open(gtzip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("thumbnail.png").Open())) w.Write("png bytes");
                using (var w = new StreamWriter(zip.CreateEntry("document.xml").Open())) w.Write("<Document/>");
            }
            var path = Pack(new List<string> { gtzip });

            NortaRixTitleFile.GobalValidation = new DefaultValidation("");
            using (var file = NortaRixTitleFile.Open(path, FileMode.Open, FileAccess.Read))
            {
                Assert.Equal(TitleType.GT, file.HeadInfo.titleType);
                Assert.Equal("png bytes", System.Text.Encoding.UTF8.GetString(file.Thumbnail));
                Assert.Equal(File.ReadAllBytes(gtzip), File.ReadAllBytes(file.GetOriginTitleToTemp("gt")));
            }
        }

        /// <summary>
        /// Reverses the bytes both ways, so Decrypt undoes Encrypt. It counts calls to show that
        /// the given encryption is used.
        /// </summary>
        class ReversingEncryption : Encryption
        {
            public int Calls;
            public byte[] Encrypt(byte[] source) { Calls++; return source.Reverse().ToArray(); }
            public byte[] Decrypt(byte[] source) { Calls++; return source.Reverse().ToArray(); }
        }

        [Fact]
        public void AGivenEncryptionPacksAndOpensTheFile()
        {
            var encryption = new ReversingEncryption();
            // ToArray still works after the container may have closed this stream, and a new
            // MemoryStream gives the reader position zero.
            var stream = new MemoryStream();
            using (var file = NortaRixTitleFile.Open(stream, FileMode.Create, FileAccess.Write, encryption))
            {
                file.HeadInfo = new HeadInfo { no = "8", name = "own" };
                file.SetContentFromUriList(XamlTitle());
                file.Save();
            }
            using (var file = NortaRixTitleFile.Open(new MemoryStream(stream.ToArray()), FileMode.Open, FileAccess.Read, encryption))
            {
                Assert.Equal("own", file.HeadInfo.name);
                Assert.Equal("thumbnail", System.Text.Encoding.UTF8.GetString(file.Thumbnail));
            }
            // Save and the later open together must call the encryption exactly twice.
            Assert.Equal(2, encryption.Calls);
        }

        [Fact]
        public void SavingAFileOpenedForReadingAndWritingReplacesIt()
        {
            var path = Pack(XamlTitle());
            using (var file = NortaRixTitleFile.Open(path, FileMode.Open, FileAccess.ReadWrite))
            {
                // The head is read, changed and assigned back before Save. After reopening, the
                // thumbnail proves the content survived the rewrite.
                var head = file.HeadInfo;
                head.name = "renamed";
                file.HeadInfo = head;
                file.Save();
            }
            using (var file = NortaRixTitleFile.Open(path, FileMode.Open, FileAccess.Read))
            {
                Assert.Equal("renamed", file.HeadInfo.name);
                Assert.Equal("thumbnail", System.Text.Encoding.UTF8.GetString(file.Thumbnail));
            }
        }

        [Fact]
        public void BadInputsAreRefusedWithTheirMessages()
        {
            var plain = Write("plain.ntf", "just some text");
            // Plain text lacks the leading bytes, so the check returns false and Open throws the
            // format message.
            Assert.False(NortaRixTitleFile.IsNortaRixTitleFile(plain));
            Assert.Equal("文件格式不正确", Assert.Throws<Exception>(() => NortaRixTitleFile.Open(plain, FileMode.Open, FileAccess.Read)).Message);

            var files = XamlTitle();
            // Each bad pack is checked separately: one drops b/two.png, one adds a second .xaml,
            // one uses a .txt source, and one adds another one.png in a different folder. The last
            // message must name the clashing file.
            Assert.Equal("缺少two.png资源文件", Assert.Throws<Exception>(() => Pack(files.Take(3).ToList(), "m.ntf")).Message);
            Assert.Equal("请明确.xaml字幕文件", Assert.Throws<Exception>(() => Pack(files.Concat(new[] { Write("c/other.xaml", "<a/>") }).ToList(), "x.ntf")).Message);
            Assert.Equal("不支持.txt字幕文件", Assert.Throws<Exception>(() => Pack(new List<string> { Write("t.txt", "x") }, "e.ntf")).Message);
            Assert.Contains("one.png", Assert.Throws<Exception>(() => Pack(files.Concat(new[] { Write("c/one.png", "again") }).ToList(), "d.ntf")).Message);

            // With no validation set, opening still works, but Visible and GetOriginTitle throw.
            NortaRixTitleFile.GobalValidation = null;
            using (var file = NortaRixTitleFile.Open(Pack(files, "v.ntf"), FileMode.Open, FileAccess.Read))
            {
                Assert.Equal("The Validation is null", Assert.Throws<Exception>(() => file.Visible).Message);
                Assert.Equal("The Validation is null", Assert.Throws<Exception>(() => file.GetOriginTitle()).Message);
            }
        }

        [Fact]
        public void EncryptingWithoutAKeyFailsClearly()
        {
            // The example program is reached by climbing four levels from the test output
            // directory and is run under mono. It must exit with code 1 and print the missing-key
            // message on standard output.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "examples", "TitleFileExample", "bin", "Debug", "net48", "TitleFileExample.exe");
            var files = XamlTitle();
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" pack \"" + Path.Combine(dir, "k.ntf") + "\" " + string.Join(" ", files.Select(f => "\"" + f + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The child gets a copy of this process's environment, so the variable set by the
            // static constructor has to be removed here.
            psi.EnvironmentVariables.Remove("TALDEFEN_KEY");
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(1, p.ExitCode);
                Assert.Contains("No AES key is set", output);
            }
        }

        class Recorder : ProgressListener
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Each call is recorded as a letter, the id and the percentage, so OnProgress("a", …,
            /// 5) becomes "pa5". The lock covers calls that arrive from another thread.
            /// </summary>
            public void OnProgress(string id, ProgressType type, int precent, Exception ex) { lock (Calls) Calls.Add("p" + id + precent); }
            public void OnEncryptionProgress(string id, ProgressType type, int precent, Exception ex) { lock (Calls) Calls.Add("e" + id + precent); }
            public void OnComplete(string id, ProgressType type, Exception ex) { lock (Calls) Calls.Add("c" + id); }
        }

        [Fact]
        public void ProgressReachesEveryListenerInOrder()
        {
            var first = new Recorder();
            var second = new Recorder();
            ProgressDispatcher.Instance.AddHandler(first);
            ProgressDispatcher.Instance.AddHandler(second);
            var expected = new List<string>();
            // Thirty interleaved progress and encryption-progress calls, then one completion, give
            // 61 expected entries.
            for (var i = 0; i < 30; i++)
            {
                ProgressDispatcher.Instance.OnProgress("a", ProgressType.ReadOriginTitle, i, null);
                ProgressDispatcher.Instance.OnEncryptionProgress("b", ProgressType.EncryptOriginTile, i, null);
                expected.Add("pa" + i);
                expected.Add("eb" + i);
            }
            ProgressDispatcher.Instance.OnComplete("c", ProgressType.EncryptDataTransfer, null);
            expected.Add("cc");
            // Waits up to about five seconds for the second listener to receive all 61 entries.
            // The first listener is checked only by the assertion below.
            for (var i = 0; i < 100 && second.Calls.Count < expected.Count; i++) Thread.Sleep(50);
            ProgressDispatcher.Instance.RemoveHandler(first);
            ProgressDispatcher.Instance.RemoveHandler(second);
            Assert.Equal(expected, first.Calls);
            Assert.Equal(expected, second.Calls);
        }
    }
}
