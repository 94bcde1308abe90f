/*
 * Records for form widgets as the viewer receives them. BaseWidget writes a "type" from the
 * concrete class through ModelType.Of with the "Widget" suffix removed, so TextWidget gives
 * "text", CheckboxWidget gives "checkbox" and DateTimeWidget gives "dateTime". Visual settings are
 * one BaseVisualSettings record, subclassed for push buttons and check boxes to add their layout
 * and mark styles. The enums nested in the records fix the values a widget may carry, and their
 * declared order fixes their underlying numbers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CaldaTra
{
    /// <summary>
    /// This has the same members in the same order as TallComponents.PDF.Annotations.BorderStyle,
    /// so both give Solid 0 through Underline 4; reordering either one changes what a numeric cast
    /// between them yields.
    /// </summary>
    public enum BorderStyle
    {
        Solid,
        Dashed,
        Beveled,
        Inset,
        Underline
    }

    /// <summary>
    /// These are quarter turns in order, so the underlying value times 90 is the angle: Rotate270
    /// is 3, which is 270 degrees.
    /// </summary>
    public enum Orientation
    {
        Rotate0,
        Rotate90,
        Rotate180,
        Rotate270
    }

    public record BaseVisualSettings
    {
        public enum TextAlignmentType { Left, Center, Right }

        public enum ScrollPolicy { Off, On, Auto }

        [JsonProperty("borderStyle")]
        public BorderStyle BorderStyle { get; set; }

        [JsonProperty("borderWidth")]
        public double BorderWidth { get; set; }

        [JsonProperty("fontSize")]
        public double FontSize { get; set; }

        [JsonProperty("fontFamily")]
        public string FontFamily { get; set; }

        [JsonProperty("textColor")]
        public string TextColor { get; set; }

        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }

        [JsonProperty("borderColor")]
        public string BorderColor { get; set; }

        [JsonProperty("textAlignment")]
        public TextAlignmentType TextAlignment { get; set; }

        [JsonProperty("orientation")]
        public Orientation Orientation { get; set; }

        [JsonProperty("vScrollPolicy")]
        public ScrollPolicy VScrollPolicy { get; set; }

        [JsonProperty("hScrollPolicy")]
        public ScrollPolicy HScrollPolicy { get; set; }
    }

    public record PushButtonVisualSettings : BaseVisualSettings
    {
        public enum ButtonLayout { LabelOnly }

        public enum ButtonHighlight { Push }

        [JsonProperty("layout")]
        public ButtonLayout Layout { get; set; }

        [JsonProperty("highlight")]
        public ButtonHighlight Highlight { get; set; }
    }

    public record CheckBoxVisualSettings : BaseVisualSettings
    {
        /// <summary>
        /// The order matches TallComponents.PDF.Annotations.Widgets.CheckMarkAppearance, Check 0
        /// through Star 5.
        /// </summary>
        public enum CheckMarkStyle { Check, Circle, Cross, Diamond, Square, Star }

        public enum CheckMarkBoxStyle { Square }

        [JsonProperty("checkStyle")]
        public CheckMarkStyle CheckStyle { get; set; }

        [JsonProperty("boxStyle")]
        public CheckMarkBoxStyle BoxStyle { get; set; }
    }

    /// <summary>
    /// A form widget as the viewer draws it. Several widgets may share one Name: the widgets of
    /// one field, and the options of a radio group.
    /// </summary>
    public abstract record BaseWidget
    {
        /// <summary>
        /// This is computed from the runtime class and has no setter. Renaming a widget class
        /// changes the "type" it writes: CheckboxWidget renamed to CheckBoxWidget would give
        /// "checkBox" instead of "checkbox".
        /// </summary>
        [JsonProperty("type")]
        public string Type => ModelType.Of(this, "Widget");

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tooltip")]
        public string Tooltip { get; set; }

        /// <summary>
        /// It is declared as the base type, yet Newtonsoft writes the properties of the object's
        /// runtime type, so a PushButtonVisualSettings here also writes "layout" and "highlight".
        /// </summary>
        [JsonProperty("visuals")]
        public BaseVisualSettings Visuals { get; set; }

        [JsonProperty("readOnly")]
        public bool ReadOnly { get; set; }

        [JsonProperty("position")]
        public Position Position { get; set; }

        [JsonProperty("dimensions")]
        public Dimensions Dimensions { get; set; }
    }

    public record TextWidget : BaseWidget
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("multiline")]
        public bool Multiline { get; set; }

        [JsonProperty("allowRichText")]
        public bool AllowRichText { get; set; }

        [JsonProperty("comb")]
        public bool Comb { get; set; }

        [JsonProperty("maxCharacters")]
        public int MaxCharacters { get; set; }
    }

    public record NumericWidget : BaseWidget
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public record PasswordWidget : BaseWidget
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public record PushButtonWidget : BaseWidget
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public record ImageWidget : BaseWidget
    {
        [JsonProperty("imageData")]
        public string ImageData { get; set; }
    }

    public record ListBoxWidget : BaseWidget
    {
        /// <summary>
        /// Choices and Value are plain ILists, so the record's equality compares them by reference.
        /// Two widgets whose separate lists hold the same entries are therefore not equal, unlike
        /// FreeHandShape paths.
        /// </summary>
        [JsonProperty("choices")]
        public IList<string> Choices { get; set; }

        [JsonProperty("value")]
        public IList<string> Value { get; set; }
    }

    public record DropDownWidget : BaseWidget
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("choices")]
        public IList<string> Choices { get; set; }

        [JsonProperty("uniqueNames")]
        public IList<string> UniqueNames { get; set; }

        [JsonProperty("isEditable")]
        public bool IsEditable { get; set; }
    }

    public record DateTimeWidget : BaseWidget
    {
        public enum FormatType { DateTime, Date, Time }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("pattern")]
        public string Pattern { get; set; }

        [JsonProperty("format")]
        public FormatType Format { get; set; }
    }

    public record CheckboxWidget : BaseWidget
    {
        [JsonProperty("checked")]
        public bool Checked { get; set; }
    }

    public record RadioButtonWidget : BaseWidget
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("checked")]
        public bool Checked { get; set; }
    }

    public record SignatureWidget : BaseWidget
    {
        [JsonProperty("signatureData")]
        public SignatureData SignatureData { get; set; }

        /// <summary>
        /// This is also a plain IList, so equality of signature widgets depends on sharing the same
        /// list instance, not on equal certificate details.
        /// </summary>
        [JsonProperty("certificates")]
        public IList<CertificateDetails> Certificates { get; set; }
    }

    public record BarcodeWidget : BaseWidget
    {
        public enum TextPosition { None, Below, Above, EmbedBelow, EmbedAbove }

        /// <summary>
        /// The order here puts Auto at 0, while ChecksumAlgorithmType puts None at 0. A
        /// default-initialised widget therefore has Auto encoding but no checksum.
        /// </summary>
        public enum CharacterEncodingType { Auto, None }

        public enum ChecksumAlgorithmType { None, Auto }

        public enum PreprocessingAlgorithmType { None }

        public enum UpsModeType { None }

        [JsonProperty("barcodeType")]
        public string BarcodeType { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("textLocation")]
        public TextPosition TextLocation { get; set; }

        [JsonProperty("displayValue")]
        public bool DisplayValue { get; set; }

        [JsonProperty("isTextEmbedded")]
        public bool IsTextEmbedded { get; set; }

        [JsonProperty("characterEncoding")]
        public CharacterEncodingType CharacterEncoding { get; set; }

        [JsonProperty("checksumAlgorithm")]
        public ChecksumAlgorithmType ChecksumAlgorithm { get; set; }

        [JsonProperty("preprocessingAlgorithm")]
        public PreprocessingAlgorithmType PreprocessingAlgorithm { get; set; }

        [JsonProperty("upsMode")]
        public UpsModeType UpsMode { get; set; }

        [JsonProperty("noOfColumns")]
        public int NoOfColumns { get; set; }

        [JsonProperty("noOfRows")]
        public int NoOfRows { get; set; }

        [JsonProperty("dataLength")]
        public int DataLength { get; set; }

        [JsonProperty("endChar")]
        public string EndChar { get; set; }

        [JsonProperty("startChar")]
        public string StartChar { get; set; }

        [JsonProperty("errorCorrection")]
        public string ErrorCorrection { get; set; }

        [JsonProperty("rowColumnRatio")]
        public string RowColumnRatio { get; set; }

        [JsonProperty("wideNarrowRatio")]
        public string WideNarrowRatio { get; set; }

        [JsonProperty("moduleHeight")]
        public float ModuleHeight { get; set; }

        [JsonProperty("moduleWidth")]
        public float ModuleWidth { get; set; }

        [JsonProperty("printCheckDigit")]
        public bool PrintCheckDigit { get; set; }

        [JsonProperty("truncate")]
        public bool Truncate { get; set; }
    }
}
