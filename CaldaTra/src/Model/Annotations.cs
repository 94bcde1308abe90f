/*
 * Defines the annotation records that the viewer receives and sends back as JSON. Type is computed
 * from the record's class and written out. On input, JsonSubtypes reads it to pick the subclass,
 * so a round trip needs each KnownSubType label to equal the Type that class writes. Being
 * records, these compare by value, and ChangeDetection relies on their serialised JSON to spot
 * updates.
 */
using JsonSubTypes;
using Newtonsoft.Json;

namespace CaldaTra
{
    /// <summary>
    /// An annotation as the viewer shows it and sends it back; "type" tells its kind both ways.
    /// UID is the annotation ID as text.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "type")]
    [JsonSubtypes.KnownSubType(typeof(PopupAnnotation), "popup")]
    [JsonSubtypes.KnownSubType(typeof(TextAnnotation), "text")]
    [JsonSubtypes.KnownSubType(typeof(TextMarkupAnnotation), "textMarkup")]
    [JsonSubtypes.KnownSubType(typeof(FreeTextAnnotation), "freeText")]
    [JsonSubtypes.KnownSubType(typeof(LineAnnotation), "line")]
    [JsonSubtypes.KnownSubType(typeof(PolylineAnnotation), "polyline")]
    [JsonSubtypes.KnownSubType(typeof(PolygonAnnotation), "polygon")]
    [JsonSubtypes.KnownSubType(typeof(SquareAnnotation), "square")]
    [JsonSubtypes.KnownSubType(typeof(CircleAnnotation), "circle")]
    [JsonSubtypes.KnownSubType(typeof(StampAnnotation), "stamp")]
    [JsonSubtypes.KnownSubType(typeof(UnknownMarkup), "unknownMarkup")]
    [JsonSubtypes.KnownSubType(typeof(LinkAnnotation), "link")]
    public abstract record BaseAnnotation
    {
        /// <summary>
        /// Type is read-only and derived from the runtime class, so it is never taken from JSON;
        /// JsonSubtypes only reads it to choose the class.
        /// </summary>
        [JsonProperty("type")]
        public string Type => ModelType.Of(this, "Annotation");

        /// <summary>
        /// ChangeDetection matches annotations by this value, so an annotation that shares a UID
        /// with an earlier one on the same page is ignored there.
        /// </summary>
        [JsonProperty("uid")]
        public string UID { get; set; }

        [JsonProperty("borderColor")]
        public string BorderColor { get; set; }

        /// <summary>
        /// BorderStyle converts to and from the library by name; a name missing on the other side
        /// becomes the zero value and is logged.
        /// </summary>
        [JsonProperty("borderStyle")]
        public BorderStyle BorderStyle { get; set; }

        [JsonProperty("borderWidth")]
        public double BorderWidth { get; set; }

        /// <summary>
        /// It starts empty rather than null, so a record without a custom appearance still
        /// serialises as an empty list.
        /// </summary>
        [JsonProperty("customAppearance")]
        public ValueBasedEqualityList<BaseShape> CustomAppearance { get; set; } = [];

        [JsonProperty("dimensions")]
        public Dimensions Dimensions { get; set; }

        [JsonProperty("position")]
        public Position Position { get; set; }

        [JsonProperty("invisible")]
        public bool Invisible { get; set; }

        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("noRotate")]
        public bool NoRotate { get; set; }

