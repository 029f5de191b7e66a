/*
 * Checks the PSD importer as a separate process, feeding it files made by PsdBuilder and reading
 * back the gtzip it writes, its temp log or the bug tool's log. Import runs the importer under
 * mono with the PSD and target paths, the way its start command does, and returns what it logged,
 * so an empty string means no message. The engine-data templates supply the text settings that the
 * first test expects to see mapped, scaled to the file's resolution, into the template's text
 * elements.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class PsdImportTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTDesigner.PSD.exe");
        static readonly string Log = Path.Combine(Path.GetTempPath(), "GTDesigner.PSD.log");
        static readonly string ToolLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BugReport.log");

        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Runs the importer as its start command does and returns its temp log ("" when none).
        /// </summary>
        private static string Import(string psd, string dest)
        {
            // Deleting first keeps a log left by an earlier run from counting as this one's.
            File.Delete(Log);
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" \"" + psd + "\" \"" + dest + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit(60000);
            }
            return File.Exists(Log) ? File.ReadAllText(Log) : "";
        }

        /// <summary>
        /// Font 1 points into FontSet at Arial-BoldMT, Justification 2 is expected as Center and
        /// the fill values 1, 1, 0, 0 as #FFFF0000; the text itself goes into the Editor entry.
        /// </summary>
        private const string PointText = "<< /EngineDict << /Editor << /Text {0} >> /ParagraphRun << /RunArray [ << /ParagraphSheet << /Properties << /Justification 2 >> >> >> ] >>"
            + " /StyleRun << /RunArray [ << /StyleSheet << /StyleSheetData << /Font 1 /FontSize 36.0 /AutoLeading false /Leading 40.0 /Underline true"
            + " /FillColor << /Type 1 /Values [ 1.0 1.0 .0 0.0 ] >> >> >> >> ] >> >> /ResourceDict << /FontSet [ << /Name (AdobeInvisFont) >> << /Name (Arial-BoldMT) >> ] >> >>";
        /// <summary>
        /// A 400 × 100 box, Justification 1 (expected as Right), faux italic and strikethrough.
        /// </summary>
        private const string ParagraphText = "<< /EngineDict << /ParagraphRun << /RunArray [ << /ParagraphSheet << /Properties << /Justification 1 >> >> >> ] >>"
            + " /Rendered << /Shapes << /Children [ << /ShapeType 1 /Cookie << /Photoshop << /ShapeType 1 /BoxBounds [ 0.0 0.0 400.0 100.0 ] >> >> >> ] >> >> >>"
            + " /ResourceDict << /FontSet [ << /Name {0} >> ] /StyleSheetSet [ << /StyleSheetData << /Font 0 /FontSize 24.0 /FauxItalic true /Strikethrough true >> >> ] >> >>";

        [Fact]
        public void ImportTurnsGroupsPicturesAndTextIntoATemplate()
        {
            var psd = Path.Combine(dir, "in.psd");
            // At 144 dpi, twice the builder's default of 72, font sizes and leading are expected
            // to double: 36 gives 72, 40 gives 80, 24 gives 48.
            new PsdBuilder(1920, 1080, 144)
                .Picture("Back", new Rectangle(10, 10, 50, 50), Color.Blue, hidden: true, locked: true)
                .GroupStart()
                .Picture("Big.png", new Rectangle(100, 100, 300, 250), Color.Red, rle: true)
                .Picture("Small", new Rectangle(1850, 500, 100, 80), Color.Green)
                .GroupEnd("Group")
                .Text("标题", new Rectangle(200, 800, 400, 50), "你好", PointText)
                .Text("Para", new Rectangle(600, 300, 380, 90), "Line", ParagraphText)
                .Save(psd);
            var dest = Path.Combine(dir, "out", "title.gtzip");
            Assert.Equal("", Import(psd, dest));

            XElement doc;
            using (var zip = ZipFile.OpenRead(dest))
            {
                doc = XElement.Load(zip.GetEntry("document.xml").Open());
                // document.xml, the red bitmap f.2.png and two more entries.
                Assert.Equal(4, zip.Entries.Count);
                using (var bmp = new Bitmap(zip.GetEntry("bitmaps/f.2.png").Open()))
                {
                    // (150, 125) lies inside the red layer, so the RLE channels must have decoded
                    // to red.
                    Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(150, 125).ToArgb());
                }
            }
            Func<XElement, string, string> a = (e, n) => e.Attribute(n).Value;
            var layers = doc.Elements("Layer").ToList();
            // Layers outside any group land in a first layer with an empty name; the group becomes
            // a layer named Group.
            Assert.Equal(new[] { "", "Group" }, layers.Select(l => a(l, "Name")));

            var back = layers[0].Element("Image");
            // The hidden, locked picture keeps its bounds and comes out with Visible false and
            // Locked true.
            Assert.Equal("Back|10|10|50|50|false|true", string.Join("|", new[] { "Name", "X", "Y", "Width", "Height", "Visible", "Locked" }.Select(n => a(back, n))));

            var big = layers[1].Element("Rectangle");
            // Big.png becomes a Rectangle named Bigpng, without the dot, filled with the bitmap.
            Assert.Equal("Bigpng|100|100|300|250|bitmaps/f.2.png", string.Join("|", a(big, "Name"), a(big, "X"), a(big, "Y"), a(big, "Width"), a(big, "Height"), a(big.Element("Fill"), "Bitmap")));
            var small = layers[1].Element("Image");
            // Small starts at x 1850 on a 1920-wide canvas, so its 100-pixel width is cut to 70.
            Assert.Equal("Small|1850|500|70|80", string.Join("|", new[] { "Name", "X", "Y", "Width", "Height" }.Select(n => a(small, n))));

            var texts = layers[0].Elements("Text").ToList();
            var point = texts[0];
            // The point text keeps its name from the luni block, maps Arial-BoldMT to Arial with
            // Bold and sizes itself (WidthAndHeight); its 400 × 50 rectangle is expected as 418 ×
            // 58.
            Assert.Equal("标题|你好|Arial|72|80|Bold|Center|WidthAndHeight|Underline|#FFFF0000|200|800|418|58",
                string.Join("|", a(point, "Name"), point.Element("Content").Value, a(point, "FontFamily"), a(point, "FontSize"), a(point, "LineSpacing"), a(point, "FontWeight"),
                    a(point, "TextAlign"), a(point, "AutoSize"), a(point, "Decorations"), a(point.Element("Fill"), "Color"), a(point, "X"), a(point, "Y"), a(point, "Width"), a(point, "Height")));
            var para = texts[1];
            // The paragraph text takes its size from the 400 × 100 box rather than the 380 × 90
            // layer rectangle, and does not size itself.
            Assert.Equal("Right|None|Strikethrough|Italic|48|600|300|400|100",
                string.Join("|", a(para, "TextAlign"), a(para, "AutoSize"), a(para, "Decorations"), a(para, "FontStyle"), a(para, "FontSize"), a(para, "X"), a(para, "Y"), a(para, "Width"), a(para, "Height")));
        }

        [Fact]
        public void WrongSizesAndUnreadableFilesLeaveAMessageAndNoTemplate()
        {
            var psd = Path.Combine(dir, "small.psd");
            // 1000 × 1000 is not among the accepted sizes, which the message lists as 1920x1080
            // and 1280x720.
            new PsdBuilder(1000, 1000).Picture("p", new Rectangle(0, 0, 10, 10), Color.Red).Save(psd);
            var dest = Path.Combine(dir, "a.gtzip");
            var log = Import(psd, dest);
            Assert.Contains("不支持尺寸为1000x1000的PSD文件", log);
            Assert.Contains("1920x1080 1280x720", log);
            Assert.False(File.Exists(dest));

            var text = Path.Combine(dir, "notes.psd");
            // A text file with a .psd name must fail to load, with a message that starts by naming
            // the file.
            File.WriteAllText(text, "not a picture");
            Assert.StartsWith("无法加载：notes.psd", Import(text, dest));
            Assert.False(File.Exists(dest));
        }

        [Fact]
        public void AFailedWriteIsReportedThroughTheBugTool()
        {
            var psd = Path.Combine(dir, "in.psd");
            new PsdBuilder(1280, 720).Picture("p", new Rectangle(0, 0, 10, 10), Color.Red).Save(psd);
            // The target path is an existing folder, so writing the gtzip there has to fail.
            var dest = Directory.CreateDirectory(Path.Combine(dir, "taken")).FullName;
            File.Delete(ToolLog);
            Import(psd, dest);

            // Waits up to 100 × 50 ms for the importer's call to the tool.
            for (var i = 0; i < 100 && !File.Exists(ToolLog); i++) System.Threading.Thread.Sleep(50);
            var call = File.ReadAllLines(ToolLog).Single().Split('\t');
            // The tool gets 3 first and then a report, written under Logs\Temp in the user's
            // documents folder, that names the target.
            Assert.Equal("3", call[0]);
            var temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NortaRixGTDesigner", "Logs", "Temp");
            Assert.Equal(temp.Replace('\\', '/'), Path.GetDirectoryName(call[1]).Replace('\\', '/'));
            Assert.Contains(dest, File.ReadAllText(call[1]));
            // Nothing may be left inside the target folder after the failure.
            Assert.Empty(Directory.GetFileSystemEntries(dest));
        }
    }
}
