// Stand-in for the maker's Direct2D title engine (GraphicsEngine, D2DEngine), a renderer that
// can't be had. It renders nothing: it holds the title document, its layers and objects with
// the properties the PSD importer sets, and saves them as a zip with one XML description and
// the bitmaps it uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace GraphicsEngine
{
    public class GraphicsDocument
    {
        internal readonly HashSet<string> Names = new HashSet<string>();

        public GraphicsDocument(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public class GraphicsComposition : IDisposable
    {
        private readonly List<GraphicsObject> objects = new List<GraphicsObject>();
        private readonly GraphicsDocument document;

        /// <summary>
        /// A new composition holds one layer.
        /// </summary>
        public GraphicsComposition(object device, GraphicsDocument document) : this(document)
        {
            AddLayer();
        }

        private GraphicsComposition(GraphicsDocument document)
        {
            this.document = document;
        }

        public int Width { get { return document.Width; } }
        public int Height { get { return document.Height; } }
        public GraphicsObject[] Objects { get { return objects.ToArray(); } }

        public LayerObject AddLayer()
        {
            var layer = new LayerObject(this, new GraphicsComposition(document));
            objects.Add(layer);
            return layer;
        }

        public void Add(GraphicsObject obj, bool select)
        {
            objects.Add(obj);
        }

        /// <summary>
        /// The name itself while no object of the document has it, else the name with the first
        /// free number after it.
        /// </summary>
        public string CreateUniqueName(string name)
        {
            name = string.IsNullOrEmpty(name) ? "Object" : name;
            var unique = name;
            for (var i = 1; document.Names.Contains(unique); i++)
            {
                unique = name + i;
            }
            document.Names.Add(unique);
            return unique;
        }

        public object ToZip(bool includeResources)
        {
            var xml = new XElement("Document", new XAttribute("Width", Width), new XAttribute("Height", Height),
                objects.Select(o => o.ToXml()));
            var bitmaps = includeResources
                ? objects.OfType<LayerObject>().SelectMany(l => l.Composition.objects).Select(o => o.BitmapResource).Where(b => b != null && b.Data != null).ToList()
                : new List<GraphicsBitmapSource>();
            return new GraphicsDocumentXML(xml, bitmaps);
        }

        public void Dispose()
        {
        }
    }

    public class GraphicsDocumentXML
    {
        private readonly XElement xml;
        private readonly List<GraphicsBitmapSource> bitmaps;

        internal GraphicsDocumentXML(XElement xml, List<GraphicsBitmapSource> bitmaps)
        {
            this.xml = xml;
            this.bitmaps = bitmaps;
        }

        /// <summary>
        /// A zip holding document.xml and each bitmap under bitmaps/.
        /// </summary>
        public void Save(string path)
        {
            using (var zip = new ZipArchive(new FileStream(path, FileMode.Create), ZipArchiveMode.Create))
            {
                using (var stream = zip.CreateEntry("document.xml").Open())
                {
                    xml.Save(stream);
                }
                foreach (var bitmap in bitmaps.GroupBy(b => b.EntryName).Select(g => g.First()))
                {
                    using (var stream = zip.CreateEntry(bitmap.EntryName).Open())
                    {
                        stream.Write(bitmap.Data, 0, bitmap.Data.Length);
                    }
                }
            }
        }
    }

    public abstract class GraphicsObject
    {
        protected GraphicsObject(GraphicsComposition composition)
        {
            Owner = composition;
            Visible = true;
            Opacity = 1;
        }

        public GraphicsComposition Owner { get; private set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public float Opacity { get; set; }
        public GraphicsVector Location { get; set; }
        public GraphicsVector Dimensions { get; set; }
        internal virtual GraphicsBitmapSource BitmapResource { get { return null; } }

        internal virtual XElement ToXml()
        {
            return new XElement(GetType().Name.Replace("Object", ""),
                new XAttribute("Name", Name ?? ""),
                new XAttribute("X", Location.X), new XAttribute("Y", Location.Y),
                new XAttribute("Width", Dimensions.X), new XAttribute("Height", Dimensions.Y),
                new XAttribute("Visible", Visible), new XAttribute("Locked", Locked),
                new XAttribute("Opacity", Opacity.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public class LayerObject : GraphicsObject
    {
        internal LayerObject(GraphicsComposition owner, GraphicsComposition composition) : base(owner)
        {
            Composition = composition;
        }

        /// <summary>
        /// The objects inside this layer.
        /// </summary>
        public GraphicsComposition Composition { get; private set; }

        /// <summary>
        /// Shrinks the layer to the bounds of its objects.
        /// </summary>
        public void CropLayer()
        {
            var objects = Composition.Objects;
            if (objects.Length == 0)
            {
                return;
            }
            float left = objects.Min(o => o.Location.X), top = objects.Min(o => o.Location.Y);
            Location = new GraphicsVector(left, top);
            Dimensions = new GraphicsVector(objects.Max(o => o.Location.X + o.Dimensions.X) - left, objects.Max(o => o.Location.Y + o.Dimensions.Y) - top);
        }

        internal override XElement ToXml()
        {
            var xml = base.ToXml();
            xml.Add(Composition.Objects.Select(o => o.ToXml()));
            return xml;
        }
    }

    public class RectangleObject : GraphicsObject
    {
        public RectangleObject(GraphicsComposition composition) : base(composition)
        {
            Fill = new GraphicsBrush(composition);
        }

        public GraphicsBrush Fill { get; private set; }
        internal override GraphicsBitmapSource BitmapResource { get { return Fill.Type == GraphicsBrushType.Bitmap ? Fill.Bitmap : null; } }

        internal override XElement ToXml()
        {
            var xml = base.ToXml();
            xml.Add(Fill.ToXml());
            return xml;
        }
    }

    public class ImageObject : GraphicsObject
    {
        public ImageObject(GraphicsComposition composition) : base(composition)
        {
        }

        public GraphicsBitmapSource Bitmap { get; set; }
        internal override GraphicsBitmapSource BitmapResource { get { return Bitmap; } }

        internal override XElement ToXml()
        {
            var xml = base.ToXml();
            xml.Add(new XAttribute("Bitmap", Bitmap?.EntryName ?? ""));
            return xml;
        }
    }
}
