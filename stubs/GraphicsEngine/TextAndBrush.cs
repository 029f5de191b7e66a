// Part of the stand-in for the maker's Direct2D title engine (see GraphicsEngine.cs): text
// objects, brushes, bitmap sources, fonts and the font helper.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GraphicsEngine
{
    public class TextObject : GraphicsObject
    {
        public TextObject(GraphicsComposition composition) : base(composition)
        {
            Fill = new GraphicsBrush(composition);
            FontWeight = GraphicsFontWeight.Normal;
        }

        public string Text { get; set; }
        public string FontFamily { get; set; }
        public float FontSize { get; set; }
        public float LineSpacing { get; set; }
        public GraphicsFontWeight FontWeight { get; set; }
        public GraphicsFontStyle FontStyle { get; set; }
        public GraphicsTextAlign TextAlign { get; set; }
        public GraphicsAutoSize AutoSize { get; set; }
        public bool IgnoreOverhang { get; set; }
        public List<GraphicsTextDecoration> TextDecorations { get; } = new List<GraphicsTextDecoration>();
        public GraphicsBrush Fill { get; private set; }

        internal override XElement ToXml()
        {
            var xml = base.ToXml();
            xml.Add(new XAttribute("FontFamily", FontFamily ?? ""),
                new XAttribute("FontSize", FontSize.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("LineSpacing", LineSpacing.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("FontWeight", FontWeight), new XAttribute("FontStyle", FontStyle),
                new XAttribute("TextAlign", TextAlign), new XAttribute("AutoSize", AutoSize),
                new XAttribute("Decorations", string.Join(" ", TextDecorations.Select(d => d.Location))),
                Fill.ToXml(), new XElement("Content", Text ?? ""));
            return xml;
        }
    }

    public class GraphicsBrush
    {
        internal GraphicsBrush(GraphicsComposition composition)
        {
            Bitmap = new GraphicsBitmapSource(composition);
        }

        public GraphicsBrushType Type { get; set; }
        public ColorF Color { get; set; }
        public GraphicsBitmapSource Bitmap { get; private set; }

        internal XElement ToXml()
        {
            return new XElement("Fill", new XAttribute("Type", Type),
                Type == GraphicsBrushType.Bitmap ? new XAttribute("Bitmap", Bitmap.EntryName) : new XAttribute("Color", Color));
        }
    }

    /// <summary>
    /// A bitmap file that GetResource reads into memory; it never stays pending.
    /// </summary>
    public class GraphicsBitmapSource
    {
        public GraphicsBitmapSource(GraphicsComposition composition)
        {
        }

        public string Source { get; set; }
        public bool Pending { get; private set; }
        internal byte[] Data { get; private set; }
        internal string EntryName { get { return "bitmaps/" + Path.GetFileName(Source ?? ""); } }

        public void GetResource()
        {
            Data = File.ReadAllBytes(Source);
        }
    }

    public struct ColorF
    {
        public ColorF(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public float R { get; private set; }
        public float G { get; private set; }
        public float B { get; private set; }
        public float A { get; private set; }

        /// <summary>
        /// #AARRGGBB.
        /// </summary>
        public override string ToString()
        {
            Func<float, int> b = v => (int)Math.Round(v * 255);
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", b(A), b(R), b(G), b(B));
        }
    }

    public struct GraphicsVector
    {
        public GraphicsVector(float x, float y, float z = 0)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; private set; }
        public float Y { get; private set; }
        public float Z { get; private set; }
    }

    public class GraphicsTextDecoration
    {
        public GraphicsTextDecorationLocation Location { get; set; }
    }

    public class GraphicsFont
    {
        public string FamilyName { get; internal set; }
        /// <summary>
        /// The face name, such as "Regular" or "Bold".
        /// </summary>
        public string Name { get; internal set; }
        public int Weight { get; internal set; }
        public GraphicsFontStyle Style { get; internal set; }
    }

    public enum GraphicsBrushType { Color, Bitmap }
    public enum GraphicsTextAlign { Left, Right, Center, Justify }
    public enum GraphicsAutoSize { None, WidthAndHeight }
    public enum GraphicsFontStyle { Normal, Oblique, Italic }
    public enum GraphicsTextDecorationLocation { Underline, Strikethrough, Overline }
    public enum GraphicsFontWeight { Thin = 100, ExtraLight = 200, Light = 300, Normal = 400, Medium = 500, SemiBold = 600, Bold = 700, ExtraBold = 800, Black = 900 }
}

namespace D2DEngine
{
    using GraphicsEngine;

    public static class DWriteFontHelper
    {
        /// <summary>
        /// Each installed family's regular, bold, italic and bold italic faces, where it has them.
        /// </summary>
        public static GraphicsFont[] GetFonts()
        {
            var faces = new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic };
            using (var fonts = new InstalledFontCollection())
            {
                return fonts.Families.SelectMany(f => faces.Where(f.IsStyleAvailable).Select(s => new GraphicsFont
                {
                    FamilyName = f.Name,
                    Name = s == FontStyle.Regular ? "Regular" : s.ToString().Replace(", ", " "),
                    Weight = s.HasFlag(FontStyle.Bold) ? 700 : 400,
                    Style = s.HasFlag(FontStyle.Italic) ? GraphicsFontStyle.Italic : GraphicsFontStyle.Normal
                })).ToArray();
            }
        }
    }

    /// <summary>
    /// Stands for the Direct2D device factory; there is no device.
    /// </summary>
    public class DummyFactory : IDisposable
    {
        public object Device { get; } = new object();

        public void Dispose()
        {
        }
    }
}
