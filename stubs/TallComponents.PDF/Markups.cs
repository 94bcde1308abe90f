// Stand-in for the TallComponents.PDF library (see Document.cs): markup annotations and their
// popups. Every property lives in the annotation's dictionary, so the next write keeps it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PdfSharp.Pdf;
using TallComponents.PDF.Colors;

namespace TallComponents.PDF.Annotations.Markups
{
    public enum MigrationState { None, Confirmed, NotConfirmed }
    public enum ReviewState { None, Accepted, Completed, Cancelled, Rejected }
    public enum StateModel { None, Review, Marked, Migration }
    public enum LineEndStyle { Unknown, Square, Circle, Diamond, OpenArrow, ClosedArrow, None, Butt, ReverseOpenArrow, ReverseClosedArrow, Slash }
    public enum BorderEffect { NoEffect, Cloudy }
    public enum TextMarkupAppearance { Highlight, Underline, StrikeOut, Squiggly }

    public enum StampAppearance
    {
        Approved, AsIs, Completed, Confidential, Departmental, Draft, Experimental, Expired, Final, ForComment,
        ForPublicRelease, NotApproved, NotForPublicRelease, Sold, TopSecret, Unknown, Void
    }

    public abstract class Markup : Annotation
    {
        private Popup newPopup;

        internal Markup(string subtype) : base(subtype) { }

        internal Markup(PdfDictionary dict) : base(dict) { }

        public string Author { get => GetText("/T"); set => Set("/T", value == null ? null : TextString(value)); }
        public string Contents { get => GetText("/Contents"); set => Set("/Contents", value == null ? null : TextString(value)); }
        public string Subject { get => GetText("/Subj"); set => Set("/Subj", value == null ? null : TextString(value)); }
        public string Text { get => GetText("/RC"); set => Set("/RC", value == null ? null : TextString(value)); }
        public DateTime CreationDate { get => Dict.Elements.GetDateTime("/CreationDate", DateTime.MinValue); set => Dict.Elements.SetDateTime("/CreationDate", value); }
        public double Opacity { get => Number("/CA", 1); set => Dict.Elements.SetReal("/CA", value); }

        /// <summary>
        /// The popup (/Popup), whose /Parent is this markup. A popup given before the markup is on
        /// a page is joined to it when the markup is added.
        /// </summary>
        public Popup Popup
        {
            get => Page?.Document.AnnotationOf(Get("/Popup")) as Popup ?? newPopup;
            set
            {
                newPopup = value;
                if (Dict.Reference != null && value?.Dict.Reference != null) JoinPopup();
            }
        }

        internal Popup NewPopup => newPopup;

        internal void JoinPopup()
        {
            Dict.Elements["/Popup"] = newPopup.Dict.Reference;
            newPopup.Dict.Elements["/Parent"] = Dict.Reference;
            newPopup = null;
        }

        /// <summary>
        /// The markup this one answers (/IRT).
        /// </summary>
        public Markup InReplyTo => Page?.Document.AnnotationOf(Get("/IRT")) as Markup;

        public ReplyCollection Replies => new(this);

        /// <summary>
        /// A colour entry; null removes it.
        /// </summary>
        internal DeviceColor GetColor(string key) => DeviceColor.FromArray(Get(key) as PdfArray);

        internal void SetColor(string key, DeviceColor color) => Set(key, color?.ToArray());

        internal LineEndStyle GetLineEnd(int index)
            => (Get("/LE") as PdfArray)?.Elements.ElementAtOrDefault(index) is PdfName name
                && Enum.TryParse(name.Value.Substring(1), out LineEndStyle style) ? style : LineEndStyle.None;

        internal BorderEffect BorderEffectStyle => (Get("/BE") as PdfDictionary)?.Elements.GetName("/S") == "/C" ? BorderEffect.Cloudy : BorderEffect.NoEffect;

