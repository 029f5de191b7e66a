// Part of the stand-in for the outside PSD readers (see PsdFile.cs): the type-tool data of a
// text layer and its EngineData parser.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.Drawing.PSD
{
    /// <summary>
    /// A text layer's type-tool block ("TySh"): the text descriptor and its EngineData.
    /// </summary>
    public class TypeToolInfo
    {
        public string Text { get; private set; } = "";
        public string FontName { get; private set; } = "";
        /// <summary>
        /// Font size and leading in points, with the layer's transform applied.
        /// </summary>
        public double FontSize { get; private set; }
        public double Leading { get; private set; }
        public bool FauxBold { get; private set; }
        public bool FauxItalic { get; private set; }
        public bool Underline { get; private set; }
        public bool Strikethrough { get; private set; }
        /// <summary>
        /// 0 left, 1 right, 2 center, 3 to 5 justify with the last line left, right or center, 6 justify all.
        /// </summary>
        public int Justification { get; private set; }
        /// <summary>
        /// ARGB, each 0 to 1.
        /// </summary>
        public double[] Color { get; private set; } = { 1, 0, 0, 0 };
        /// <summary>
        /// The text box of paragraph text in document pixels; empty for point text.
        /// </summary>
        public RectangleF TextBox { get; private set; }
        public float DpiX { get; private set; }

        internal TypeToolInfo(PsdBinaryReader reader, float dpiX)
        {
            DpiX = dpiX;
            reader.ReadInt16();
            double xx = reader.ReadDouble(), xy = reader.ReadDouble(), yx = reader.ReadDouble(), yy = reader.ReadDouble(), tx = reader.ReadDouble(), ty = reader.ReadDouble();
            reader.ReadInt16();
            reader.ReadInt32();
            var descriptor = ReadDescriptor(reader);
            var scale = Math.Sqrt(yx * yx + yy * yy);
            scale = scale > 0 ? scale : 1;

            var engine = descriptor.ContainsKey("EngineData") ? new EngineDataParser((byte[])descriptor["EngineData"]).Parse() : new Dictionary<string, object>();
            object text;
            Text = descriptor.TryGetValue("Txt ", out text) ? (string)text : (Get(engine, "EngineDict", "Editor", "Text") as string ?? "");
            var style = Get(engine, "EngineDict", "StyleRun", "RunArray", 0, "StyleSheet", "StyleSheetData") as Dictionary<string, object> ?? new Dictionary<string, object>();
            var normal = Get(engine, "ResourceDict", "StyleSheetSet", 0, "StyleSheetData") as Dictionary<string, object> ?? new Dictionary<string, object>();
            Func<string, object> value = key => style.ContainsKey(key) ? style[key] : normal.ContainsKey(key) ? normal[key] : null;

            FontSize = Convert.ToDouble(value("FontSize") ?? 12.0) * scale;
            Leading = true.Equals(value("AutoLeading") ?? true) ? FontSize * 1.2 : Convert.ToDouble(value("Leading") ?? 0.0) * scale;
            FauxBold = true.Equals(value("FauxBold"));
            FauxItalic = true.Equals(value("FauxItalic"));
            Underline = true.Equals(value("Underline"));
            Strikethrough = true.Equals(value("Strikethrough"));
            var values = Get(value("FillColor") as Dictionary<string, object>, "Values") as List<object>;
            if (values != null && values.Count == 4)
            {
                Color = values.Select(Convert.ToDouble).ToArray();
            }
            FontName = Get(engine, "ResourceDict", "FontSet", Convert.ToInt32(value("Font") ?? 0.0), "Name") as string ?? "";
            Justification = Convert.ToInt32(Get(engine, "EngineDict", "ParagraphRun", "RunArray", 0, "ParagraphSheet", "Properties", "Justification") ?? 0.0);

            var shape = Get(engine, "EngineDict", "Rendered", "Shapes", "Children", 0, "Cookie", "Photoshop");
            var box = Get(shape, "BoxBounds") as List<object>;
            if (Convert.ToInt32(Get(shape, "ShapeType") ?? 0.0) == 1 && box != null && box.Count == 4)
            {
                var b = box.Select(Convert.ToDouble).ToArray();
                TextBox = new RectangleF((float)(tx + b[0] * xx), (float)(ty + b[1] * yy), (float)((b[2] - b[0]) * xx), (float)((b[3] - b[1]) * yy));
            }
        }

        /// <summary>
        /// Follows keys (dictionaries) and indexes (lists); null where the path breaks.
        /// </summary>
        private static object Get(object node, params object[] path)
        {
            foreach (var step in path)
            {
                var dict = node as Dictionary<string, object>;
                var list = node as List<object>;
                if (step is string && dict != null && dict.ContainsKey((string)step))
                {
                    node = dict[(string)step];
                }
                else if (step is int && list != null && (int)step < list.Count)
                {
                    node = list[(int)step];
                }
                else
                {
                    return null;
                }
            }
            return node;
        }

        private static Dictionary<string, object> ReadDescriptor(PsdBinaryReader reader)
        {
            reader.ReadUnicodeString();
            ReadKey(reader);
            var result = new Dictionary<string, object>();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var key = ReadKey(reader);
                result[key] = ReadValue(reader, reader.ReadAscii(4));
            }
            return result;
        }

        private static string ReadKey(PsdBinaryReader reader)
        {
            var length = reader.ReadInt32();
            return reader.ReadAscii(length == 0 ? 4 : length);
        }

        private static object ReadValue(PsdBinaryReader reader, string type)
        {
            switch (type)
            {
                case "Objc":
                case "GlbO":
                    return ReadDescriptor(reader);
                case "VlLs":
                    var list = new List<object>();
                    var count = reader.ReadInt32();
                    for (var i = 0; i < count; i++)
                    {
                        list.Add(ReadValue(reader, reader.ReadAscii(4)));
                    }
                    return list;
                case "doub":
                    return reader.ReadDouble();
                case "UntF":
                    reader.ReadAscii(4);
                    return reader.ReadDouble();
                case "TEXT":
                    return reader.ReadUnicodeString();
                case "enum":
                    ReadKey(reader);
                    return ReadKey(reader);
                case "long":
                    return reader.ReadInt32();
                case "comp":
                    return (long)reader.ReadInt32() << 32 | (uint)reader.ReadInt32();
                case "bool":
                    return reader.ReadByte() != 0;
                case "type":
                case "GlbC":
                    reader.ReadUnicodeString();
                    return ReadKey(reader);
                case "alis":
                case "tdta":
                    return reader.ReadExactly(reader.ReadInt32());
                default:
                    throw new NotSupportedException("descriptor item type " + type);
            }
        }
    }

    /// <summary>
    /// Parses the PostScript-like EngineData of a text layer into dictionaries, lists, numbers,
    /// booleans and strings.
    /// </summary>
    internal class EngineDataParser
    {
        private readonly byte[] data;
        private int pos;

        public EngineDataParser(byte[] data)
        {
            this.data = data;
        }

        public object Parse()
        {
            SkipSpace();
            if (pos >= data.Length)
            {
                return null;
            }
            if (At("<<"))
            {
                pos += 2;
                var dict = new Dictionary<string, object>();
                for (SkipSpace(); pos < data.Length && !At(">>"); SkipSpace())
                {
                    var key = ((string)Parse()).TrimStart('/');
                    dict[key] = Parse();
                }
                pos += 2;
                return dict;
            }
            if (data[pos] == '[')
            {
                pos++;
                var list = new List<object>();
                for (SkipSpace(); pos < data.Length && data[pos] != ']'; SkipSpace())
                {
                    list.Add(Parse());
                }
                pos++;
                return list;
            }
            if (data[pos] == '(')
            {
                return ReadString();
            }
            var start = pos++;
            while (pos < data.Length && !char.IsWhiteSpace((char)data[pos]) && "[]()<>/".IndexOf((char)data[pos]) < 0)
            {
                pos++;
            }
            var token = Encoding.ASCII.GetString(data, start, pos - start);
            double number;
            if (token == "true" || token == "false")
            {
                return token == "true";
            }
            return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : token;
        }

        private string ReadString()
        {
            var bytes = new List<byte>();
            for (pos++; pos < data.Length && data[pos] != ')'; pos++)
            {
                if (data[pos] == '\\')
                {
                    pos++;
                }
                bytes.Add(data[pos]);
            }
            pos++;
            var raw = bytes.ToArray();
            if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
            }
            return Encoding.GetEncoding(28591).GetString(raw);
        }

        private bool At(string token)
        {
            return pos + 1 < data.Length && data[pos] == token[0] && data[pos + 1] == token[1];
        }

        private void SkipSpace()
        {
            while (pos < data.Length && (data[pos] <= ' ' || data[pos] == 0))
            {
                pos++;
            }
        }
    }
}
