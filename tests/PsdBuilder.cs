/*
 * Builds PSD files byte by byte for the import tests, every number big-endian. Picture,
 * GroupStart, GroupEnd and Text all go through Record, which counts the layer, appends its record
 * to records and its four channels to channels. Save then writes the header, a resolution resource
 * and the layer section: the count, every record, then every channel in the same order. Layers are
 * listed from the bottom up, so calls must come in stacking order, and a group is built as
 * GroupStart, its children, then GroupEnd.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes small 8-bit RGB PSD files: picture layers of one colour (raw or RLE channels),
    /// groups, and text layers with a type-tool block.
    /// </summary>
    class PsdBuilder
    {
        private readonly int width, height, dpi;
        private readonly MemoryStream records = new MemoryStream();
        private readonly MemoryStream channels = new MemoryStream();
        private short count;

        public PsdBuilder(int width, int height, int dpi = 72)
        {
            this.width = width;
            this.height = height;
            this.dpi = dpi;
        }

        public PsdBuilder Picture(string name, Rectangle rect, Color color, bool hidden = false, bool locked = false, bool rle = false)
        {
            var blocks = new List<Tuple<string, byte[]>>();
            // The lspf block carries only the top bit, which the import test expects to come out
            // as Locked.
            if (locked) blocks.Add(Tuple.Create("lspf", Int(unchecked((int)0x80000000))));
            // Planes come in the order alpha, red, green, blue to match the channel ids -1, 0, 1,
            // 2 in Record; each is rect.Width × rect.Height copies of one byte.
            var planes = new[] { color.A, color.R, color.G, color.B }.Select(v => Enumerable.Repeat(v, rect.Width * rect.Height).ToArray());
            return Record(name, rect, planes.ToArray(), hidden, blocks, rle);
        }

        public PsdBuilder GroupStart()
        {
            // The divider record (lsct 3) sits below the group's children and has no pixels;
            // GroupEnd's record (lsct 1) above them carries the group's name.
            return Record("</Layer group>", Rectangle.Empty, null, false, new List<Tuple<string, byte[]>> { Tuple.Create("lsct", Int(3)) }, false);
        }

        public PsdBuilder GroupEnd(string name)
        {
            return Record(name, Rectangle.Empty, null, false, new List<Tuple<string, byte[]>> { Tuple.Create("lsct", Int(1)) }, false);
        }

        /// <summary>
        /// engineData is EngineData text in which {0} stands for the text, written as a UTF-16 string.
        /// </summary>
        public PsdBuilder Text(string name, Rectangle rect, string text, string engineData)
        {
            var data = new MemoryStream();
            data.Write(Short(1), 0, 2);
            // An identity transform with the offset rect.X, rect.Y; BitConverter's bytes are
            // reversed, which yields big-endian on a little-endian machine.
            foreach (var d in new double[] { 1, 0, 0, 1, rect.X, rect.Y })
            {
                data.Write(BitConverter.GetBytes(d).Reverse().ToArray(), 0, 8);
            }
            var parts = engineData.Split(new[] { "{0}" }, StringSplitOptions.None);
            // The text replaces {0} as the parenthesised string from PsString; a template without
            // {0} has one part, so the text is appended after all of it.
            var engine = Encoding.ASCII.GetBytes(parts[0]).Concat(PsString(text)).Concat(Encoding.ASCII.GetBytes(parts.Length > 1 ? parts[1] : "")).ToArray();
            // A descriptor of class TxLr with two items after the leading fields: Txt as a UTF-16
            // string whose length counts chars, and EngineData as raw tdta bytes.
            var bytes = Concat(Short(50), Int(16), Int(0), Int(0), Ascii("TxLr"), Int(2),
                Int(0), Ascii("Txt "), Ascii("TEXT"), Int(text.Length), Encoding.BigEndianUnicode.GetBytes(text),
                Int(10), Ascii("EngineData"), Ascii("tdta"), Int(engine.Length), engine);
            data.Write(bytes, 0, bytes.Length);
            // Text layers get opaque black pixels: alpha 255, colour 0.
            var planes = Enumerable.Range(0, 4).Select(i => Enumerable.Repeat((byte)(i == 0 ? 255 : 0), rect.Width * rect.Height).ToArray()).ToArray();
            // The record's own name is the ASCII "text", which cannot hold a name such as 标题; the
            // real name goes into the luni block as a char count followed by UTF-16.
            var luni = Concat(Int(name.Length), Encoding.BigEndianUnicode.GetBytes(name));
            return Record("text", rect, planes, false, new List<Tuple<string, byte[]>> { Tuple.Create("luni", luni), Tuple.Create("TySh", data.ToArray()) }, false);
        }

        private PsdBuilder Record(string name, Rectangle rect, byte[][] planes, bool hidden, List<Tuple<string, byte[]>> blocks, bool rle)
        {
            count++;
            var ids = new short[] { -1, 0, 1, 2 };
            // Each channel is a 2-byte compression code (0 raw, 1 RLE) plus its data; a layer
            // without planes gets only the code, so each of its channels is 2 bytes long.
            var encoded = ids.Select((id, i) => planes == null ? Short(0) : rle ? Concat(Short(1), Rle(planes[i], rect.Width)) : Concat(Short(0), planes[i])).ToArray();
            var header = Concat(Int(rect.Top), Int(rect.Left), Int(rect.Bottom), Int(rect.Right), Short(4),
                Concat(ids.Select((id, i) => Concat(Short(id), Int(encoded[i].Length))).ToArray()),
                Ascii("8BIMnorm"), new byte[] { 255, 0, (byte)(hidden ? 2 : 0), 0 });
            var nameBytes = Encoding.ASCII.GetBytes(name);
            // The Pascal name, length byte included, is padded to a multiple of 4: "Back" takes 1
            // + 4 + 3 = 8 bytes and "p" takes 1 + 1 + 2 = 4. Each block is 8BIM, its key and a
            // length rounded up to even, with a zero byte after odd data.
            var extra = Concat(Int(0), Int(0), new[] { (byte)nameBytes.Length }, nameBytes, new byte[(nameBytes.Length + 4) / 4 * 4 - nameBytes.Length - 1],
                Concat(blocks.Select(b => Concat(Ascii("8BIM" + b.Item1), Int((b.Item2.Length + 1) / 2 * 2), b.Item2, new byte[b.Item2.Length % 2])).ToArray()));
            var record = Concat(header, Int(extra.Length), extra);
            records.Write(record, 0, record.Length);
            // Channel data goes to its own stream because the layer section holds all records
            // first and all channel data after them, in the same order.
            foreach (var e in encoded) channels.Write(e, 0, e.Length);
            return this;
        }

        public void Save(string path)
        {
            var layerInfo = Concat(Short(count), records.ToArray(), channels.ToArray());
            // Resolution as 16.16 fixed point, dpi << 16 (144 gives 0x00900000), for both axes.
            var resolution = Concat(Ascii("8BIM"), Short(0x03ED), Short(0), Int(16), Int(dpi << 16), Short(1), Short(1), Int(dpi << 16), Short(1), Short(1));
            // Version 1, 3 channels, 8 bits, colour mode 3; the layer section length adds 8 for
            // the layer-info length field and the empty global mask field.
            File.WriteAllBytes(path, Concat(Ascii("8BPS"), Short(1), new byte[6], Short(3), Int(height), Int(width), Short(8), Short(3),
                Int(0), Int(resolution.Length), resolution, Int(layerInfo.Length + 8), Int(layerInfo.Length), layerInfo, Int(0), Short(0)));
        }

        /// <summary>
        /// PackBits, row by row, after the table of row lengths.
        /// </summary>
        private static byte[] Rle(byte[] plane, int rowWidth)
        {
            var rows = Enumerable.Range(0, plane.Length / rowWidth).Select(r =>
            {
                var row = new List<byte>();
                for (var i = r * rowWidth; i < (r + 1) * rowWidth;)
                {
                    // A run is capped at 128, the longest PackBits repeat, and at the end of the
                    // row, so no packet crosses rows.
                    var run = Math.Min(128, (r + 1) * rowWidth - i);
                    // Pixels whose index is a multiple of 7 become one-byte literals (header 0),
                    // so both packet kinds occur. For row 0 of width 300: a literal at 0, a repeat
                    // of 128 (header 0x81) up to 129, another up to 257, then 43 (header 0xD6) up
                    // to 300, 8 bytes in all.
                    if (i % 7 == 0)
                    {
                        row.Add(0);
                        row.Add(plane[i++]);
                        continue;
                    }
                    row.Add((byte)(1 - run));
                    row.Add(plane[i]);
                    i += run;
                }
                return row.ToArray();
            }).ToArray();
            // Each row's byte count comes first as a 2-byte value, followed by the rows
            // themselves.
            return Concat(Concat(rows.Select(r => Short((short)r.Length)).ToArray()), Concat(rows));
        }

        private static byte[] PsString(string s)
        {
            // FE FF marks UTF-16BE; any byte equal to (, ) or \ gets a backslash, byte by byte
            // rather than by character, so "A" becomes 28 FE FF 00 41 29.
            var raw = new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(s));
            return new[] { (byte)'(' }.Concat(raw.SelectMany(b => b == '(' || b == ')' || b == '\\' ? new[] { (byte)'\\', b } : new[] { b })).Concat(new[] { (byte)')' }).ToArray();
        }

        private static byte[] Concat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
        private static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }
        private static byte[] Short(short v) { return new[] { (byte)(v >> 8), (byte)v }; }
        private static byte[] Int(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }
    }
}
