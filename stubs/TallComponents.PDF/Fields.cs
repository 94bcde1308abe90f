// Stand-in for the TallComponents.PDF library (see Document.cs): the AcroForm fields of a document,
// read from and written to the PDF's field dictionaries, with the kinds, events and data that an
// XFA template gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using PdfSharp.Pdf;
using TallComponents.PDF.Annotations.Widgets;

namespace TallComponents.PDF.Forms.Fields
{
    /// <summary>
    /// Reads the AcroForm's field tree from the /Fields roots, going down each /Kids list whose
    /// entries carry /T. It builds one Field from every dictionary where that descent stops, chosen
    /// first by the inherited /FT and /Ff values and then by the ui element of the matching XFA
    /// template field. That field's widgets are its kids, or the dictionary itself when it has
    /// none. When the form's XFA data holds a different value for the field, that value is
    /// imported. Stored values remove the widgets' /AP entries, except on check boxes, and set
    /// /NeedAppearances. XFA event actions run scripts through the JavaScriptFactory or raise
    /// XfaSubmit.
    /// </summary>
    public enum ScrollPolicy { Auto, Off, On }
    public enum DateTimeFormat { DateTime, DateOnly, TimeOnly }
    public enum XfaSubmitFormat { Xml, Xdp, Pdf, UrlEncoded }
    public enum XfaTextEncoding { UTF8, UTF16 }

    public delegate void XfaSubmitEventHandler(FieldCollection fields, XfaSubmitEventArgs args);

    public class XfaSubmitEventArgs : EventArgs
    {
        public string Target { get; internal set; }
        public XfaSubmitFormat Format { get; internal set; }
        public XfaTextEncoding TextEncoding { get; internal set; }
        public string XdpContent { get; internal set; }
    }

    /// <summary>
    /// The script and submit actions of one event of a template field.
    /// </summary>
    public class XfaActionCollection
    {
        private readonly Field field;
        private readonly List<XElement> actions;

        internal XfaActionCollection(Field field, List<XElement> actions)
        {
            this.field = field;
            this.actions = actions;
        }

        /// <summary>
        /// Runs each script with the document's JavaScriptFactory and raises XfaSubmit for each
        /// submit, in order.
        /// </summary>
        public void Execute()
        {
            foreach (var action in actions)
            {
                if (action.Name.LocalName == "script")
                {
                    field.Document.JavaScriptFactory.Run(field.Document, action.Value);
                    continue;
                }
                string format = ((string)action.Attribute("format") ?? "xdp").ToLowerInvariant();
                field.Document.Fields.RaiseXfaSubmit(new XfaSubmitEventArgs
                {
                    Target = (string)action.Attribute("target") ?? "",
                    Format = format switch { "xml" => XfaSubmitFormat.Xml, "pdf" => XfaSubmitFormat.Pdf, "urlencoded" or "formdata" => XfaSubmitFormat.UrlEncoded, _ => XfaSubmitFormat.Xdp },
                    TextEncoding = ((string)action.Attribute("textEncoding"))?.ToUpperInvariant() is "UTF-16" or "UTF16" ? XfaTextEncoding.UTF16 : XfaTextEncoding.UTF8,
                    XdpContent = (string)action.Attribute("xdpContent") ?? ""
                });
            }
        }
    }

    /// <summary>
    /// What the template of an XFA form adds to a field: its event actions, scroll policies and
    /// display picture.
    /// </summary>
    public class XfaFieldInfo
    {
        internal XfaFieldInfo(Field field, XElement template)
        {
            XfaActionCollection Actions(string activity)
            {
                var actions = template.Elements().Where(e => e.Name.LocalName == "event" && (string)e.Attribute("activity") == activity)
                    .SelectMany(e => e.Elements().Where(a => a.Name.LocalName is "script" or "submit")).ToList();
                return actions.Count == 0 ? null : new XfaActionCollection(field, actions);
            }
            ScrollPolicy Policy(string name) => Enum.TryParse((string)Xfa.Ui(template)?.Attribute(name), true, out ScrollPolicy policy) ? policy : ScrollPolicy.Auto;
            ClickActions = Actions("click");
            MouseEnterActions = Actions("mouseEnter");
            MouseExitActions = Actions("mouseExit");
            MouseUpActions = Actions("mouseUp");
            MouseDownActions = Actions("mouseDown");
            HScrollPolicy = Policy("hScrollPolicy");
            VScrollPolicy = Policy("vScrollPolicy");
            DisplayPattern = template.Child("format")?.Child("picture")?.Value;
        }

