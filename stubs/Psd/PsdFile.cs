// Stand-in for the outside PSD readers that the importer uses (System.Drawing.PSD here,
// Aurigma.GraphicsMill.Codecs.Psd in PsdReader.cs), which no registry serves. It reads 8-bit
// PSD files for real: header, resolution, layer records, groups, raw and RLE channel data and
// the type-tool data of text layers.
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Drawing.PSD
{
    public class PsdFile : IDisposable
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Horizontal resolution from the resolution resource, 72 when it is absent.
        /// </summary>
        public float DpiX { get; private set; } = 72;
        /// <summary>
        /// Every layer record in file order, bottom first, group markers included.
        /// </summary>
        public List<Layer> Layers { get; } = new List<Layer>();

        /// <summary>
        /// Reads the file; a file that is not an 8-bit PSD throws an IOException.
        /// </summary>
        public PsdFile Load(string fileName)
        {
            using (var reader = new PsdBinaryReader(File.OpenRead(fileName)))
            {
                if (reader.ReadAscii(4) != "8BPS" || reader.ReadInt16() != 1)
                {
                    throw new IOException(fileName + " is not a PSD file");
                }
                reader.Skip(6);
                reader.ReadInt16();
                Height = reader.ReadInt32();
                Width = reader.ReadInt32();
                if (reader.ReadInt16() != 8)
                {
                    throw new IOException(fileName + " is not an 8-bit PSD file");
                }
                reader.ReadInt16();
                reader.Skip(reader.ReadInt32());
                ReadResources(reader, reader.ReadInt32());
                if (reader.ReadInt32() > 0)
                {
                    ReadLayers(reader);
                }
            }
            return this;
        }

        private void ReadResources(PsdBinaryReader reader, int length)
        {
            var end = reader.Position + length;
            while (reader.Position < end)
            {
                reader.ReadAscii(4);
                var id = reader.ReadInt16();
                var nameLength = reader.ReadByte();
                reader.Skip((nameLength + 2) / 2 * 2 - 1);
                var size = reader.ReadInt32();
                var next = reader.Position + (size + 1) / 2 * 2;
                if (id == 0x03ED)
                {
                    var dpi = reader.ReadInt32() / 65536f;
                    DpiX = dpi >= 1 ? dpi : 72;
                }
                reader.Position = next;
            }
        }

        private void ReadLayers(PsdBinaryReader reader)
        {
            if (reader.ReadInt32() == 0)
            {
                return;
            }
            int count = Math.Abs(reader.ReadInt16());
            for (var i = 0; i < count; i++)
            {
                Layers.Add(new Layer(reader, i, DpiX));
            }
            foreach (var layer in Layers)
            {
                foreach (var channel in layer.Channels)
                {
                    channel.Read(reader, layer.Rect);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class Layer
    {
        public string Name { get; private set; }
        public Rectangle Rect { get; private set; }
        public byte Opacity { get; private set; }
        public bool Visible { get; private set; }
        public bool Locked { get; private set; }
        /// <summary>
        /// Section divider type: 0 a plain layer, 1 or 2 a group, 3 the end-of-group marker.
        /// </summary>
        public int SectionType { get; private set; }
        public int Index { get; private set; }
        public List<Channel> Channels { get; } = new List<Channel>();
        /// <summary>
        /// The type-tool data of a text layer, else null.
        /// </summary>
        public TypeToolInfo Text { get; private set; }

        internal Layer(PsdBinaryReader reader, int index, float dpiX)
        {
            Index = index;
            int top = reader.ReadInt32(), left = reader.ReadInt32(), bottom = reader.ReadInt32(), right = reader.ReadInt32();
            Rect = new Rectangle(left, top, right - left, bottom - top);
            int channels = reader.ReadInt16();
            for (var i = 0; i < channels; i++)
            {
                Channels.Add(new Channel(reader.ReadInt16(), reader.ReadInt32()));
            }
            reader.Skip(8);
            Opacity = reader.ReadByte();
            reader.ReadByte();
            Visible = (reader.ReadByte() & 2) == 0;
            reader.ReadByte();
            var extraEnd = reader.Position + reader.ReadInt32() + 4;
            reader.Skip(reader.ReadInt32());
            reader.Skip(reader.ReadInt32());
            var nameLength = reader.ReadByte();
            Name = Encoding.Default.GetString(reader.ReadBytes(nameLength));
            reader.Skip((nameLength + 4) / 4 * 4 - nameLength - 1);
            while (reader.Position + 12 <= extraEnd)
            {
                reader.ReadAscii(4);
                var key = reader.ReadAscii(4);
                var length = reader.ReadInt32();
                var next = reader.Position + length;
                switch (key)
                {
                    case "luni":
                        Name = reader.ReadUnicodeString();
                        break;
                    case "lsct":
                    case "lsdk":
                        SectionType = reader.ReadInt32();
                        break;
                    case "lspf":
                        Locked = reader.ReadInt32() != 0;
                        break;
                    case "TySh":
                        Text = new TypeToolInfo(reader, dpiX);
                        break;
                }
                reader.Position = next;
            }
            reader.Position = extraEnd;
        }
    }

    public class Channel
    {
        /// <summary>
        /// -1 transparency, 0 red (or grey), 1 green, 2 blue, -2 the user mask.
        /// </summary>
        public short ID { get; private set; }
        /// <summary>
        /// One byte a pixel of the layer's rectangle, null for the mask and for empty layers.
        /// </summary>
        public byte[] Data { get; private set; }
        private readonly int length;

        internal Channel(short id, int length)
        {
            ID = id;
            this.length = length;
        }

        internal void Read(PsdBinaryReader reader, Rectangle rect)
        {
            var next = reader.Position + length;
            var compression = reader.ReadInt16();
            if (ID >= -1 && rect.Width > 0 && rect.Height > 0)
            {
                if (compression == 0)
                {
                    Data = reader.ReadBytes(rect.Width * rect.Height);
                }
                else if (compression == 1)
                {
                    Data = new byte[rect.Width * rect.Height];
                    reader.Skip(rect.Height * 2);
                    for (var row = 0; row < rect.Height; row++)
                    {
                        reader.UnpackBits(Data, row * rect.Width, rect.Width);
                    }
                }
                else
                {
                    throw new NotSupportedException("ZIP-compressed PSD channels are not supported");
                }
            }
            reader.Position = next;
        }
    }

    public static class ImageDecoder
    {
        /// <summary>
        /// The layer's pixels as a 32-bit ARGB bitmap, null for a layer without pixels.
        /// </summary>
        public static Bitmap DecodeImage(Layer layer)
        {
            // Reads channels 0, 1 and 2 as red, green and blue, and channel -1 as alpha, whatever
            // the file's color mode, which Load never keeps. Red stands in for a missing green or
            // blue channel. The library's decoder converts by the file's color mode, such as CMYK,
            // grayscale or indexed.
            var red = Find(layer, 0);
            if (red == null)
            {
                return null;
            }
            var green = Find(layer, 1) ?? red;
            var blue = Find(layer, 2) ?? red;
            var alpha = Find(layer, -1);
            var pixels = new byte[red.Length * 4];
            for (var i = 0; i < red.Length; i++)
            {
                pixels[i * 4] = blue[i];
                pixels[i * 4 + 1] = green[i];
                pixels[i * 4 + 2] = red[i];
                pixels[i * 4 + 3] = alpha == null ? (byte)255 : alpha[i];
            }
            var bmp = new Bitmap(layer.Rect.Width, layer.Rect.Height, PixelFormat.Format32bppArgb);
            var bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            for (var row = 0; row < bmp.Height; row++)
            {
                Marshal.Copy(pixels, row * bmp.Width * 4, bits.Scan0 + row * bits.Stride, bmp.Width * 4);
            }
            bmp.UnlockBits(bits);
            return bmp;
        }

        private static byte[] Find(Layer layer, int id)
        {
            return layer.Channels.Find(c => c.ID == id)?.Data;
        }
    }

    /// <summary>
    /// Big-endian reads as PSD files store them.
    /// </summary>
    internal class PsdBinaryReader : BinaryReader
    {
        public PsdBinaryReader(Stream stream) : base(stream)
        {
        }

        public long Position
        {
            get { return BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        public void Skip(long count)
        {
            BaseStream.Seek(count, SeekOrigin.Current);
        }

        public string ReadAscii(int count)
        {
            return Encoding.ASCII.GetString(ReadExactly(count));
        }

        public byte[] ReadExactly(int count)
        {
            var bytes = ReadBytes(count);
            if (bytes.Length < count)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }

        public override short ReadInt16()
        {
            var b = ReadExactly(2);
            return (short)(b[0] << 8 | b[1]);
        }

        public override int ReadInt32()
        {
            var b = ReadExactly(4);
            return b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
        }

        public override double ReadDouble()
        {
            var b = ReadExactly(8);
            Array.Reverse(b);
            return BitConverter.ToDouble(b, 0);
        }

        public string ReadUnicodeString()
        {
            return Encoding.BigEndianUnicode.GetString(ReadExactly(ReadInt32() * 2)).TrimEnd('\0');
        }

        /// <summary>
        /// Decodes PackBits into count bytes of target from offset.
        /// </summary>
        public void UnpackBits(byte[] target, int offset, int count)
        {
            var end = offset + count;
            while (offset < end)
            {
                var n = (sbyte)ReadByte();
                if (n >= 0)
                {
                    ReadExactly(n + 1).CopyTo(target, offset);
                    offset += n + 1;
                }
                else if (n != -128)
                {
                    var value = ReadByte();
                    for (var i = 0; i < 1 - n; i++)
                    {
                        target[offset++] = value;
                    }
                }
            }
        }
    }
}
