/*
 * Command-line converter that reads a PSD file and saves it as a graphics document at a second
 * path. Main checks the arguments and calls PSDImport.Import, which wraps ImportGraphicsMill with
 * cleanup, bug reporting and logging of any user-facing message. The PSD is read twice: a
 * System.Drawing.PSD PsdFile supplies decoded layer pixels, and a PsdReader supplies the canvas
 * size and the grouped frame tree. ImportToLayerFromGroup and ImportToLayer walk that tree,
 * turning text frames into text objects and other frames into canvas-clipped images. Each sized
 * frame is paired with a pixel layer through a shared running index. Temporary PNG files live in a
 * per-run folder that is deleted at the end.
 */
using Aurigma.GraphicsMill.Codecs.Psd;
using D2DEngine;
using GraphicsEngine;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.PSD;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace GTDesigner.PSD
{
    /// <summary>
    /// Entry point; expects the PSD path first and the output path second.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns silently, with no message or log, when there are fewer than two arguments, the
        /// PSD file does not exist or the output path is blank.
        /// </summary>
        static void Main(string[] args)
        {
            if (args == null || args.Length < 2) return;
            if (!File.Exists(args[0]))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(args[1])) return;
            Trace.WriteLine("PSD 开始 args[0]:" + args[0]);
            Trace.WriteLine("PSD 开始 args[1]:" + args[1]);
            PSDImport.Import(args[0], args[1]);
        }

    }


    static class PSDImport
    {
        /// <summary>
        /// On failure, deletes any partly written output, files a bug report and pauses one second
        /// before returning. The message from ImportGraphicsMill, such as a size or access problem,
        /// is logged in finally. Because out writes go straight to msg, a message set before an
        /// exception is logged as well.
        /// </summary>
        internal static void Import(string psdPath, string gtPath)
        {
            string msg = "";
            try
            {
                ImportGraphicsMill(psdPath, gtPath, out msg);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                DeleteFile(gtPath);
                BugReporter.ReportBug(ex, false);
                Thread.Sleep(1000);
            }
            finally
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    WriteLog(msg);
                    Trace.WriteLine(msg);
                }
            }
        }

        /// <summary>
        /// Overwrites rather than appends a file named after this assembly in the user's temp
        /// folder, so only the latest message is kept; write errors are only traced.
        /// </summary>
        static void WriteLog(string content)
        {
            try
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name + ".log"), content);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Returns true when the file is gone afterwards, including when it never existed, and
        /// false when deletion throws.
        /// </summary>
        static bool DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts only exact matches of the text WxH against the twelve listed sizes, which cover
        /// landscape and portrait orientations. For example, 1920x1080 passes, while 1920x1081
        /// fails and the tip names the rejected size followed by all allowed sizes separated by
        /// spaces. On success the tip stays empty.
        /// </summary>
        static bool CheckDimensions(int w, int h, out string dimensionsTip)
        {
            dimensionsTip = "";

            var dimensions = w + "x" + h;
            string[] rightDimensions ={
                                "1920x1080","1280x720","3840x2160","4096x2304",
                                "720x405","853x480","1080x1920","720x1080",
                                "2160x3840","2304x4096","405x720","480x853"
                                };
            foreach (var d in rightDimensions)
            {
                if (d == dimensions)
                    return true;
            }

            dimensionsTip = "字幕编辑器不支持尺寸为" + dimensions + "的PSD文件，尺寸必须是下列任何一种：\n" + string.Join(" ", rightDimensions);
            return false;
        }
        internal static void ImportGraphicsMill(string szFilename, string szDest, out string dimensionsTip)
        {
            // Creates the output folder first so the final Save has somewhere to write.
            var destDir = Path.GetDirectoryName(szDest);
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // A fresh GUID folder (32 hex digits, no dashes) for each run separates its PNG files;
            // szTemp is the base that each PNG extends to f.<frame index>.png.
            var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);  //  创建一个临时目录
            var szTemp = Path.Combine(tempDir, "f");
            System.Drawing.PSD.PsdFile psdReader = null;
            try
            {
                IEnumerable<Layer> layers;
                try
                {
                    // Load and Layers run right away, so file errors reach the catches below; only
                    // the Where filter is deferred and runs again each time ImportToLayer looks up
                    // a layer by position.
                    psdReader = new System.Drawing.PSD.PsdFile();
                    // PS中工作需要有个文字框用于标识文字位置和宽高，释放的PSD有的带有，但GraphicsMill读取到空的文本图层，进而导入到字幕中，显示为1个像素，
                    // 为解决此问题，需要将这些空的图层过滤掉
                    layers = psdReader.Load(szFilename).Layers.Where(layer => layer.Name != "</Layer group>" && layer.Rect != Rectangle.Empty);
                }
                catch (IOException)
                {
                    // An unreadable or inaccessible file ends the import with a message and a
                    // normal return, so Import neither deletes the output nor reports a bug.
                    dimensionsTip = "无法加载：" + Path.GetFileName(szFilename) + "\n请检测该文件是否为一个有效的psd文件！";
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    dimensionsTip = "无法加载：" + Path.GetFileName(szFilename) + "\n请检测该文件是否可被当前系统账户访问！";
                    return;
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // This reader supplies the canvas size and frame tree; a size outside the allowed
                // list returns before any output is written.
                using (PsdReader reader = new PsdReader(szFilename))
                {
                    if (!CheckDimensions(reader.Width, reader.Height, out dimensionsTip))
                        return;
                    // Loaded before any frame is processed so that GetFont can search the
                    // installed fonts.
                    m_Fonts = D2DEngine.DWriteFontHelper.GetFonts();
                    using (DummyFactory factory = new DummyFactory())
                    {
                        GraphicsDocument graphicsDocument = new GraphicsDocument(reader.Width, reader.Height);
                        using (GraphicsComposition graphicsComposition = new GraphicsComposition(factory.Device, graphicsDocument))
                        {
                            // totalLayers is the running position in the filtered layers and rises
                            // once per frame with non-zero width and height, in visiting order, so
                            // images match their pixel layers only while both orders agree. depth
                            // starts at -1 so that top-level groups are handled at depth 0.
                            int totalLayers = 0; //层数
                            int depth = -1;
                            foreach (Aurigma.GraphicsMill.Codecs.Psd.PsdFrame frame in reader.GroupedFrames)
                            {
                                // A frame that throws is traced and skipped, so the rest of the
                                // document still imports.
                                try
                                {
                                    ImportToLayerFromGroup(szTemp, graphicsComposition, frame, layers, depth, ref totalLayers);
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.ToString());
                                }

                            }
                            ((GraphicsEngine.GraphicsDocumentXML)graphicsComposition.ToZip(true)).Save(szDest);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                try
                {
                    // Removes the temporary PNGs whether the import succeeded or not, ignoring
                    // delete errors; the PSD reader is disposed after the lazy layer filter can no
                    // longer run.
                    Directory.Delete(tempDir, true);
                }
                catch
                {
                }
                if (psdReader != null)
                    psdReader.Dispose();
            }
        }

        /// <summary>
        /// 导入组
        /// </summary>
        /// <param name="szTemp">临时文件路径</param>
        /// <param name="graphicsComposition">当前文档</param>
        /// <param name="groupedFrame">解析到的图层</param>
        /// <param name="layers">通过框架读取到的图层数据</param>
        /// <param name="depth">组嵌套的深度</param>
        /// <param name="index">图层的索引</param>
        static void ImportToLayerFromGroup(string szTemp, GraphicsComposition graphicsComposition, PsdFrame groupedFrame, IEnumerable<Layer> layers, int depth, ref int index)
        {
            // Each call starts with no layer and a zero count, so nothing carries over between
            // sibling frames.
            LayerObject layerObject = null;
            int groupedFrameCount = 0;
            depth++;
            if (groupedFrame is PsdGroupFrame)
            {
                var groupFrame = (PsdGroupFrame)groupedFrame;

                // layerObject is still null here, so every group gets a new layer that copies the
                // group's visibility and lock state.
                if (layerObject == null || layerObject.Composition.Objects.Count() > 0)
                {
                    layerObject = graphicsComposition.AddLayer();
                    layerObject.Visible = groupedFrame.IsVisible;
                    layerObject.Locked = groupedFrame.IsLocked;
                }

                // Nested groups recurse and get their own layers; other children go into this
                // group's layer.
                foreach (PsdFrame frame in groupFrame.Frames)
                {
                    if (frame is PsdGroupFrame)
                    {
                        ImportToLayerFromGroup(szTemp, graphicsComposition, frame, layers, depth, ref index);
                    }
                    else
                    {
                        ImportToLayer(graphicsComposition, layerObject, frame, szTemp, layers, ref index);
                    }
                }

                // Only top-level groups (depth 0 after the increment) have their layer cropped;
                // nested groups keep theirs as built.
                if (depth < 1)
                {
                    layerObject?.CropLayer();
                }
                //数量等于0不设置名称和保留为空层
                var count = layerObject.Composition.Objects.Length;
                // A group whose layer received objects is named from the group name, made unique;
                // an empty group leaves an unnamed empty layer and falls through to the fallback
                // below.
                if (count > 0)
                {
                    layerObject.Name = graphicsComposition.CreateUniqueName(groupedFrame.Name);
                    layerObject = null;
                }
                groupedFrameCount += count;
            }
            else
            {
                // groupedFrameCount is always 0 here, so a frame outside any group goes into the
                // composition's first object cast to a layer; a non-layer there throws, and the
                // caller's per-frame catch logs it.
                if (groupedFrameCount == 0)
                {
                    layerObject = (LayerObject)graphicsComposition.Objects[0];  //图层组下的第一图层使用同一个图层容器
                }
                else
                {
                    if (layerObject == null)
                    {
                        layerObject = graphicsComposition.AddLayer();
                        layerObject.Visible = groupedFrame.IsVisible; //可见性
                        layerObject.Locked = groupedFrame.IsLocked;
                    }
                }

                ImportToLayer(graphicsComposition, layerObject, groupedFrame, szTemp, layers, ref index);
                groupedFrameCount += 1;
            }

            //若数量为0，取第一个图层添加
            if (groupedFrameCount == 0)
            {
                // Reached only for a group that produced no objects: the group frame itself goes
                // through ImportToLayer into the first layer, where a sized frame is treated as an
                // image and uses up a layer index.
                layerObject = (LayerObject)graphicsComposition.Objects[0];  //图层组下的第一图层使用同一个图层容器
                ImportToLayer(graphicsComposition, layerObject, groupedFrame, szTemp, layers, ref index);
            }
        }

        /// <summary>
        /// Linear, case-sensitive search for an installed font whose family and face names, joined
        /// by one space, equal the text; family Foo with face Bold matches only "Foo Bold". Returns
        /// null when nothing matches.
        /// </summary>
        static GraphicsEngine.GraphicsFont GetFont(string fontFamily)
        {
            foreach (var f in m_Fonts)
            {
                if (0 == string.CompareOrdinal(fontFamily, f.FamilyName + " " + f.Name))
                    return f;
            }
            return null;
        }
        /// <summary>
        /// 把图形框架添加图层中
        /// </summary>
        /// <param name="graphicsComposition">当前文档</param>
        /// <param name="layerObject">图层对象</param>
        /// <param name="psdFrame">图形框架</param>
        /// <param name="szTemp">临时文件路径</param>
        /// <param name="layers">通过框架读取到的图层数据</param>
        /// <param name="index">图层的索引</param>
        static void ImportToLayer(GraphicsComposition graphicsComposition, LayerObject layerObject, PsdFrame psdFrame, string szTemp, IEnumerable<Layer> layers, ref int index)
        {
            // Frames with zero width or height are skipped entirely and, because the try sits
            // inside this test, do not advance index.
            if (psdFrame.Width > 0 && psdFrame.Height > 0)
            {
                try
                {
                    GraphicsObject result = null;
                    PsdTextFrame textFrame;
                    if (psdFrame is PsdTextFrame)  //说明是文本图层
                    {
                        textFrame = (PsdTextFrame)psdFrame;
                        TextObject text = new TextObject(layerObject.Composition);
                        text.Text = textFrame.Text;
                        // The part before the first hyphen becomes the family; the second part is
                        // checked for style words.
                        var font = textFrame.Font.Name.Split('-');

                        // Point sizes are converted to pixels by DpiX/72, so 24 pt at 144 dpi
                        // becomes 48.
                        text.LineSpacing = textFrame.Leading * (textFrame.DpiX / 72.0f);
                        text.FontSize = textFrame.FontSize * (textFrame.DpiX / 72.0f);
                        text.IgnoreOverhang = true; //忽略两边空格
                        if (textFrame.Font.Bold)
                        {
                            text.FontWeight = GraphicsFontWeight.Bold;
                        }
                        if (textFrame.Font.Italic)
                        {
                            text.FontStyle = GraphicsFontStyle.Italic;
                        }
                        if (font.Length > 1)
                        {
                            if (font[1].ToLower().Contains("italic"))
                            {
                                text.FontStyle = GraphicsFontStyle.Italic;
                            }
                            if (font[1].ToLower().Contains("bold"))
                            {
                                text.FontWeight = GraphicsFontWeight.Bold;
                            }
                        }

                        // Replaces any bold weight set above with the frame's numeric weight, so
                        // only the italic choices above survive unless GetFont finds a font.
                        text.FontWeight = (GraphicsFontWeight)textFrame.Font.Weight;
                        text.FontFamily = font[0];
                        var f = GetFont(font[0]);
                        // A matched installed font replaces family, weight and style together.
                        if (f != null)
                        {
                            text.FontFamily = f.FamilyName;
                            text.FontWeight = (GraphicsFontWeight)f.Weight;
                            text.FontStyle = f.Style;
                        }
                        // Justifications other than these four keep the text object's default
                        // alignment.
                        switch (textFrame.Justification)
                        {
                            case TextJustification.FullJustifyAll:
                                text.TextAlign = GraphicsTextAlign.Justify;
                                break;
                            case TextJustification.Right:
                                text.TextAlign = GraphicsTextAlign.Right;
                                break;
                            case TextJustification.Left:
                                text.TextAlign = GraphicsTextAlign.Left;
                                break;
                            case TextJustification.Center:
                                text.TextAlign = GraphicsTextAlign.Center;
                                break;
                        }
                        if (textFrame.Underline)
                        {
                            GraphicsTextDecoration decoration = new GraphicsTextDecoration();
                            decoration.Location = GraphicsTextDecorationLocation.Underline;
                            text.TextDecorations.Add(decoration);
                        }

                        if (textFrame.Strikeout)
                        {
                            GraphicsTextDecoration decoration = new GraphicsTextDecoration();
                            decoration.Location = GraphicsTextDecorationLocation.Strikethrough;
                            text.TextDecorations.Add(decoration);
                        }
                        var color = textFrame.Color.ToGdiPlusColor();
                        // Channels are scaled from 0–255 to 0–1, so 255 gives 1.0 and 128 about
                        // 0.502.
                        ColorF colorF = new GraphicsEngine.ColorF((float)(color.R / 255.0), (float)(color.G / 255.0), (float)(color.B / 255.0), (float)(color.A / 255.0));
                        text.Fill.Type = GraphicsEngine.GraphicsBrushType.Color;
                        text.Fill.Color = colorF;
                        result = text;
                        //计算矩形大小
                        var rect = textFrame.TextBox;
                        // Without a stored text box, the box is the frame bounds plus eight pixels
                        // of height, widened by six pixels per twelve units of font size with a
                        // minimum of six (36 adds 18). Default, left or centred text then
                        // auto-sizes, while right and justified text keeps this box.
                        if (rect.IsEmpty)
                        {
                            rect.X = textFrame.X;
                            rect.Y = textFrame.Y;
                            rect.Width = textFrame.Width + Math.Max(1, textFrame.FontSize / 12) * 6;
                            rect.Height = textFrame.Height + 8;
                            if (text.TextAlign != GraphicsTextAlign.Right && text.TextAlign != GraphicsTextAlign.Justify)
                            {
                                text.AutoSize = GraphicsAutoSize.WidthAndHeight;
                            }
                        }
                        result.Dimensions = new GraphicsEngine.GraphicsVector(rect.Width, rect.Height, 0);
                        result.Location = new GraphicsEngine.GraphicsVector(rect.X, rect.Y);
                    }
                    else//图片
                    {
                        // Takes the pixel layer at the running index; past the end the frame is
                        // dropped, but finally still advances index.
                        Layer layer = layers.ElementAtOrDefault(index);
                        if (layer == null)
                            return;
                        Bitmap bmp = System.Drawing.PSD.ImageDecoder.DecodeImage(layer);
                        if (bmp == null)
                            return;
                        //这里会重新计算图片的宽高
                        int width = psdFrame.Width;
                        int height = psdFrame.Height;
                        // Trims whatever lies beyond the right and bottom canvas edges: on a
                        // 1920-wide canvas, X 1800 with Width 300 leaves a width of 120.
                        if (psdFrame.X + psdFrame.Width > graphicsComposition.Width)
                        {
                            width -= psdFrame.X + psdFrame.Width - graphicsComposition.Width;
                        }
                        if (psdFrame.Y + psdFrame.Height > graphicsComposition.Height)
                        {
                            height -= psdFrame.Y + psdFrame.Height - graphicsComposition.Height;
                        }
                        int cropX = 0, cropY = 0;
                        // A negative offset shortens the size and becomes a draw offset that
                        // shifts the image left or up: X -50 with Width 300 gives width 250 and
                        // cropX -50.
                        if (psdFrame.X < 0)
                        {
                            width += psdFrame.X;
                            cropX = psdFrame.X;
                        }
                        if (psdFrame.Y < 0)
                        {
                            height += psdFrame.Y;
                            cropY = psdFrame.Y;
                        }
                        // Crop disposes the decoded bitmap and returns null when nothing visible
                        // remains, which drops the frame.
                        bmp = Crop(bmp, cropX, cropY, width, height);
                        if (bmp == null)
                        {
                            return;
                        }
                        using (bmp)
                        {
                            // One PNG per frame index under the per-run temp folder.
                            string szFilename = szTemp + "." + psdFrame.Index.ToString() + ".png";
                            bmp.Save(szFilename);

                            // Bitmaps wider or taller than 204 pixels become a rectangle with a
                            // bitmap fill; smaller ones become image objects.
                            if (bmp.Width > 204 || bmp.Height > 204)
                            {
                                var rect = new GraphicsEngine.RectangleObject(layerObject.Composition);
                                rect.Fill.Type = GraphicsEngine.GraphicsBrushType.Bitmap;
                                var bitmapSource = (GraphicsEngine.GraphicsBitmapSource)rect.Fill.Bitmap;
                                bitmapSource.Source = szFilename;
                                bitmapSource.GetResource();
                                // Blocks, polling every 100 ms with no time limit, until the
                                // bitmap has loaded, so the resource is ready before the object is
                                // added.
                                while (bitmapSource.Pending)
                                {
                                    Thread.Sleep(100);
                                }
                                result = rect;
                            }
                            else
                            {
                                var image = new GraphicsEngine.ImageObject(layerObject.Composition);
                                var bitmapSource = new GraphicsEngine.GraphicsBitmapSource(graphicsComposition);
                                bitmapSource.Source = szFilename;
                                bitmapSource.GetResource();
                                while (bitmapSource.Pending)
                                {
                                    Thread.Sleep(100);
                                }
                                image.Bitmap = bitmapSource;
                                result = image;
                            }
                            // The size is that of the cropped bitmap, and the position is clamped
                            // to 0 because the parts left of or above the canvas were cut off.
                            result.Dimensions = new GraphicsEngine.GraphicsVector(bmp.Width, bmp.Height);
                            var x = Math.Max(0, psdFrame.X);
                            var y = Math.Max(0, psdFrame.Y);
                            result.Location = new GraphicsEngine.GraphicsVector(x, y);
                        }
                    }
                    if (result != null)
                    {
                        result.Locked = psdFrame.IsLocked;
                        result.Visible = psdFrame.IsVisible;
                        result.Opacity = psdFrame.Opacity;

                        //格式化图层名字
                        var name = FormatName(psdFrame.Name);
                        // Dots are removed and the name is cut to 15 characters before the
                        // composition makes it unique.
                        result.Name = graphicsComposition.CreateUniqueName(name);
                        layerObject.Composition.Add(result, true);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // Runs on success, early return and throw alike, keeping index in step with
                    // the sized frames.
                    index++;
                }
            }
        }
        //图层的名字要先避免非法字符,再防止属性名称重复
        static string FormatName(string szName)
        {
            // "logo.v2.final" becomes "logov2final"; a longer result keeps only its first 15
            // characters.
            szName = szName.Replace(".", "");
            if (szName.Length > 15)
            {
                szName = szName.Substring(0, 15);
            }
            return szName;
        }

        static Bitmap Crop(Bitmap b, int ix, int iy, int w, int h)
        {
            // For 32-bit ARGB, trims fully transparent columns on the right and rows at the
            // bottom, measured within the first w columns and h rows; the left and top edges are
            // kept.
            if (b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb || b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppPArgb)
            {
                unsafe
                {
                    System.Drawing.Imaging.BitmapData bits = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, b.PixelFormat);
                    IntPtr scanPtr = bits.Scan0;

                    byte* ptr = (byte*)scanPtr.ToPointer();
                    int bytes = bits.Stride * bits.Height;
                    int rightX = 0, bottomY = 0;
                    byte alpha;

                    for (int j = 0; j < h; j++)
                    {
                        // Scanning each row from the right, the first non-transparent pixel sets
                        // that row's extent, and rightX is the widest extent over all rows.
                        for (int i = w - 1; i >= 0; i--)
                        {
                            // Alpha is byte 3 of each four-byte pixel; offsets past the locked
                            // buffer are skipped rather than read.
                            int posPixel = (j * bits.Stride) + (i * 4) + 3;
                            if (posPixel < bytes)
                            {
                                alpha = ptr[posPixel];
                            }
                            else
                            {
                                continue;
                            }
                            if (alpha != 0)
                            {
                                if (i + 1 > rightX)
                                {
                                    rightX = i + 1;
                                }
                                break;
                            }
                        }
                    }

                    // Then, only within those columns, the lowest non-transparent pixel of each
                    // column gives bottomY.
                    for (int i = 0; i < rightX; i++)
                    {
                        for (int j = h - 1; j >= 0; j--)
                        {
                            int posPixel = (j * bits.Stride) + (i * 4) + 3;
                            if (posPixel < bytes)
                            {
                                alpha = ptr[posPixel];
                            }
                            else
                            {
                                continue;
                            }

                            if (alpha != 0)
                            {
                                if (j + 1 > bottomY)
                                {
                                    bottomY = j + 1;
                                }
                                break;
                            }
                        }
                    }

                    b.UnlockBits(bits);
                    // A wholly transparent area disposes the source and returns null.
                    if (rightX == 0 | bottomY == 0)
                    {
                        b.Dispose();
                        return null;
                    }

                    // Draws the whole source at (ix, iy) into the trimmed size, so negative
                    // offsets cut off the left and top; the source is disposed and the new bitmap
                    // belongs to the caller.
                    Bitmap cropped = new Bitmap(rightX, bottomY, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(cropped))
                    {
                        g.DrawImage(b, new PointF(ix, iy));
                        b.Dispose();
                        return cropped;
                    }
                }
            }
            if (b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb || b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppPArgb)
            {
                // 64-bit formats are first redrawn at 32 bits and then trimmed by the branch
                // above.
                Bitmap converted = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(converted))
                {
                    g.DrawImage(b, Point.Empty);
                    b.Dispose();
                    return Crop(converted, ix, iy, w, h);
                }
            }
            // Other formats are copied without trimming into 24-bit RGB, which has no alpha. A frame
            // wholly off the canvas has no size left and yields null too.
            if (w <= 0 || h <= 0)
            {
                b.Dispose();
                return null;
            }
            // The source is drawn at (ix, iy) into exactly w by h pixels.
            Bitmap copy = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(copy))
            {
                g.DrawImage(b, new PointF(ix, iy));
                b.Dispose();
                return copy;
            }
        }

        /// <summary>
        /// Installed fonts, refilled at the start of each ImportGraphicsMill run and searched by
        /// GetFont.
        /// </summary>
        static GraphicsEngine.GraphicsFont[] m_Fonts;

    }
}
