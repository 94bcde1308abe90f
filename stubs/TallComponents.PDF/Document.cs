// Stand-in for the TallComponents.PDF library, which no registry here serves. It holds only the
// members that CaldaTra calls, written from those callers, and hands reading and writing PDF
// files to PDFsharp. Members that no job has reached yet throw NotSupportedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.Markups;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Shapes;

namespace TallComponents
{
    public class ApplicationException : Exception
    {
        public ApplicationException(string message) : base(message) { }
    }
}

namespace TallComponents.PDF
{
    /// <summary>
    /// A PDF document held by PDFsharp. PDFsharp can save a document only once, so every write
    /// saves, reopens the written bytes and points the wrappers at the reopened objects.
    /// </summary>
    public class Document
    {
        internal PdfDocument Pdf;
        internal readonly List<PdfWrapper> Wrappers = new();
        public PageCollection Pages { get; }
        public FieldCollection Fields { get; }

        private readonly string password;

        /// <summary>
        /// Reads a document; the password opens an encrypted one.
        /// </summary>
        public Document(Stream stream, string password = null)
        {
            this.password = password;
            var data = new MemoryStream();
            stream.CopyTo(data);
            Open(data.ToArray());
            if (IsXfa)
            {
                try
                {
                    XfaForm = new XfaForm(this);
                }
                catch (System.Xml.XmlException)
                {
                    XfaForm = null;
                }
            }
            Fields = new FieldCollection(this);
            Pages = new PageCollection(this);
        }

        /// <summary>
        /// The interactive form dictionary, or null.
        /// </summary>
        internal PdfDictionary AcroForm => Pdf.Internals.Catalog.Elements.GetDictionary("/AcroForm");

        /// <summary>
        /// The XFA packets; null for a document without XFA or with packets that are not
        /// well-formed.
        /// </summary>
        internal XfaForm XfaForm { get; }

        public bool XfaIsWellFormed => XfaForm != null;

        /// <summary>
        /// Creates what the form's scripts reach.
        /// </summary>
        public JavaScript.Scripting.JavaScriptFactory JavaScriptFactory { get; set; }

        public bool IsXfa => AcroForm?.Elements.ContainsKey("/XFA") == true;

        /// <summary>
        /// The bytes the document was read from, or last written as.
        /// </summary>
        internal byte[] Original { get; private set; }

        /// <summary>
        /// For a document with a signature, each object as PDFsharp writes it unchanged.
        /// </summary>
        private Dictionary<int, byte[]> baseline;

        private void Open(byte[] data)
        {
            Original = data;
            Pdf = PdfReader.Open(new MemoryStream(data), password, PdfDocumentOpenMode.Modify);
            baseline = AcroForm?.Elements.GetInteger("/SigFlags") > 0 ? DigitalSignatures.Signing.Baseline(data, password) : null;
        }

        /// <summary>
        /// Writes the document: with a field to sign, signed; with a signature already, as an
        /// incremental update of the bytes it was read from.
        /// </summary>
        public void Write(Stream stream)
        {
            var signing = Fields.OfType<SignatureField>().FirstOrDefault(f => f.Handler != null && !f.IsSigned);
            if (signing != null) DigitalSignatures.Signing.Prepare(signing, signing.Handler);
            XfaForm?.Store(this);
            var buffer = new MemoryStream();
            Pdf.Save(buffer, false);
            var bytes = buffer.ToArray();
            bytes = signing != null ? DigitalSignatures.Signing.Fill(bytes, signing.Handler)
                : baseline != null ? DigitalSignatures.Signing.Append(Original, baseline, bytes)
                : bytes;
            stream.Write(bytes);
            var written = Objects(Pdf);
            Open(bytes);
            var reopened = written.Zip(Objects(Pdf)).ToDictionary(pair => pair.First, pair => pair.Second, ReferenceEqualityComparer.Instance);
            foreach (var wrapper in Wrappers)
            {
                wrapper.Dict = reopened.GetValueOrDefault(wrapper.Dict) as PdfDictionary ?? wrapper.Dict;
            }
            for (int i = 0; i < Pages.Count; i++)
            {
                Pages[i].Pdf = Pdf.Pages[i];
            }
        }

        /// <summary>
        /// Writes the document; in the static XFA mode without its XFA packets, so that what is
        /// left is the AcroForm with the current values.
        /// </summary>
        public void Write(Stream stream, WriteOptions options)
        {
            if (options.Xfa.XfaWriteOptions?.DocumentMode == XfaDocumentMode.Static)
            {
                AcroForm?.Elements.Remove("/XFA");
                Pdf.Internals.Catalog.Elements.Remove("/NeedsRendering");
            }
            Write(stream);
        }