        public XfaActionCollection ClickActions { get; }
        public XfaActionCollection MouseEnterActions { get; }
        public XfaActionCollection MouseExitActions { get; }
        public XfaActionCollection MouseUpActions { get; }
        public XfaActionCollection MouseDownActions { get; }
        public ScrollPolicy VScrollPolicy { get; }
        public ScrollPolicy HScrollPolicy { get; }
        public string DisplayPattern { get; }
    }

    /// <summary>
    /// The terminal fields of the AcroForm, by full name, each with its widgets.
    /// </summary>
    public class FieldCollection : IEnumerable<Field>
    {
        private readonly List<Field> fields = new();

        internal FieldCollection(Document document)
        {
            var roots = document.AcroForm?.Elements.GetArray("/Fields");
            foreach (var root in roots?.Elements ?? Enumerable.Empty<PdfItem>())
            {
                Collect(document, PdfWrapper.Deref(root) as PdfDictionary, null);
            }
        }

        private void Collect(Document document, PdfDictionary dict, string parentName)
        {
            if (dict == null) return;
            string partial = dict.Elements.GetString("/T");
            string name = string.IsNullOrEmpty(partial) ? parentName : parentName == null ? partial : parentName + "." + partial;
            var kids = dict.Elements.GetArray("/Kids")?.Elements.Select(k => PdfWrapper.Deref(k) as PdfDictionary).Where(k => k != null).ToList();
            if (kids != null && kids.Any(k => k.Elements.ContainsKey("/T")))
            {
                kids.ForEach(kid => Collect(document, kid, name));
                return;
            }
            var field = Field.Create(document, dict, name);
            fields.Add(field);
            document.Wrappers.Add(field);
            foreach (var widgetDict in kids ?? new List<PdfDictionary> { dict })
            {
                var widget = field.CreateWidget(widgetDict);
                field.Widgets.Add(widget);
                document.Wrappers.Add(widget);
            }
            if (document.XfaForm?.DataNode(field) is XElement node && node.Value != (field.ExportValue ?? ""))
            {
                field.Import(node.Value);
            }
        }

        /// <summary>
        /// The widget that stands for the dictionary, which after a write is one of the reopened
        /// document.
        /// </summary>
        internal Widget WidgetOf(PdfDictionary dict) => fields.SelectMany(f => f.Widgets).FirstOrDefault(w => w.Dict == dict);

        public int Count => fields.Count;
        public Field this[string fullName] => fields.FirstOrDefault(f => f.FullName == fullName);
        public bool Contains(string fullName) => this[fullName] != null;
        public event XfaSubmitEventHandler XfaSubmit;

