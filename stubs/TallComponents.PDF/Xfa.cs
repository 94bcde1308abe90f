// Stand-in for the TallComponents.PDF library (see Document.cs): the XFA packets of a form, its
// template fields by SOM name, the form's data as XDP, and a plain stand-in for the XFA layout
// engine, which is a renderer: it places the positioned draw elements of each page's subform on
// that page's overlay. There is no flowing layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Pdf;
using SkiaSharp;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Brushes;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Shapes.Annotations;
using TallComponents.PDF.Transforms;

namespace TallComponents.PDF
{
    /// <summary>
    /// The template and datasets packets of an XFA form; reading a packet that is not well-formed
    /// XML throws.
    /// </summary>
    internal class XfaForm
    {
        private readonly Dictionary<string, XElement> fields = new();

        internal XfaForm(Document document)
        {
            Template = Xfa.Packet(document, "template") ?? new XElement("template");
            Datasets = Xfa.Packet(document, "datasets");
            Index(Template, "", new Dictionary<string, int>());
        }

        internal XElement Template { get; }
        internal XElement Datasets { get; }

        /// <summary>
        /// The template's field or exclusion group of a SOM name such as
        /// "form1[0].page1[0].name[0]", or null.
        /// </summary>
        internal XElement Field(string somName) => fields.GetValueOrDefault(somName ?? "");

        /// <summary>
        /// Names each named subform, field and exclusion group by its name and its index among
        /// the same-named nodes of its parent; unnamed subforms and areas add no level.
        /// </summary>
        private void Index(XElement container, string path, Dictionary<string, int> counts)
        {
            foreach (var child in container.Elements())
            {
                string kind = child.Name.LocalName, name = (string)child.Attribute("name");
                if (kind is not ("subform" or "field" or "exclGroup" or "area")) continue;
                if (kind == "area" || string.IsNullOrEmpty(name))
                {
                    if (kind is "subform" or "area") Index(child, path, counts);
                    continue;
                }
                int index = counts.GetValueOrDefault(name);
                counts[name] = index + 1;
                string som = (path.Length > 0 ? path + "." : "") + name + "[" + index + "]";
                if (kind == "subform") Index(child, som, new Dictionary<string, int>());
                else fields[som] = child;
            }
        }

        /// <summary>
        /// The form's data: for each field with a value, an element on the path of its SOM name
        /// without indexes.
        /// </summary>
        internal static XElement Data(IEnumerable<(string Name, string Value)> values)
        {
            var data = new XElement(DataNamespace + "data");
            foreach (var (name, value) in values)
            {
                var node = data;
                foreach (var part in name.Split('.').Select(p => Regex.Replace(p, @"\[\d+\]$", "")))
                {
                    var child = node.Element(part);
                    if (child == null) node.Add(child = new XElement(part));
                    node = child;
                }
                node.Value = value ?? "";
            }
            return data;
        }

        internal static readonly XNamespace DataNamespace = "http://www.xfa.org/schema/xfa-data/1.0/";

        /// <summary>
        /// The data value a field is bound to: the node of its SOM name without indexes under the
        /// datasets' data, namesakes by their order, that holds no other nodes. Null for a push
        /// button or a signature, and for a field without such a node.
        /// </summary>
        internal XElement DataNode(Forms.Fields.Field field)
        {
            if (field is Forms.Fields.PushButtonField or Forms.Fields.SignatureField) return null;
            var node = Datasets.Child("data");
            foreach (var part in field.FullName.Split('.').Select(p => Regex.Match(p, @"^(.*?)(?:\[(\d+)\])?$")))
            {
                node = node?.Elements().Where(e => e.Name.LocalName == part.Groups[1].Value).ElementAtOrDefault(part.Groups[2].Success ? int.Parse(part.Groups[2].Value) : 0);
            }
            return node?.HasElements == false ? node : null;
        }

        /// <summary>
        /// Puts the current value of every bound field into its data node and, where one changed,
        /// the datasets into their packet.
        /// </summary>
        internal void Store(Document document)
        {
            bool changed = false;
            foreach (var field in document.Fields)
            {
                if (DataNode(field) is XElement node && node.Value != (field.ExportValue ?? ""))
                {
                    node.Value = field.ExportValue ?? "";
                    changed = true;
                }
            }
            if (changed && Xfa.Find(document, "datasets") is var (stream, xml, packet))
            {
                if (packet == xml) xml = Datasets;
                else packet.ReplaceWith(Datasets);
                stream.Elements.Remove("/Filter");
                stream.Elements.Remove("/DecodeParms");
                stream.Stream.Value = System.Text.Encoding.UTF8.GetBytes(xml.ToString(SaveOptions.DisableFormatting));
            }
        }
    }

    internal static class Xfa
    {
        /// <summary>
        /// A template field's user interface element, such as textEdit or numericEdit.
        /// </summary>
        internal static XElement Ui(XElement field)
            => field.Child("ui")?.Elements().FirstOrDefault(e => e.Name.LocalName is not ("picture" or "extras"));