        /// <summary>
        /// Draws every widget's value into its page and removes the form.
        /// </summary>
        public void Flatten()
        {
            foreach (var page in Pages)
            {
                page.Flatten();
            }
            Pdf.Internals.Catalog.Elements.Remove("/AcroForm");
        }

        /// <summary>
        /// The fields' values by full name: as XML data, or as XDP with the template and the data
        /// in its datasets.
        /// </summary>
        public Forms.Data.FormData Export(Actions.SubmitFormat format, bool includeEmpty)
        {
            var values = Fields.Select(f => (f.FullName, Value: f.ExportValue)).Where(v => includeEmpty || !string.IsNullOrEmpty(v.Value)).ToList();
            var data = XfaForm.Data(values);
            var root = format == Actions.SubmitFormat.Xdp
                ? new XElement(XdpNamespace + "xdp", new XAttribute(XNamespace.Xmlns + "xdp", XdpNamespace.NamespaceName), new XElement(XfaForm?.Template ?? new XElement("template")),
                    new XElement(XfaForm.DataNamespace + "datasets", new XAttribute(XNamespace.Xmlns + "xfa", XfaForm.DataNamespace.NamespaceName), data))
                : data.Elements().FirstOrDefault() ?? data;
            return new Forms.Data.FormData(new XDocument(root), values);
        }

        private static readonly XNamespace XdpNamespace = "http://ns.adobe.com/xdp/";

        /// <summary>
        /// The file stored under a name in the document's /EmbeddedFiles name tree, or null.
        /// </summary>
        internal EmbeddedFile GetEmbeddedFile(string name)
        {
            var tree = Pdf.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
            var stack = new Stack<PdfDictionary>();
            if (tree != null) stack.Push(tree);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                var names = node.Elements.GetArray("/Names")?.Elements;
                for (int i = 0; names != null && i + 1 < names.Count; i += 2)
                {
                    if (((PdfString)PdfWrapper.Deref(names[i])).Value == name)
                    {
                        return new EmbeddedFile((PdfDictionary)PdfWrapper.Deref(names[i + 1]));
                    }
                }
                foreach (var kid in node.Elements.GetArray("/Kids")?.Elements ?? Enumerable.Empty<PdfItem>())
                {
                    stack.Push((PdfDictionary)PdfWrapper.Deref(kid));
                }
            }
            return null;
        }

        /// <summary>
        /// Embeds the file under the name; the file specification keeps the file's own name.
        /// </summary>
        internal void AddEmbeddedFile(string name, string path)
        {
            using var stream = File.OpenRead(path);
            Pdf.AddEmbeddedFile(name, stream);
            var specification = GetEmbeddedFile(name).Dict;
            specification.Elements["/F"] = specification.Elements["/UF"] = PdfWrapper.TextString(Path.GetFileName(path));
        }

        /// <summary>
        /// The annotation of any page that stands for the dictionary the item points at.
        /// </summary>
        internal Annotation AnnotationOf(PdfItem item)
            => PdfWrapper.Deref(item) is PdfDictionary dict ? Pages.SelectMany(p => p.Annotations).FirstOrDefault(a => a.Dict == dict) : null;