        internal void RaiseXfaSubmit(XfaSubmitEventArgs args) => XfaSubmit?.Invoke(this, args);
        public IEnumerator<Field> GetEnumerator() => fields.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Field : PdfWrapper
    {
        private const int ReadOnlyFlag = 1, PushButtonFlag = 1 << 16, RadioFlag = 1 << 15, ComboFlag = 1 << 17, PasswordFlag = 1 << 13;

        internal Document Document { get; private set; }

        internal static Field Create(Document document, PdfDictionary dict, string fullName)
        {
            Field field = (Inherited(dict, "/FT") as string, Inherited(dict, "/Ff") is int flags ? flags : 0) switch
            {
                ("Tx", var f) when (f & PasswordFlag) != 0 => new PasswordField(),
                ("Tx", _) => new TextField(),
                ("Btn", var f) when (f & PushButtonFlag) != 0 => new PushButtonField(),
                ("Btn", var f) when (f & RadioFlag) != 0 => new RadioButtonField(),
                ("Btn", _) => new CheckBoxField(),
                ("Ch", var f) when (f & ComboFlag) != 0 => new DropDownListField(),
                ("Ch", _) => new ListBoxField(),
                ("Sig", _) => new SignatureField(),
                var (type, _) => throw new NotSupportedException("Unknown field type " + type)
            };
            var template = document.XfaForm?.Field(fullName);
            field = Xfa.Ui(template ?? new XElement("field"))?.Name.LocalName switch
            {
                "numericEdit" => new NumericField(),
                "passwordEdit" => new PasswordField(),
                "dateTimeEdit" => new DateTimeField(),
                "imageEdit" => new ImageField(),
                "barcode" => new Barcodes.BarcodeField(),
                _ => field
            };
            field.Document = document;
            field.Dict = dict;
            field.FullName = fullName;
            field.Template = template;
            field.XfaInfo = template == null ? null : new XfaFieldInfo(field, template);
            return field;
        }

        internal virtual Widget CreateWidget(PdfDictionary dict) => new Widget(this, dict);

        /// <summary>
        /// The text a flattened widget shows; null for nothing.
        /// </summary>
        internal virtual string DisplayText(Widget widget) => null;

        /// <summary>
        /// A value of the field or, when it has none, of its nearest ancestor: names and strings
        /// as text, numbers as int, anything else as the PDF item.
        /// </summary>
        internal object Inherited(string key) => Inherited(Dict, key);

        private static object Inherited(PdfDictionary dict, string key)
        {
            for (var d = dict; d != null; d = d.Elements.GetDictionary("/Parent"))
            {
                switch (Deref(d.Elements[key]))
                {
                    case null: continue;
                    case PdfName n: return n.Value.Substring(1);
                    case PdfString s: return s.Value;
                    case PdfInteger i: return i.Value;
                    case var item: return item;
                }
            }
            return null;
        }

        internal int Flags => Inherited("/Ff") is int flags ? flags : 0;

        public string FullName { get; private set; }
        public string ToolTip => GetText("/TU");
        public bool ReadOnly => (Flags & ReadOnlyFlag) != 0;
        public XfaFieldInfo XfaInfo { get; private set; }

        /// <summary>
        /// The field's node in the XFA template, or null.
        /// </summary>
        internal XElement Template { get; private set; }

        /// <summary>
        /// The value the form's data holds for the field; null for none.
        /// </summary>
        internal virtual string ExportValue => null;

        /// <summary>
        /// Takes the value the form's data holds for the field.
        /// </summary>
        internal virtual void Import(string value) => StoreValue(value.Length == 0 ? null : TextString(value));

        public WidgetCollection Widgets { get; } = new();

        /// <summary>
        /// Stores a value, or removes it for null, and drops the widgets' stored appearances, so
        /// that a reader draws the new value.
        /// </summary>
        internal void StoreValue(PdfItem value)
        {
            if (value == null) Dict.Elements.Remove("/V");
            else Dict.Elements["/V"] = value;
            foreach (var widget in Widgets.Where(w => w is not CheckBoxWidget))
            {
                widget.Dict.Elements.Remove("/AP");
            }
            Document.AcroForm.Elements.SetBoolean("/NeedAppearances", true);
        }
    }

    public class WidgetCollection : IEnumerable<Widget>
    {
        private readonly List<Widget> widgets = new();
        internal void Add(Widget widget) => widgets.Add(widget);
        public Widget this[int index] => widgets[index];
        public int Count => widgets.Count;
        public IEnumerator<Widget> GetEnumerator() => widgets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ValueField : Field
    {
        internal override string ExportValue => Value;

        public virtual string Value
        {
            get => Inherited("/V") as string;
            set => StoreValue(value == null ? null : TextString(value));
        }
    }

    public class TextField : ValueField
    {
        internal override string DisplayText(Widget widget) => Value;