        [JsonProperty("print")]
        public bool Print { get; set; }
    }

    /// <summary>
    /// Author, text, opacity and reply links belong only to markups; popups and links derive from
    /// BaseAnnotation directly and lack them.
    /// </summary>
    public abstract record MarkupAnnotation : BaseAnnotation
    {
        [JsonProperty("author")]
        public string Author { get; set; }

        [JsonProperty("contents")]
        public string Contents { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("creationDate")]
        public string CreationDate { get; set; }

        /// <summary>
        /// 1 is fully opaque; a JSON object without opacity keeps this default.
        /// </summary>
        [JsonProperty("opacity")]
        public double Opacity { get; set; } = 1;

        /// <summary>
        /// Links to other annotations are held as their UID text, not as objects.
        /// </summary>
        [JsonProperty("popupID")]
        public string PopupID { get; set; }

        [JsonProperty("inReplyToID")]
        public string InReplyToID { get; set; }

        [JsonProperty("replyIDs")]
        public ValueBasedEqualityList<string> ReplyIDs { get; set; } = [];
    }

    /// <summary>
    /// A popup has no author or text of its own and derives straight from BaseAnnotation.
    /// </summary>
    public record PopupAnnotation : BaseAnnotation
    {
        [JsonProperty("open")]
        public bool Open { get; set; }

        [JsonProperty("markupID")]
        public string MarkupID { get; set; }
    }

    public record TextAnnotation : MarkupAnnotation
    {
        public static class TextAnnotationTypes
        {
            /// <summary>
            /// The first member of each enum is its default, so an unset Icon reads as Unknown and
            /// the three state enums read as None.
            /// </summary>
            public enum Icon { Unknown, Comment, Key, Note, Help, NewParagraph, Paragraph, Insert }
            public enum MigrationState { None, Confirmed, NotConfirmed }
            public enum ReviewState { None, Accepted, Completed, Cancelled, Rejected }
            public enum StateModel { None, Review, Marked, Migration }
        }

        [JsonProperty("icon")]
        public TextAnnotationTypes.Icon Icon { get; set; }

        [JsonProperty("marked")]
        public bool Marked { get; set; }

        [JsonProperty("migrationState")]
        public TextAnnotationTypes.MigrationState MigrationState { get; set; }

        [JsonProperty("reviewState")]
        public TextAnnotationTypes.ReviewState ReviewState { get; set; }

        [JsonProperty("stateModel")]
        public TextAnnotationTypes.StateModel StateModel { get; set; }
    }

    public record TextMarkupAnnotation : MarkupAnnotation
    {
        public static class TextMarkupAnnotationTypes
        {
            /// <summary>
            /// Highlight is the zero value, so a missing appearance reads as Highlight. The names
            /// are converted to the library's type by name.
            /// </summary>
            public enum Appearance { Highlight, Underline, StrikeOut, Squiggly }
        }

        [JsonProperty("appearance")]
        public TextMarkupAnnotationTypes.Appearance Appearance { get; set; }
    }

    public record FreeTextAnnotation : MarkupAnnotation
    {
        [JsonProperty("fontSize")]
        public double FontSize { get; set; }

        [JsonProperty("interiorColor")]
        public string InteriorColor { get; set; }

        [JsonProperty("textColor")]
        public string TextColor { get; set; }

        /// <summary>
        /// Orientation is converted to the library's type by name.
        /// </summary>
        [JsonProperty("orientation")]
        public Orientation Orientation { get; set; }
    }

    public abstract record OpenShapeAnnotation : MarkupAnnotation
    {
        public static class OpenShapeAnnotationTypes
        {
            /// <summary>
            /// Unknown is the zero value, so an unset line end reads as Unknown rather than None.
            /// </summary>
            public enum LineEndStyle { Unknown, Square, Circle, Diamond, OpenArrow, ClosedArrow, None, Butt, ReverseOpenArrow, ReverseClosedArrow, Slash }
        }

        [JsonProperty("interiorColor")]
        public string InteriorColor { get; set; }

        [JsonProperty("startStyle")]
        public OpenShapeAnnotationTypes.LineEndStyle StartStyle { get; set; }

        [JsonProperty("endStyle")]
        public OpenShapeAnnotationTypes.LineEndStyle EndStyle { get; set; }
    }

    public record LineAnnotation : OpenShapeAnnotation
    {
        [JsonProperty("start")]
        public Position Start { get; set; }

        [JsonProperty("end")]
        public Position End { get; set; }

        [JsonProperty("lineWidth")]
        public double LineWidth { get; set; }

        [JsonProperty("leaderLine")]
        public double LeaderLine { get; set; }

        [JsonProperty("leaderLineExtension")]
        public double LeaderLineExtension { get; set; }

        [JsonProperty("hasCaption")]
        public bool HasCaption { get; set; }
    }

    public record PolylineAnnotation : OpenShapeAnnotation
    {
        [JsonProperty("vertices")]
        public ValueBasedEqualityList<Position> Vertices { get; set; } = [];
    }

    public abstract record ClosedShapeAnnotation : MarkupAnnotation
    {
        public static class ClosedShapeAnnotationTypes
        {
            /// <summary>
            /// NoEffect is the zero value and therefore the default.
            /// </summary>
            public enum BorderEffect { NoEffect, Cloudy }
        }

        [JsonProperty("interiorColor")]
        public string InteriorColor { get; set; }

        [JsonProperty("borderEffect")]
        public ClosedShapeAnnotationTypes.BorderEffect BorderEffect { get; set; }

        [JsonProperty("borderEffectIntensity")]
        public double BorderEffectIntensity { get; set; }
    }

    /// <summary>
    /// Polyline and polygon both start with an empty vertex list; they differ only in their base,
    /// open or closed shape.
    /// </summary>
    public record PolygonAnnotation : ClosedShapeAnnotation
    {
        [JsonProperty("vertices")]
        public ValueBasedEqualityList<Position> Vertices { get; set; } = [];
    }

    /// <summary>
    /// Square and circle add no fields of their own; only their type label tells them apart.
    /// </summary>
    public record SquareAnnotation : ClosedShapeAnnotation;

    public record CircleAnnotation : ClosedShapeAnnotation;

    public record StampAnnotation : MarkupAnnotation
    {
        public static class StampAnnotationTypes
        {
            /// <summary>
            /// Approved is the first member, so an unset stamp appearance reads as Approved, not
            /// Unknown.
            /// </summary>
            public enum Appearance
            {
                Approved, AsIs, Completed, Confidential, Departmental, Draft, Experimental, Expired, Final, ForComment,
                ForPublicRelease, NotApproved, NotForPublicRelease, Sold, TopSecret, Unknown, Void
            }
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("appearance")]
        public StampAnnotationTypes.Appearance Appearance { get; set; }
    }

    public record UnknownMarkup : MarkupAnnotation
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// A link: a URI or file to launch (Destination), or a page to go to (PageNumber).
    /// </summary>
    public record LinkAnnotation : BaseAnnotation
    {
        /// <summary>
        /// Deserialisation uses this parameterless constructor, which leaves both targets unset.
        /// </summary>
        public LinkAnnotation() { }

        /// <summary>
        /// Each constructor fills only one target, so the other stays null or 0.
        /// </summary>
        public LinkAnnotation(NavigationType navigationType, string destination)
        {
            NavigationType = navigationType;
            Destination = destination;
        }

        public LinkAnnotation(NavigationType navigationType, int pageNumber)
        {
            NavigationType = navigationType;
            PageNumber = pageNumber;
        }

        [JsonProperty("navigationType")]
        public NavigationType NavigationType { get; set; }

        [JsonProperty("destination")]
        public string Destination { get; set; }

        /// <summary>
        /// PageNumber is 0 whenever the link was built with a destination instead.
        /// </summary>
        [JsonProperty("pageNumber")]
        public int PageNumber { get; set; }
    }
}