        /// <summary>
        /// The indirect objects reachable from the catalog, in the order a walk of it meets them,
        /// entries by name. PDFsharp numbers the objects anew when it reads a file, so a written
        /// object and its reopened copy are found at the same place of this walk, not under the
        /// same number.
        /// </summary>
        private static List<PdfObject> Objects(PdfDocument pdf)
        {
            var objects = new List<PdfObject>();
            var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
            void Walk(PdfItem item)
            {
                if (item is PdfReference reference)
                {
                    if (!seen.Add(reference.Value)) return;
                    objects.Add(reference.Value);
                    item = reference.Value;
                }
                if (item is PdfDictionary dict)
                {
                    foreach (var key in dict.Elements.Keys.OrderBy(key => key, StringComparer.Ordinal)) Walk(dict.Elements[key]);
                }
                else if (item is PdfArray array)
                {
                    foreach (var element in array.Elements) Walk(element);
                }
            }
            Walk(pdf.Internals.Catalog.Reference);
            return objects;
        }
    }

    /// <summary>
    /// Base of every object that stands for a PDF dictionary.
    /// </summary>
    public abstract class PdfWrapper
    {
        internal PdfDictionary Dict;

        internal static object Deref(PdfItem item) => item is PdfReference reference ? reference.Value : item;

        internal PdfItem Get(string key) => Deref(Dict.Elements[key]) as PdfItem;

        internal double Number(string key, double fallback = 0) => Number(Get(key), fallback);

        /// <summary>
        /// The value of an integer or real item, or of the one it refers to; otherwise the fallback.
        /// </summary>
        internal static double Number(PdfItem item, double fallback = 0) => Deref(item) switch
        {
            PdfInteger i => i.Value,
            PdfReal r => r.Value,
            _ => fallback
        };

        /// <summary>
        /// Sets an entry, or removes it for null.
        /// </summary>
        internal void Set(string key, PdfItem value)
        {
            if (value == null) Dict.Elements.Remove(key);
            else Dict.Elements[key] = value;
        }

        internal string GetText(string key) => Get(key) switch
        {
            PdfString s => s.Value,
            PdfName n => n.Value.Substring(1),
            _ => null
        };

        /// <summary>
        /// A PDF text string, in PDFDocEncoding where the text allows it.
        /// </summary>
        internal static PdfString TextString(string value)
            => new PdfString(value, value.All(c => c < 128) ? PdfStringEncoding.PDFDocEncoding : PdfStringEncoding.Unicode);
    }

    public class PageCollection : IEnumerable<Page>
    {
        private readonly List<Page> pages;

        internal PageCollection(Document document)
        {
            pages = Enumerable.Range(0, document.Pdf.PageCount).Select(i => new Page(document, i)).ToList();
        }

        public int Count => pages.Count;
        public Page this[int index] => pages[index];
        public IEnumerator<Page> GetEnumerator() => pages.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Page
    {
        internal PdfPage Pdf;
        internal readonly Document Document;
        private readonly List<Widget> widgets = new();

        internal Page(Document document, int index)
        {
            Document = document;
            Pdf = document.Pdf.Pages[index];
            Index = index;
            Markups = new MarkupCollection(this);
            Links = new LinkCollection(this);
            var annots = Pdf.Elements.GetArray("/Annots");
            if (annots == null) return;
            foreach (var item in annots.Elements)
            {
                if (PdfWrapper.Deref(item) is not PdfDictionary dict) continue;
                if (document.Fields.WidgetOf(dict) is Widget widget)
                {
                    widget.Page = this;
                    widgets.Add(widget);
                }
                else if (Annotation.Read(dict) is Annotation annotation)
                {
                    Add(annotation);
                }
            }
        }

        /// <summary>
        /// The page's annotations other than widgets: markups, popups and links.
        /// </summary>
        internal readonly List<Annotation> Annotations = new();

        internal void Add(Annotation annotation)
        {
            annotation.Page = this;
            Annotations.Add(annotation);
            Document.Wrappers.Add(annotation);
        }

        /// <summary>
        /// Puts a new annotation on the page as an indirect object in /Annots.
        /// </summary>
        internal void Insert(Annotation annotation)
        {
            if (annotation.Dict.Reference == null) Document.Pdf.Internals.AddObject(annotation.Dict);
            annotation.Dict.Elements["/P"] = Pdf.Reference;
            var annots = Pdf.Elements.GetArray("/Annots") ?? new PdfArray(Document.Pdf);
            Pdf.Elements["/Annots"] = annots;
            annots.Elements.Add(annotation.Dict.Reference);
            Add(annotation);
        }

        internal void Delete(Annotation annotation)
        {
            var annots = Pdf.Elements.GetArray("/Annots")?.Elements;
            foreach (var item in annots?.Where(item => PdfWrapper.Deref(item) == annotation.Dict).ToList() ?? new List<PdfItem>())
            {
                annots.Remove(item);
            }
            Annotations.Remove(annotation);
            Document.Wrappers.Remove(annotation);
        }

        /// <summary>
        /// Appends the widgets' values to the page content in the standard Helvetica font, one line
        /// of text per line of the value, and drops the widgets.
        /// </summary>
        internal void Flatten()
        {
            var content = new System.Text.StringBuilder();
            foreach (var widget in widgets)
            {
                string text = widget.Field.DisplayText(widget);
                if (text == null) continue;
                double size = widget.FontSize > 0 ? widget.FontSize : 10;
                var lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    double y = lines.Length == 1 ? widget.Bottom + (widget.Height - size) / 2 + size * 0.22 : widget.Top - 2 - size * (i + 1);
                    content.Append(System.FormattableString.Invariant($"BT /CaldaTraHelv {size} Tf {widget.Left + 2} {y} Td ("))
                        .Append(Escape(lines[i])).Append(") Tj ET\n");
                }
            }
            var fonts = Pdf.Resources.Elements.GetDictionary("/Font") ?? new PdfDictionary(Document.Pdf);
            Pdf.Resources.Elements["/Font"] = fonts;
            fonts.Elements["/CaldaTraHelv"] = Helvetica(Document.Pdf);
            Pdf.Contents.AppendContent().CreateStream(System.Text.Encoding.Latin1.GetBytes(content.ToString()));
            var annots = Pdf.Elements.GetArray("/Annots")?.Elements;
            foreach (var item in (annots?.ToList() ?? new List<PdfItem>()).Where(item => Document.Fields.WidgetOf(PdfWrapper.Deref(item) as PdfDictionary) != null))
            {
                annots.Remove(item);
            }
            widgets.Clear();
        }

        /// <summary>
        /// The standard Helvetica font in WinAnsi encoding, which drawn values use as /CaldaTraHelv.
        /// </summary>
        internal static PdfDictionary Helvetica(PdfDocument pdf) => new PdfDictionary(pdf)
        {
            Elements = { ["/Type"] = new PdfName("/Font"), ["/Subtype"] = new PdfName("/Type1"), ["/BaseFont"] = new PdfName("/Helvetica"), ["/Encoding"] = new PdfName("/WinAnsiEncoding") }
        };

        /// <summary>
        /// Text for a PDF literal string in WinAnsi: characters beyond it become "?".
        /// </summary>
        internal static string Escape(string text)
            => new string(text.Select(c => c > 255 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "");

        public int Index { get; }
        public double Width => Pdf.MediaBox.Width;
        public double Height => Pdf.MediaBox.Height;
        public IEnumerable<Widget> Widgets => widgets;
        public MarkupCollection Markups { get; }
        public LinkCollection Links { get; }
        private ShapeCollection overlay;

        /// <summary>
        /// What the XFA form shows on this page, laid out once.
        /// </summary>
        public ShapeCollection Overlay => overlay ??= Xfa.Overlay(this);

        /// <summary>
        /// The page content as shapes.
        /// </summary>
        public ShapeCollection CreateShapes() => ContentParser.ReadPage(Pdf);
    }

    public class MarkupCollection : IEnumerable<Markup>
    {
        private readonly Page page;

        internal MarkupCollection(Page page)
        {
            this.page = page;
        }

        /// <summary>
        /// Puts the markup on the page, with the popup it was given.
        /// </summary>
        public void Add(Markup markup)
        {
            page.Insert(markup);
            if (markup.NewPopup is Popup popup)
            {
                page.Insert(popup);
                markup.JoinPopup();
            }
        }

        /// <summary>
        /// Takes the markup, and its popup, off the page.
        /// </summary>
        public void Remove(Markup markup)
        {
            if (markup.Popup is Popup popup) page.Delete(popup);
            page.Delete(markup);
        }

        public IEnumerator<Markup> GetEnumerator() => page.Annotations.OfType<Markup>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LinkCollection : IEnumerable<Link>
    {
        private readonly Page page;

        internal LinkCollection(Page page)
        {
            this.page = page;
        }

        public void Remove(Link link) => page.Delete(link);
        public IEnumerator<Link> GetEnumerator() => page.Annotations.OfType<Link>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A file specification with its embedded file stream.
    /// </summary>
    public class EmbeddedFile : PdfWrapper
    {
        internal EmbeddedFile(PdfDictionary fileSpecification)
        {
            Dict = fileSpecification;
        }

        public string FileName => GetText("/UF") ?? GetText("/F");

        public void Write(Stream stream)
        {
            var file = (Get("/EF") as PdfDictionary)?.Elements.GetDictionary("/F");
            var data = file.Stream.UnfilteredValue;
            stream.Write(data, 0, data.Length);
        }
    }

    public class WriteOptions
    {
        public bool KeepOpen { get; set; } = true;
        public XfaOptions Xfa { get; } = new XfaOptions();
    }

    public class XfaOptions
    {
        public XfaWriteOptions XfaWriteOptions { get; set; }
    }

    public class XfaWriteOptions
    {
        public XfaDocumentMode DocumentMode { get; set; }
    }

    public enum XfaDocumentMode
    {
        Dynamic,
        Static
    }
}