        public string FormattedValue => Value;
        public bool Multiline => (Flags & 1 << 12) != 0;
        public bool Comb => (Flags & 1 << 24) != 0;
        public bool RichText => (Flags & 1 << 25) != 0;
        public int MaxLength => Inherited("/MaxLen") is int length ? length : 0;
    }

    public class PasswordField : ValueField
    {
        internal override string DisplayText(Widget widget) => new string('*', Value?.Length ?? 0);
    }

    /// <summary>
    /// An XFA numeric field: a value that does not parse as a number is refused.
    /// </summary>
    public class NumericField : ValueField
    {
        public string FormattedValue => Value;

        public override string Value
        {
            get => base.Value;
            set
            {
                if (!string.IsNullOrEmpty(value) && !double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    throw new ApplicationException("Not a number: " + value);
                }
                base.Value = value;
            }
        }
    }

    /// <summary>
    /// On and off are the widgets' appearance state names; the value is stored as a name.
    /// </summary>
    public class CheckBoxField : ValueField
    {
        internal override Widget CreateWidget(PdfDictionary dict) => new CheckBoxWidget(this, dict);

        internal override string DisplayText(Widget widget)
            => widget.OnStates.Contains(Value) ? "X" : null;

        internal override void Import(string value) => Value = value;

        public string OnValue => Widgets.SelectMany(w => w.OnStates).FirstOrDefault() ?? "Yes";
        public string OffValue => "Off";

        public override string Value
        {
            get => Inherited("/V") as string ?? OffValue;
            set
            {
                StoreValue(new PdfName("/" + value));
                foreach (var widget in Widgets)
                {
                    widget.Dict.Elements.SetName("/AS", "/" + (widget.OnStates.Contains(value) ? value : OffValue));
                }
            }
        }
    }

    public class RadioButtonOption
    {
        internal RadioButtonOption(string exportName) { ExportName = exportName; }
        public string ExportName { get; }
    }

    /// <summary>
    /// One option per widget, named by the widget's on state.
    /// </summary>
    public class RadioButtonField : CheckBoxField
    {
        internal override Widget CreateWidget(PdfDictionary dict) => new RadioButtonWidget(this, dict);

        public IEnumerable<RadioButtonOption> Options => Widgets.Cast<RadioButtonWidget>().Select(w => w.Option);
    }

    public class ListOption
    {
        internal ListOption(string exportName, string displayName)
        {
            ExportName = exportName;
            DisplayName = displayName;
        }