        internal double BorderEffectIntensityValue => (Get("/BE") as PdfDictionary)?.Elements.GetReal("/I") ?? 0;

        internal Vertex[] GetVertices()
        {
            var numbers = (Get("/Vertices") as PdfArray)?.Elements.Select(e => Number(e)).ToArray() ?? Array.Empty<double>();
            return Enumerable.Range(0, numbers.Length / 2).Select(i => new Vertex { X = numbers[2 * i], Y = numbers[2 * i + 1] }).ToArray();
        }
    }

    /// <summary>
    /// The markups of the same page whose /IRT is this markup.
    /// </summary>
    public class ReplyCollection : IEnumerable<Markup>
    {
        private readonly Markup markup;

        internal ReplyCollection(Markup markup)
        {
            this.markup = markup;
        }

        public void Add(Markup reply) => reply.Dict.Elements["/IRT"] = markup.Dict.Reference;

        public IEnumerator<Markup> GetEnumerator()
            => (markup.Page?.Markups ?? Enumerable.Empty<Markup>()).Where(m => m.InReplyTo == markup).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Popup : Annotation
    {
        public Popup() : base("/Popup") { }

        internal Popup(PdfDictionary dict) : base(dict) { }

        public bool Open { get => Dict.Elements.GetBoolean("/Open"); set => Dict.Elements.SetBoolean("/Open", value); }

        public Markup Markup => Page?.Document.AnnotationOf(Get("/Parent")) as Markup;
    }

    /// <summary>
    /// A text note. Its state comes from /StateModel and /State.
    /// </summary>
    public class Note : Markup
    {
        public Note() : base("/Text") { }

        internal Note(PdfDictionary dict) : base(dict) { }

        public string IconName => GetText("/Name") ?? "Note";
        public StateModel StateModel => Enum.TryParse(GetText("/StateModel"), out StateModel model) ? model : StateModel.None;
        public bool Marked => StateModel == StateModel.Marked && GetText("/State") == "Marked";
        public MigrationState MigrationState => StateModel == StateModel.Migration && Enum.TryParse(GetText("/State"), out MigrationState state) ? state : MigrationState.None;
        public ReviewState ReviewState => StateModel == StateModel.Review && Enum.TryParse(GetText("/State"), out ReviewState state) ? state : ReviewState.None;
    }

    /// <summary>
    /// Highlight, underline, strike-out or squiggly, by subtype.
    /// </summary>
    public class TextMarkup : Markup
    {
        public TextMarkup() : base("/Highlight") { }

        internal TextMarkup(PdfDictionary dict) : base(dict) { }

        public TextMarkupAppearance Appearance
        {
            get => Enum.TryParse(Dict.Elements.GetName("/Subtype").Substring(1), out TextMarkupAppearance appearance) ? appearance : TextMarkupAppearance.Highlight;
            set => Dict.Elements.SetName("/Subtype", "/" + value);
        }
    }

    /// <summary>
    /// Free text: its font size and text colour live in the default appearance string (/DA).
    /// </summary>
    public class FreeText : Markup
    {
        private static readonly int[] rotations = { 0, 90, 180, 270 };

        public FreeText() : base("/FreeText")
        {
            Dict.Elements.SetString("/DA", "/Helv 12 Tf 0 g");
        }

        internal FreeText(PdfDictionary dict) : base(dict) { }

        private DefaultAppearance DefaultAppearance => new(Dict.Elements.GetString("/DA"));

        private void SetDefaultAppearance(double fontSize, DeviceColor color)
        {
            var c = color?.Convert() ?? System.Drawing.Color.Black;
            Dict.Elements.SetString("/DA", string.Format(CultureInfo.InvariantCulture, "{0} {1} Tf {2:0.###} {3:0.###} {4:0.###} rg", DefaultAppearance.Font, fontSize, c.R / 255.0, c.G / 255.0, c.B / 255.0));
        }

        public double FontSize
        {
            get => DefaultAppearance.FontSize ?? 12;
            set => SetDefaultAppearance(value, TextColor);
        }

