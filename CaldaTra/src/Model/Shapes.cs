/*
 * Shapes are records that are written to and read from JSON. The JsonSubtypes converter on
 * BaseShape picks the concrete record by the "type" value. Each record writes that value from its
 * own class name through ModelType.Of, so ArcShape writes "arc" and FreeHandShape writes
 * "freeHand", the same names the KnownSubType attributes map back to classes. ContentShape adds
 * brush, pen and blend mode for drawn content, while LinkShape carries only a URL. Being records,
 * shapes compare by value, and FreeHandShape keeps that for its paths through
 * ValueBasedEqualityList.
 */
using JsonSubTypes;
using Newtonsoft.Json;

namespace CaldaTra
{
    /// <summary>
    /// A drawn shape as the viewer places it; UIDs follow the shape's place in the page's shape
    /// tree. Annotations come back from the viewer with their appearance shapes, so "type" is
    /// read too.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "type")]
    [JsonSubtypes.KnownSubType(typeof(ArcShape), "arc")]
    [JsonSubtypes.KnownSubType(typeof(TextShape), "text")]
    [JsonSubtypes.KnownSubType(typeof(ImageShape), "image")]
    [JsonSubtypes.KnownSubType(typeof(FreeHandShape), "freeHand")]
    [JsonSubtypes.KnownSubType(typeof(LinkShape), "link")]
    public abstract record BaseShape
    {
        /// <summary>
        /// This is computed from the runtime class and has no setter, so when JSON is read the
        /// incoming "type" only chooses the class. A new subclass needs a KnownSubType whose name
        /// equals what ModelType.Of gives for it, such as "text" for TextShape.
        /// </summary>
        [JsonProperty("type")]
        public string Type => ModelType.Of(this, "Shape");

        [JsonProperty("uid")]
        public string UID { get; set; }

        [JsonProperty("dimensions")]
        public Dimensions Dimensions { get; set; }

        /// <summary>
        /// There is no initializer, so an unset transformation is null rather than the identity
        /// that a new TwoDTransformation gives. Because TwoDTransformation is a record, shapes
        /// compare transformations by their six numbers.
        /// </summary>
        [JsonProperty("transformation")]
        public TwoDTransformation Transformation { get; set; }
    }

    public record FillBrush
    {
        [JsonProperty("color")]
        public string Color { get; set; }

        [JsonProperty("opacity")]
        public float Opacity { get; set; }
    }

    public record DrawPen
    {
        [JsonProperty("color")]
        public string Color { get; set; }

        [JsonProperty("width")]
        public float Width { get; set; }

        [JsonProperty("opacity")]
        public float Opacity { get; set; }
    }

    public abstract record ContentShape : BaseShape
    {
        [JsonProperty("brush")]
        public FillBrush Brush { get; set; }

        [JsonProperty("pen")]
        public DrawPen Pen { get; set; }

        [JsonProperty("blendMode")]
        public BlendMode BlendMode { get; set; }
    }

    public record ArcShape : ContentShape
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("fillRule")]
        public string FillRule { get; set; }
    }

    public record TextShape : ContentShape
    {
        [JsonProperty("fontFamily")]
        public string FontFamily { get; set; }

        [JsonProperty("bold")]
        public bool Bold { get; set; }

        [JsonProperty("italic")]
        public bool Italic { get; set; }

        [JsonProperty("underline")]
        public bool Underline { get; set; }

        [JsonProperty("fontSize")]
        public double FontSize { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("baselineY")]
        public float BaselineY { get; set; }
    }

    public record ImageShape : ContentShape
    {
        [JsonProperty("rawData")]
        public string RawData { get; set; }
    }

    public record FreeHandShape : ContentShape
    {
        /// <summary>
        /// The records' generated equality compares this list by content, so two shapes read
        /// separately with the same paths in the same order are equal; a plain List would compare
        /// by reference and make them differ.
        /// </summary>
        [JsonProperty("paths")]
        public ValueBasedEqualityList<string> Paths { get; set; }

        [JsonProperty("fillRule")]
        public string FillRule { get; set; }
    }

    public record LinkShape : BaseShape
    {
        [JsonProperty("url")]
        public string URL { get; set; }
    }
}