        public string ExportName { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// The options of a choice field come from /Opt: a text, or an export and a display text.
    /// </summary>
    public abstract class ChoiceField : ValueField
    {
        public IEnumerable<ListOption> Options
            => (Get("/Opt") as PdfArray)?.Elements.Select(Deref).Select(item => item is PdfArray pair
                    ? new ListOption(pair.Elements.GetString(0), pair.Elements.GetString(1))
                    : new ListOption(((PdfString)item).Value, ((PdfString)item).Value)).ToList()
                ?? new List<ListOption>();

        internal IEnumerable<string> SelectedExportNames => Get("/V") switch
        {
            PdfArray values => values.Elements.Select(v => ((PdfString)Deref(v)).Value),
            PdfString value => new[] { value.Value },
            _ => Enumerable.Empty<string>()
        };

        internal void Select(IEnumerable<ListOption> selection)
        {
            var names = selection.Select(o => o.ExportName).ToList();
            var options = Options.Select(o => o.ExportName).ToList();
            StoreValue(names.Count == 1 ? TextString(names[0]) : names.Count == 0 ? null : new PdfArray(null, names.Select(n => (PdfItem)TextString(n)).ToArray()));
            Dict.Elements["/I"] = new PdfArray(null, names.Select(n => (PdfItem)new PdfInteger(options.IndexOf(n))).OrderBy(i => ((PdfInteger)i).Value).ToArray());
        }
    }

    public class DropDownListField : ChoiceField
    {
        internal override string DisplayText(Widget widget) => DropDownListValue?.DisplayName ?? Value;

        public bool AllowTextEntry => (Flags & 1 << 18) != 0;

        public ListOption DropDownListValue
        {
            get => Options.FirstOrDefault(o => o.ExportName == Value);
            set => Select(value == null ? Array.Empty<ListOption>() : new[] { value });
        }
    }

    public class ListBoxField : ChoiceField
    {
        internal override string DisplayText(Widget widget) => string.Join("\n", ListBoxValue.Select(o => o.DisplayName));

        public ListOption[] ListBoxValue
        {
            get => SelectedExportNames.Select(name => Options.FirstOrDefault(o => o.ExportName == name)).Where(o => o != null).ToArray();
            set => Select(value.Contains(null) ? throw new ArgumentException("Only options of the list can be selected.") : value);
        }
    }

    /// <summary>
    /// An XFA date/time field; its template value element (date, time or dateTime) gives its
    /// format.
    /// </summary>
    public class DateTimeField : ValueField
    {
        public string FormattedValue => Value;

        public DateTimeFormat Format => Template?.Child("value")?.Elements().FirstOrDefault()?.Name.LocalName switch
        {
            "time" => DateTimeFormat.TimeOnly,
            "dateTime" => DateTimeFormat.DateTime,
            _ => DateTimeFormat.DateOnly
        };
    }

    public class PushButtonField : Field
    {
        internal override string DisplayText(Widget widget) => ((PushButtonWidget)widget).Label;

        internal override Widget CreateWidget(PdfDictionary dict) => new PushButtonWidget(this, dict);
    }

    /// <summary>
    /// An XFA image field. A picture given to it is held as PNG in its value; without one, the
    /// template's image is shown.
    /// </summary>
    public class ImageField : Field
    {
        internal override string ExportValue => GetText("/V");

        public Bitmap ImageValue
        {
            get
            {
                var data = GetText("/V") ?? Template?.Child("value")?.Child("image")?.Value;
                return string.IsNullOrWhiteSpace(data) ? null : new Bitmap(new MemoryStream(Convert.FromBase64String(data.Trim())));
            }
            set
            {
                var png = new MemoryStream();
                value?.Save(png, Bitmap.FileFormat.Png, 100);
                StoreValue(value == null ? null : TextString(Convert.ToBase64String(png.ToArray())));
            }
        }

        public bool EmbedImageData { get; set; }
    }

    /// <summary>
    /// A signature field; the signature dictionary is its value. Given a handler, it is signed,
    /// with the reason, location and contact set on it, when the document is next written.
    /// </summary>
    public class SignatureField : Field
    {
        internal override Widget CreateWidget(PdfDictionary dict) => new SignatureWidget(this, dict);

        private PdfDictionary Signature => Get("/V") as PdfDictionary;

        private (byte[] Data, SignedCms Cms, int End)? Signed => IsSigned ? DigitalSignatures.Signing.Read(Signature, Document.Original) : null;

        internal DigitalSignatures.SignatureHandler Handler { get; set; }
        internal string NewReason { get; private set; }
        internal string NewLocation { get; private set; }
        internal string NewContactInfo { get; private set; }

        public bool IsSigned => Signature != null;
        public IEnumerable<X509Certificate2> Certificates => Signed?.Cms.Certificates.Cast<X509Certificate2>().ToList();

        /// <summary>
        /// Whether the signature is a valid CMS signature of the bytes its byte range names.
        /// </summary>
        public bool Verify()
        {
            try
            {
                Signed?.Cms.CheckSignature(verifySignatureOnly: true);
                return Signed != null;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether the file goes on after the bytes the signature covers.
        /// </summary>
        public bool DocumentModifiedAfterSigning => Signed is { } signed && signed.End < Document.Original.Length;

        public string SignedName => GetSignatureText("/Name");
        public DateTime SignedDate => Signature?.Elements.GetDateTime("/M", default) ?? default;
        public string Reason { get => GetSignatureText("/Reason"); set => NewReason = value; }
        public string ContactInfo { get => GetSignatureText("/ContactInfo"); set => NewContactInfo = value; }
        public string Location { get => GetSignatureText("/Location"); set => NewLocation = value; }
        public DigitalSignatures.SignatureHandler SignatureHandler { set => Handler = value; }

        private string GetSignatureText(string key) => Signature?.Elements.GetString(key);
    }
}

namespace TallComponents.PDF.Forms.Fields.Barcodes
{
    public class Properties
    {
        public enum TextLocation { None, Below, Above, EmbedBelow, EmbedAbove }
        public enum CharEncoding { Auto, None }
        public enum Checksum { None, Auto }
        public enum DataPreprocessing { None }
        public enum UpsMode { None }
    }

    public enum BarcodeTextLocation { None, Below, Above, EmbedBelow, EmbedAbove }

    public class BarcodeProperties
    {
        private readonly XElement barcode;

        internal BarcodeProperties(XElement barcode)
        {
            this.barcode = barcode;
        }

        private string Text(string name) => (string)barcode.Attribute(name);
        private T Choice<T>(string name, T fallback) where T : struct => Enum.TryParse(Text(name), true, out T value) ? value : fallback;
        private double Number(string name, double fallback) => Text(name) is string text ? Xfa.Measure(text) : fallback;
        private int Count(string name) => int.TryParse(Text(name), out int count) ? count : 0;

        public Properties.TextLocation TextLocation => Choice("textLocation", Properties.TextLocation.Below);
        public string Type => Text("type");
        public Properties.CharEncoding CharEncoding => Choice("charEncoding", Properties.CharEncoding.Auto);
        public Properties.Checksum Checksum => Choice("checksum", Properties.Checksum.None);
        public Properties.DataPreprocessing DataPreprocessing => Choice("dataPrep", Properties.DataPreprocessing.None);
        public Properties.UpsMode UpsMode => Choice("upsMode", Properties.UpsMode.None);
        public int DataColumnCount => Count("dataColumnCount");
        public int DataLength => Count("dataLength");
        public int DataRowCount => Count("dataRowCount");
        public string EndChar => Text("endChar");
        public string StartChar => Text("startChar");
        public string RowColumnRatio => Text("rowColumnRatio");
        public string WideNarrowRatio => Text("wideNarrowRatio");
        public string ErrorCorrectionLeven => Text("errorCorrectionLevel");
        public double ModuleHeight => Number("moduleHeight", 3);
        public double ModuleWidth => Number("moduleWidth", 60);
        public bool PrintCheckDigit => Text("printCheckDigit") == "1";
        public bool Truncate => Text("truncate") == "1";
    }

    /// <summary>
    /// An XFA barcode field; its properties are the attributes of the template's barcode element.
    /// </summary>
    public class BarcodeField : Field
    {
        internal override string ExportValue => Value;

        public string Value { get => GetText("/V"); set => StoreValue(value == null ? null : TextString(value)); }

        public BarcodeProperties Properties => Xfa.Ui(Template) is XElement barcode ? new BarcodeProperties(barcode) : null;

        public BarcodeTextLocation TextLocation
            => Enum.TryParse((string)Xfa.Ui(Template)?.Attribute("textLocation"), true, out BarcodeTextLocation location) ? location : BarcodeTextLocation.Below;
    }
}

namespace TallComponents.PDF.Forms.Data
{
    /// <summary>
    /// Exported form data: the XML, and each field's value by full name.
    /// </summary>
    public class FormData
    {
        private readonly XDocument xml;
        private readonly List<(string Name, string Value)> values;

        internal FormData(XDocument xml, List<(string Name, string Value)> values)
        {
            this.xml = xml;
            this.values = values;
        }

        public IEnumerable<string> FullNames => values.Select(v => v.Name);
        public string this[string fullName] => values.FirstOrDefault(v => v.Name == fullName).Value;

        /// <summary>
        /// The XML in UTF-8 without a byte order mark.
        /// </summary>
        public void Write(Stream stream)
        {
            using var writer = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) });
            xml.Save(writer);
        }
    }
}
