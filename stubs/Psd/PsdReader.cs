// Stand-in for Aurigma Graphics Mill's PSD codec (see PsdFile.cs): the frames of a PSD file
// in file order, bottom first, with groups holding their frames.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.PSD;

namespace Aurigma.GraphicsMill.Codecs.Psd
{
    public class PsdReader : IDisposable
    {
        private readonly PsdFile file;

        public PsdReader(string fileName)
        {
            file = new PsdFile().Load(fileName);
            var stack = new Stack<List<PsdFrame>>();
            var current = new List<PsdFrame>();
            foreach (var layer in file.Layers)
            {
                if (layer.SectionType == 3)
                {
                    stack.Push(current);
                    current = new List<PsdFrame>();
                }
                else if ((layer.SectionType == 1 || layer.SectionType == 2) && stack.Count > 0)
                {
                    var group = new PsdGroupFrame(layer, current);
                    current = stack.Pop();
                    current.Add(group);
                }
                else
                {
                    current.Add(layer.Text != null ? new PsdTextFrame(layer) : new PsdFrame(layer));
                }
            }
            while (stack.Count > 0)
            {
                var inner = current;
                current = stack.Pop();
                current.AddRange(inner);
            }
            GroupedFrames = current;
        }

        public int Width { get { return file.Width; } }
        public int Height { get { return file.Height; } }
        public IEnumerable<PsdFrame> GroupedFrames { get; private set; }

        public void Dispose()
        {
            file.Dispose();
        }
    }

    public class PsdFrame
    {
        internal PsdFrame(Layer layer)
        {
            Name = layer.Name;
            X = layer.Rect.X;
            Y = layer.Rect.Y;
            Width = layer.Rect.Width;
            Height = layer.Rect.Height;
            IsVisible = layer.Visible;
            IsLocked = layer.Locked;
            Opacity = layer.Opacity / 255f;
            Index = layer.Index;
        }

        public string Name { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsVisible { get; private set; }
        public bool IsLocked { get; private set; }
        /// <summary>
        /// 0 to 1.
        /// </summary>
        public float Opacity { get; private set; }
        /// <summary>
        /// The layer record's place in the file.
        /// </summary>
        public int Index { get; private set; }
    }

    public class PsdGroupFrame : PsdFrame
    {
        internal PsdGroupFrame(Layer layer, List<PsdFrame> frames) : base(layer)
        {
            Frames = frames;
        }

        public IEnumerable<PsdFrame> Frames { get; private set; }
    }

    public class PsdTextFrame : PsdFrame
    {
        internal PsdTextFrame(Layer layer) : base(layer)
        {
            var info = layer.Text;
            Text = info.Text;
            FontSize = (int)Math.Round(info.FontSize);
            Leading = (float)info.Leading;
            DpiX = info.DpiX;
            Justification = (TextJustification)info.Justification;
            Underline = info.Underline;
            Strikeout = info.Strikethrough;
            TextBox = info.TextBox;
            var bold = info.FauxBold || info.FontName.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0;
            Font = new PsdFont(info.FontName, bold, info.FauxItalic || info.FontName.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0);
            var c = info.Color;
            Color = new RgbColor((byte)Math.Round(c[0] * 255), (byte)Math.Round(c[1] * 255), (byte)Math.Round(c[2] * 255), (byte)Math.Round(c[3] * 255));
        }

        public string Text { get; private set; }
        public PsdFont Font { get; private set; }
        /// <summary>
        /// Whole points.
        /// </summary>
        public int FontSize { get; private set; }
        public float Leading { get; private set; }
        public float DpiX { get; private set; }
        public TextJustification Justification { get; private set; }
        public bool Underline { get; private set; }
        public bool Strikeout { get; private set; }
        public RgbColor Color { get; private set; }
        /// <summary>
        /// The box of paragraph text; empty for point text.
        /// </summary>
        public RectangleF TextBox { get; private set; }
    }

    public class PsdFont
    {
        internal PsdFont(string name, bool bold, bool italic)
        {
            Name = name;
            Bold = bold;
            Italic = italic;
            Weight = bold ? 700 : 400;
        }

        /// <summary>
        /// PostScript name, such as "Arial-BoldMT".
        /// </summary>
        public string Name { get; private set; }
        public bool Bold { get; private set; }
        public bool Italic { get; private set; }
        public int Weight { get; private set; }
    }

    public class RgbColor
    {
        private readonly byte a, r, g, b;

        internal RgbColor(byte a, byte r, byte g, byte b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public Color ToGdiPlusColor()
        {
            return Color.FromArgb(a, r, g, b);
        }
    }

    public enum TextJustification
    {
        Left,
        Right,
        Center,
        FullJustifyLastLineLeft,
        FullJustifyLastLineRight,
        FullJustifyLastLineCenter,
        FullJustifyAll
    }
}