        public DeviceColor TextColor
        {
            get => DefaultAppearance.TextColor;
            set => SetDefaultAppearance(FontSize, value);
        }

        public DeviceColor InteriorColor { get => GetColor("/IC"); set => SetColor("/IC", value); }

        public Orientation Orientation
        {
            get => (Orientation)Math.Max(0, Array.IndexOf(rotations, Dict.Elements.GetInteger("/Rotate")));
            set => Dict.Elements.SetInteger("/Rotate", rotations[(int)value]);
        }
    }

    public class Line : Markup
    {
        public Line() : base("/Line") { }

        internal Line(PdfDictionary dict) : base(dict) { }

        private double Coordinate(int index) => Number((Get("/L") as PdfArray)?.Elements.ElementAtOrDefault(index));

        public double StartX => Coordinate(0);
        public double StartY => Coordinate(1);
        public double EndX => Coordinate(2);
        public double EndY => Coordinate(3);
        public double LineWidth => BorderWidth;
        public double LeaderLine => Number("/LL");
        public double LeaderLineExtension => Number("/LLE");
        public DeviceColor InteriorColor => GetColor("/IC");
        public LineEndStyle StartStyle => GetLineEnd(0);
        public LineEndStyle EndStyle => GetLineEnd(1);
        public bool HasCaption => Dict.Elements.GetBoolean("/Cap");
    }

    public class Vertex
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class Polyline : Markup
    {
        public Polyline() : base("/PolyLine") { }

        internal Polyline(PdfDictionary dict) : base(dict) { }

        public DeviceColor InteriorColor => GetColor("/IC");
        public LineEndStyle StartStyle => GetLineEnd(0);
        public LineEndStyle EndStyle => GetLineEnd(1);
        public Vertex[] Vertices => GetVertices();
    }

    public class Polygon : Markup
    {
        public Polygon() : base("/Polygon") { }

        internal Polygon(PdfDictionary dict) : base(dict) { }

        public DeviceColor InteriorColor => GetColor("/IC");
        public BorderEffect BorderEffect => BorderEffectStyle;
        public double BorderEffectIntensity => BorderEffectIntensityValue;
        public Vertex[] Vertices => GetVertices();
    }

    public class Square : Markup
    {
        public Square() : base("/Square") { }

        internal Square(PdfDictionary dict) : base(dict) { }

        public DeviceColor InteriorColor => GetColor("/IC");
        public BorderEffect BorderEffect => BorderEffectStyle;
        public double BorderEffectIntensity => BorderEffectIntensityValue;
    }

    public class Circle : Markup
    {
        public Circle() : base("/Circle") { }

        internal Circle(PdfDictionary dict) : base(dict) { }

        public DeviceColor InteriorColor => GetColor("/IC");
        public BorderEffect BorderEffect => BorderEffectStyle;
        public double BorderEffectIntensity => BorderEffectIntensityValue;
    }

    /// <summary>
    /// A rubber stamp; its /Name gives the standard appearance it shows, or Unknown.
    /// </summary>
    public class Stamp : Markup
    {
        public Stamp(string name) : base("/Stamp")
        {
            if (name != null) Dict.Elements.SetName("/Name", "/" + name);
        }

        public Stamp(StampAppearance appearance) : this(appearance.ToString()) { }

        internal Stamp(PdfDictionary dict) : base(dict) { }

        public string Name => GetText("/Name");
        public StampAppearance Appearance => Enum.TryParse(Name, out StampAppearance appearance) ? appearance : StampAppearance.Unknown;
    }

    /// <summary>
    /// A markup of a subtype without its own class; its name is the subtype.
    /// </summary>
    public class UnknownMarkup : Markup
    {
        internal UnknownMarkup(PdfDictionary dict) : base(dict) { }

        public string Name => Dict.Elements.GetName("/Subtype").Substring(1);
    }
}