        /// <summary>
        /// The named packet of the AcroForm's /XFA entry: an array of names and streams, or one
        /// stream holding the whole XDP. Null when there is no such packet.
        /// </summary>
        internal static XElement Packet(Document document, string name) => Find(document, name)?.Packet;

        /// <summary>
        /// The stream that holds the named packet, the XML the stream holds, and the packet in it.
        /// </summary>
        internal static (PdfDictionary Stream, XElement Xml, XElement Packet)? Find(Document document, string name)
        {
            var xfa = PdfWrapper.Deref(document.AcroForm?.Elements["/XFA"]);
            if (xfa is PdfArray parts)
            {
                for (int i = 0; i + 1 < parts.Elements.Count; i += 2)
                {
                    if ((PdfWrapper.Deref(parts.Elements[i]) as PdfString)?.Value == name
                        && PdfWrapper.Deref(parts.Elements[i + 1]) is PdfDictionary stream)
                    {
                        var packet = XElement.Load(new MemoryStream(stream.Stream.UnfilteredValue));
                        return (stream, packet, packet);
                    }
                }
                return null;
            }
            if (xfa is not PdfDictionary whole) return null;
            var xdp = XElement.Load(new MemoryStream(whole.Stream.UnfilteredValue));
            return xdp.Elements().FirstOrDefault(e => e.Name.LocalName == name) is XElement found ? (whole, xdp, found) : null;
        }

        internal static XElement Child(this XElement element, string name)
            => element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

        /// <summary>
        /// A measurement such as "10mm", "1.5in", "12pt" or "2cm" in points; inches without a unit.
        /// </summary>
        internal static double Measure(string value)
        {
            var match = Regex.Match(value ?? "", @"^\s*(-?[\d.]+)\s*(mm|cm|in|pt)?\s*$");
            if (!match.Success) return 0;
            double number = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            return number * match.Groups[2].Value switch { "mm" => 72 / 25.4, "cm" => 72 / 2.54, "pt" => 1, _ => 72 };
        }

        /// <summary>
        /// The page's overlay: the draws of the root subform's subform with the page's index, each
        /// at its x and y (from the page's top) plus those of the subforms and areas it sits in.
        /// </summary>
        internal static ShapeCollection Overlay(Page page)
        {
            var overlay = new ShapeCollection { Width = page.Width, Height = page.Height };
            var root = page.Document.XfaForm?.Template.Child("subform");
            var pageSubform = root?.Elements().Where(e => e.Name.LocalName == "subform").ElementAtOrDefault(page.Index);
            if (pageSubform != null)
            {
                Place(pageSubform, 0, 0, page, overlay);
            }
            return overlay;
        }

        private static void Place(XElement container, double x, double y, Page page, ShapeCollection overlay)
        {
            x += Measure((string)container.Attribute("x"));
            y += Measure((string)container.Attribute("y"));
            foreach (var element in container.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "subform" or "area":
                        Place(element, x, y, page, overlay);
                        break;
                    case "draw":
                        Draw(element, x + Measure((string)element.Attribute("x")), y + Measure((string)element.Attribute("y")), page, overlay);
                        break;
                }
            }
        }

