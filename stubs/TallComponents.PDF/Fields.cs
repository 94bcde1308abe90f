// Stand-in for the TallComponents.PDF library (see Document.cs): the AcroForm fields of a document,
// read from and written to the PDF's field dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Pdf;
using TallComponents.PDF.Annotations.Widgets;

namespace TallComponents.PDF.Forms.Fields
{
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

    public class XfaActionCollection
    {
        public void Execute() => throw new NotSupportedException();
    }

    /// <summary>
    /// What an XFA form adds to a field. AcroForm fields have none.
    /// </summary>
    public class XfaFieldInfo
    {
        public XfaActionCollection ClickActions { get; internal set; }
        public XfaActionCollection MouseEnterActions { get; internal set; }
        public XfaActionCollection MouseExitActions { get; internal set; }
        public XfaActionCollection MouseUpActions { get; internal set; }
        public XfaActionCollection MouseDownActions { get; internal set; }
        public ScrollPolicy VScrollPolicy { get; internal set; }
        public ScrollPolicy HScrollPolicy { get; internal set; }
        public string DisplayPattern { get; internal set; }
    }

    /// <summary>
    /// The terminal fields of the AcroForm, by full name, each with its widgets.
    /// </summary>
    public class FieldCollection : IEnumerable<Field>
    {
        private readonly List<Field> fields = new();
        private readonly Dictionary<PdfDictionary, Widget> widgets = new(ReferenceEqualityComparer.Instance);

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
                widgets[widgetDict] = widget;
                document.Wrappers.Add(widget);
            }
        }

        internal Widget WidgetOf(PdfDictionary dict) => widgets.GetValueOrDefault(dict);

        public int Count => fields.Count;
        public Field this[string fullName] => fields.FirstOrDefault(f => f.FullName == fullName);
        public bool Contains(string fullName) => this[fullName] != null;
        public event XfaSubmitEventHandler XfaSubmit;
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
            field.Document = document;
            field.Dict = dict;
            field.FullName = fullName;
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
        public XfaFieldInfo XfaInfo => null;
        public WidgetCollection Widgets { get; } = new();

        /// <summary>
        /// Stores a value and drops the widgets' stored appearances, so that a reader draws the
        /// new value.
        /// </summary>
        internal void StoreValue(PdfItem value)
        {
            Dict.Elements["/V"] = value;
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

    public class DateTimeField : ValueField
    {
        public string FormattedValue => throw new NotSupportedException();
        public DateTimeFormat Format => throw new NotSupportedException();
    }

    public class PushButtonField : Field
    {
        internal override string DisplayText(Widget widget) => ((PushButtonWidget)widget).Label;

        internal override Widget CreateWidget(PdfDictionary dict) => new PushButtonWidget(this, dict);
    }

    public class ImageField : Field
    {
        public Bitmap ImageValue
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public bool EmbedImageData { get; set; }
    }

    /// <summary>
    /// A signature field; the signature dictionary is its value. Verifying and signing are not
    /// supported yet.
    /// </summary>
    public class SignatureField : Field
    {
        internal override Widget CreateWidget(PdfDictionary dict) => new SignatureWidget(this, dict);

        private PdfDictionary Signature => Get("/V") as PdfDictionary;

        public bool IsSigned => Signature != null;
        public IEnumerable<X509Certificate2> Certificates => IsSigned ? throw new NotSupportedException() : null;
        public bool Verify() => IsSigned ? throw new NotSupportedException() : false;
        public bool DocumentModifiedAfterSigning => IsSigned ? throw new NotSupportedException() : false;
        public string SignedName => Signature?.Elements.GetString("/Name");
        public DateTime SignedDate => Signature?.Elements.GetDateTime("/M", default) ?? default;
        public string Reason { get => Signature?.Elements.GetString("/Reason"); set => throw new NotSupportedException(); }
        public string ContactInfo { get => Signature?.Elements.GetString("/ContactInfo"); set => throw new NotSupportedException(); }
        public string Location { get => Signature?.Elements.GetString("/Location"); set => throw new NotSupportedException(); }
        public DigitalSignatures.SignatureHandler SignatureHandler { set => throw new NotSupportedException(); }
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
        public Properties.TextLocation TextLocation { get; internal set; }
        public string Type { get; internal set; }
        public Properties.CharEncoding CharEncoding { get; internal set; }
        public Properties.Checksum Checksum { get; internal set; }
        public Properties.DataPreprocessing DataPreprocessing { get; internal set; }
        public Properties.UpsMode UpsMode { get; internal set; }
        public int DataColumnCount { get; internal set; }
        public int DataLength { get; internal set; }
        public int DataRowCount { get; internal set; }
        public string EndChar { get; internal set; }
        public string StartChar { get; internal set; }
        public string RowColumnRatio { get; internal set; }
        public string WideNarrowRatio { get; internal set; }
        public string ErrorCorrectionLeven { get; internal set; }
        public double ModuleHeight { get; internal set; }
        public double ModuleWidth { get; internal set; }
        public bool PrintCheckDigit { get; internal set; }
        public bool Truncate { get; internal set; }
    }

    public class BarcodeField : Field
    {
        public string Value { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public BarcodeProperties Properties => throw new NotSupportedException();
        public BarcodeTextLocation TextLocation => throw new NotSupportedException();
    }
}

namespace TallComponents.PDF.Forms.Data
{
    public class FormData
    {
        public IEnumerable<string> FullNames => throw new NotSupportedException();
        public string this[string fullName] => throw new NotSupportedException();
        public void Write(Stream stream) => throw new NotSupportedException();
    }
}