        private static DeviceColor Color(XElement colorOwner)
        {
            var value = (string)colorOwner.Child("color")?.Attribute("value");
            var parts = value?.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture) / 255).ToArray();
            return parts?.Length == 3 ? DeviceColor.FromComponents(parts) : null;
        }

        private static Pen Edge(XElement value)
        {
            var edge = value.Child("edge");
            return new Pen
            {
                Color = (edge == null ? null : Color(edge)) ?? DeviceColor.FromComponents(new double[] { 0 }),
                Width = edge?.Attribute("thickness") is XAttribute thickness ? Measure((string)thickness) : 0.5
            };
        }

        private static void Add(ShapeCollection overlay, ContentShape shape, Pen pen, DeviceColor fill)
        {
            shape.Pen = pen;
            shape.Brush = fill == null ? null : new SolidBrush { Color = fill };
            shape.BlendMode = BlendMode.Normal;
            overlay.Add(shape);
        }

        private static void Draw(XElement draw, double x, double y, Page page, ShapeCollection overlay)
        {
            double width = Measure((string)(draw.Attribute("w") ?? draw.Attribute("minW")));
            double height = Measure((string)(draw.Attribute("h") ?? draw.Attribute("minH")));
            double left = x, top = page.Height - y;
            var value = draw.Child("value")?.Elements().FirstOrDefault();
            switch (value?.Name.LocalName)
            {
                case "text":
                    var lines = value.Value.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        new TextLayout(draw, left, top, i).Run(lines[i], overlay);
                    }
                    break;
                case "exData":
                    var paragraphs = value.Descendants().Where(e => e.Name.LocalName == "p").ToList();
                    for (int i = 0; i < paragraphs.Count; i++)
                    {
                        var line = new TextLayout(draw, left, top, i);
                        foreach (var run in paragraphs[i].DescendantNodes().OfType<XText>())
                        {
                            var href = (string)run.Ancestors().FirstOrDefault(a => a.Name.LocalName == "a")?.Attribute("href");
                            line.Run(run.Value, overlay, href, page);
                        }
                    }
                    break;
                case "rectangle":
                    Add(overlay, new RectangleShape { X = left, Y = top - height, Width = width, Height = height },
                        Edge(value), value.Child("fill") is XElement fill ? Color(fill) : null);
                    break;
                case "line":
                    bool rising = (string)value.Attribute("slope") == "/";
                    Add(overlay, new LineShape { StartX = left, StartY = rising ? top - height : top, EndX = left + width, EndY = rising ? top : top - height },
                        Edge(value), null);
                    break;
                case "arc":
                    // Arc points are measured downwards from the draw's top-left corner.
                    double start = double.Parse((string)value.Attribute("startAngle") ?? "0", CultureInfo.InvariantCulture);
                    double sweep = double.Parse((string)value.Attribute("sweepAngle") ?? "360", CultureInfo.InvariantCulture);
                    double rx = width / 2, ry = height / 2;
                    double a = start * Math.PI / 180, b = (start + sweep) * Math.PI / 180;
                    Add(overlay, new ArcShape
                    {
                        RadiusX = rx,
                        RadiusY = ry,
                        Sweep = sweep,
                        StartX = rx + rx * Math.Cos(a),
                        StartY = ry - ry * Math.Sin(a),
                        EndX = rx + rx * Math.Cos(b),
                        EndY = ry - ry * Math.Sin(b),
                        Transform = new MatrixTransform(1, 0, 0, 1, left, top)
                    }, Edge(value), value.Child("fill") is XElement arcFill ? Color(arcFill) : null);
                    break;
                case "image":
                    var data = Convert.FromBase64String(value.Value.Trim());
                    var info = SKBitmap.DecodeBounds(data);
                    if (info.Width == 0 || info.Height == 0) break;
                    Add(overlay, new ImageShape(() => new Bitmap(new MemoryStream(data)))
                    {
                        Width = info.Width,
                        Height = info.Height,
                        Transform = new MatrixTransform(width / info.Width, 0, 0, height / info.Height, left, top - height)
                    }, null, null);
                    break;
            }
        }

        /// <summary>
        /// One line of a draw's text in the draw's font, run after run from the draw's left edge.
        /// </summary>
        private class TextLayout
        {
            private readonly FontInfo font;
            private readonly double size, bottom, lineHeight;
            private readonly DeviceColor color;
            private double x;

            public TextLayout(XElement draw, double left, double top, int line)
            {
                var fontElement = draw.Child("font");
                string typeface = (string)fontElement?.Attribute("typeface") ?? "Courier";
                bool bold = (string)fontElement?.Attribute("weight") == "bold";
                bool italic = (string)fontElement?.Attribute("posture") == "italic";
                string name = typeface + (bold || italic ? "-" + (bold ? "Bold" : "") + (italic ? "Italic" : "") : "");
                font = new FontInfo(new PdfDictionary { Elements = { ["/BaseFont"] = new PdfName("/" + name.Replace(" ", "")) } });
                size = fontElement?.Attribute("size") is XAttribute sizeAttribute ? Measure((string)sizeAttribute) : 10;
                color = (fontElement?.Child("fill") is XElement fill ? Color(fill) : null) ?? DeviceColor.FromComponents(new double[] { 0 });
                lineHeight = (font.Ascent - font.Descent) / 1000 * size;
                bottom = top - (line + 1) * lineHeight;
                x = left;
            }

            /// <summary>
            /// A run of text; with a link target, also a link annotation over the run.
            /// </summary>
            public void Run(string text, ShapeCollection overlay, string href = null, Page page = null)
            {
                if (text.Length == 0) return;
                double width = font.TextWidth(text) / 1000 * size;
                Add(overlay, new TextShape
                {
                    Text = text,
                    Font = font.Font,
                    FontSize = size,
                    MeasuredWidth = width,
                    MeasuredHeight = lineHeight,
                    Transform = new MatrixTransform(1, 0, 0, 1, x, bottom)
                }, null, color);
                if (href != null)
                {
                    var action = new PdfDictionary { Elements = { ["/S"] = new PdfName("/URI"), ["/URI"] = new PdfString(href) } };
                    var link = new PdfDictionary
                    {
                        Elements = { ["/Subtype"] = new PdfName("/Link"), ["/Rect"] = new PdfRectangle(new PdfSharp.Drawing.XPoint(x, bottom), new PdfSharp.Drawing.XPoint(x + width, bottom + lineHeight)), ["/A"] = action }
                    };
                    overlay.Add(new AnnotationShape { Annotation = new Link(link) { Page = page } });
                }
                x += width;
            }
        }
    }
}
