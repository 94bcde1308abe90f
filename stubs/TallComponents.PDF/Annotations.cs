// Stand-in for the TallComponents.PDF library (see Document.cs): annotations, form widgets,
// colours, actions and destinations, as far as CaldaTra calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PdfSharp.Pdf;
using TallComponents.PDF.Actions;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Shapes;

namespace TallComponents.PDF.Annotations
{
    public enum BorderStyle
    {
        Solid,
        Dashed,
        Beveled,
        Inset,
        Underline
    }

    public enum UserState
    {
        Normal,
        Rollover,
        Down
    }

    /// <summary>
    /// An annotation dictionary. The rectangle is kept in PDF units, y growing upwards.
    /// </summary>
    public abstract class Annotation : PdfWrapper
    {
        private static readonly string[] styleNames = { "S", "D", "B", "I", "U" };

        internal Annotation() { }

        internal Annotation(PdfDictionary dict)
        {
            Dict = dict;
        }

        /// <summary>
        /// A new annotation of the subtype, not yet on a page.
        /// </summary>
        internal Annotation(string subtype)
        {
            Dict = new PdfDictionary { Elements = { ["/Type"] = new PdfName("/Annot"), ["/Subtype"] = new PdfName(subtype) } };
        }

        /// <summary>
        /// The wrapper of an annotation dictionary read from a page: markups by their kind (any
        /// markup subtype without its own class as UnknownMarkup), popups and links. Other
        /// annotations that are not markups give null.
        /// </summary>
        internal static Annotation Read(PdfDictionary dict) => dict.Elements.GetName("/Subtype") switch
        {
            "/Popup" => new Markups.Popup(dict),
            "/Link" => new Link(dict),
            "/Text" => new Markups.Note(dict),
            "/FreeText" => new Markups.FreeText(dict),
            "/Line" => new Markups.Line(dict),
            "/Square" => new Markups.Square(dict),
            "/Circle" => new Markups.Circle(dict),
            "/Polygon" => new Markups.Polygon(dict),
            "/PolyLine" => new Markups.Polyline(dict),
            "/Highlight" or "/Underline" or "/StrikeOut" or "/Squiggly" => new Markups.TextMarkup(dict),
            "/Stamp" => new Markups.Stamp(dict),
            "/Widget" or "/Movie" or "/Screen" or "/PrinterMark" or "/TrapNet" or "/Watermark" or "/3D" or "/RichMedia" => null,
            _ => new Markups.UnknownMarkup(dict)
        };

        public Page Page { get; internal set; }

        private PdfRectangle Rect
        {
            get => Dict.Elements.GetRectangle("/Rect");
            set => Dict.Elements.SetRectangle("/Rect", value);
        }

        private static PdfRectangle Box(double left, double bottom, double right, double top)
            => new PdfRectangle(new PdfSharp.Drawing.XPoint(left, bottom), new PdfSharp.Drawing.XPoint(right, top));

        public double Left
        {
            get => Rect.X1;
            set => Rect = Box(value, Bottom, value + Width, Top);
        }

        public double Bottom
        {
            get => Rect.Y1;
            set => Rect = Box(Left, value, Left + Width, value + Height);
        }

        public double Top => Rect.Y2;

        public double Width
        {
            get => Rect.Width;
            set => Rect = Box(Left, Bottom, Left + value, Top);
        }

        public double Height
        {
            get => Rect.Height;
            set => Rect = Box(Left, Bottom, Left + Width, Bottom + value);
        }

        public virtual DeviceColor BorderColor
        {
            get => DeviceColor.FromArray(Get("/C") as PdfArray);
            set => Set("/C", value?.ToArray());
        }

        private PdfDictionary BorderDictionary => Get("/BS") as PdfDictionary;

        public BorderStyle BorderStyle
        {
            get => (BorderStyle)Math.Max(0, Array.IndexOf(styleNames, BorderDictionary?.Elements.GetName("/S").TrimStart('/')));
            set => EnsureBorderDictionary().Elements.SetName("/S", "/" + styleNames[(int)value]);
        }

        public double BorderWidth
        {
            get => BorderDictionary?.Elements.ContainsKey("/W") == true ? BorderDictionary.Elements.GetReal("/W") : 1;
            set => EnsureBorderDictionary().Elements.SetReal("/W", value);
        }

        private PdfDictionary EnsureBorderDictionary()
        {
            if (BorderDictionary == null) Dict.Elements["/BS"] = new PdfDictionary();
            return BorderDictionary;
        }

        private bool GetFlag(int flag) => (Dict.Elements.GetInteger("/F") & flag) != 0;

        private void SetFlag(int flag, bool on)
            => Dict.Elements.SetInteger("/F", on ? Dict.Elements.GetInteger("/F") | flag : Dict.Elements.GetInteger("/F") & ~flag);

        public bool Invisible { get => GetFlag(1); set => SetFlag(1, value); }
        public bool Print { get => GetFlag(4); set => SetFlag(4, value); }
        public bool NoRotate { get => GetFlag(16); set => SetFlag(16, value); }
        public bool Locked { get => GetFlag(128); set => SetFlag(128, value); }

        /// <summary>
        /// The appearance of the given state as shapes (for a check box, of its current /AS
        /// state); null when the annotation has no appearance for it.
        /// </summary>
        public ShapeCollection CreateShapes(UserState state)
        {
            string key = state switch { UserState.Rollover => "/R", UserState.Down => "/D", _ => "/N" };
            var appearance = PdfWrapper.Deref((Get("/AP") as PdfDictionary)?.Elements[key]) as PdfDictionary;
            if (appearance?.Stream == null && Dict.Elements.GetName("/AS") is { Length: > 0 } onState)
            {
                appearance = appearance?.Elements.GetDictionary(onState);
            }
            return appearance?.Stream == null ? null : ContentParser.ReadForm(appearance);
        }
    }

    /// <summary>
    /// A default appearance string such as "/Helv 12 Tf 0 g": its font resource, font size and
    /// text colour (gray, RGB or CMYK), the last of each.
    /// </summary>
    internal class DefaultAppearance
    {
        private readonly string[] tokens;

        internal DefaultAppearance(string text)
        {
            tokens = (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        private int FontOperator => Array.LastIndexOf(tokens, "Tf");

        internal string Font => FontOperator >= 2 ? tokens[FontOperator - 2] : "/Helv";

        internal double? FontSize => FontOperator >= 1 ? double.Parse(tokens[FontOperator - 1], CultureInfo.InvariantCulture) : null;

        internal DeviceColor TextColor
        {
            get
            {
                int op = Array.FindLastIndex(tokens, t => t is "g" or "rg" or "k");
                int count = op < 0 ? 0 : tokens[op] switch { "g" => 1, "rg" => 3, _ => 4 };
                return op < count ? null : DeviceColor.FromComponents(tokens.Skip(op - count).Take(count).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray());
            }
        }
    }

    public class Link : Annotation
    {
        internal Link(PdfDictionary dict) : base(dict) { }

        /// <summary>
        /// The link's action (/A): a URI, a launch or a go-to whose destination is a page of this
        /// document (otherwise its destination is null); without an action, a go-to its
        /// destination (/Dest).
        /// </summary>
        public IEnumerable<PdfAction> MouseUpActions
        {
            get
            {
                var action = Get("/A") as PdfDictionary;
                var destination = action == null ? Dict.Elements["/Dest"] : action.Elements["/D"];
                string Text(string key) => action.Elements.GetValue(key) switch
                {
                    PdfString s => s.Value,
                    PdfDictionary file => file.Elements.GetString("/F"),
                    _ => null
                };
                switch (action?.Elements.GetName("/S") ?? (destination == null ? null : "/GoTo"))
                {
                    case "/URI":
                        yield return new UriAction { Uri = Text("/URI") };
                        break;
                    case "/Launch":
                        yield return new LaunchAction { Path = Text("/F") };
                        break;
                    case "/GoTo":
                        var target = (Deref(destination) as PdfArray)?.Elements.FirstOrDefault() as PdfSharp.Pdf.Advanced.PdfReference;
                        var page = Page?.Document.Pages.FirstOrDefault(p => target != null && p.Pdf.Reference == target);
                        yield return new GoToAction { Destination = page == null ? null : new Navigation.InternalDestination { Page = page } };
                        break;
                }
            }
        }
    }
}

namespace TallComponents.PDF.Annotations.Widgets
{
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Justify
    }

    public enum CheckMarkAppearance
    {
        Check,
        Circle,
        Cross,
        Diamond,
        Square,
        Star
    }

    /// <summary>
    /// A form field's widget annotation. Text style comes from the default appearance string
    /// (/DA), looked up on the widget, its field and the form, colours from the appearance
    /// characteristics (/MK).
    /// </summary>
    public class Widget : Annotation
    {
        internal Widget(Field field, PdfDictionary dict)
        {
            Field = field;
            Dict = dict;
        }

        public Field Field { get; }

        private PdfDictionary Characteristics => Get("/MK") as PdfDictionary;

        private DefaultAppearance DefaultAppearance
            => new((Dict.Elements.GetString("/DA") is { Length: > 0 } da ? da : Field.Inherited("/DA") as string) ?? Field.Document.AcroForm?.Elements.GetString("/DA"));

        public double FontSize => DefaultAppearance.FontSize ?? 0;

        public Fonts.Font Font
        {
            get
            {
                string resource = DefaultAppearance.Font;
                var fonts = (Field.Document.AcroForm?.Elements.GetDictionary("/DR"))?.Elements.GetDictionary("/Font");
                string baseFont = fonts?.Elements.GetDictionary(resource)?.Elements.GetName("/BaseFont");
                return new Fonts.Font(string.IsNullOrEmpty(baseFont) ? resource.TrimStart('/') : baseFont.TrimStart('/'));
            }
        }

        public DeviceColor TextColor => DefaultAppearance.TextColor;

        public DeviceColor BackgroundColor => DeviceColor.FromArray(Characteristics?.Elements.GetArray("/BG"));

        public override DeviceColor BorderColor
        {
            get => DeviceColor.FromArray(Characteristics?.Elements.GetArray("/BC"));
            set => throw new NotSupportedException();
        }

        public HorizontalAlignment HorizontalAlignment
            => (HorizontalAlignment)(Dict.Elements.ContainsKey("/Q") ? Dict.Elements.GetInteger("/Q") : Field.Inherited("/Q") is int q ? q : 0);

        public Orientation Orientation => (Orientation)(((Characteristics?.Elements.GetInteger("/R") ?? 0) / 90 % 4 + 4) % 4);

        /// <summary>
        /// The names of the appearance states other than Off, such as a check box's on state.
        /// </summary>
        internal IEnumerable<string> OnStates
            => ((Get("/AP") as PdfDictionary)?.Elements.GetDictionary("/N")?.Elements.Keys ?? Enumerable.Empty<string>())
                .Select(key => key.Substring(1)).Where(key => key != "Off");

        internal string Caption => Characteristics?.Elements.GetString("/CA");
    }

    public class CheckBoxWidget : Widget
    {
        internal CheckBoxWidget(Field field, PdfDictionary dict) : base(field, dict) { }

        public CheckMarkAppearance CheckMarkAppearance => Caption switch
        {
            "l" => CheckMarkAppearance.Circle,
            "8" => CheckMarkAppearance.Cross,
            "u" => CheckMarkAppearance.Diamond,
            "n" => CheckMarkAppearance.Square,
            "H" => CheckMarkAppearance.Star,
            _ => CheckMarkAppearance.Check
        };
    }

    public class RadioButtonWidget : CheckBoxWidget
    {
        internal RadioButtonWidget(Field field, PdfDictionary dict) : base(field, dict) { }

        public RadioButtonOption Option => new RadioButtonOption(OnStates.FirstOrDefault());
    }

    public class PushButtonWidget : Widget
    {
        internal PushButtonWidget(Field field, PdfDictionary dict) : base(field, dict) { }

        public string Label => Caption;
    }

    public class SignatureWidget : Widget
    {
        internal SignatureWidget(Field field, PdfDictionary dict) : base(field, dict) { }

        internal DigitalSignatures.SignatureAppearance Appearance { get; private set; }

        /// <summary>
        /// What the widget shows once its field is signed.
        /// </summary>
        public DigitalSignatures.SignatureAppearance SignedAppearance
        {
            set => Appearance = value;
        }
    }
}

namespace TallComponents.PDF
{
    public enum Orientation
    {
        Rotate0,
        Rotate90,
        Rotate180,
        Rotate270
    }
}

namespace TallComponents.PDF.Fonts
{
    public class Font
    {
        internal Font(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The name without a subset tag or style suffix, "ABCDEF+Arial-BoldMT" gives "Arial".
        /// </summary>
        public string FamilyName => Name.Substring(Name.IndexOf('+') + 1).Split('-', ',')[0] switch
        {
            "Helv" => "Helvetica",
            "TiRo" => "Times-Roman",
            "Cour" => "Courier",
            "ZaDb" => "ZapfDingbats",
            var family => family
        };

        public bool Bold => Name.Contains("Bold");
        public bool Italic => Name.Contains("Italic") || Name.Contains("Oblique");

        /// <summary>
        /// The distance from the bottom of a line of text to its baseline, as a fraction of the
        /// font size.
        /// </summary>
        public double BaselineOffset { get; internal set; }
    }
}

namespace TallComponents.PDF.Colors
{
    public abstract class DeviceColor
    {
        public abstract System.Drawing.Color Convert();

        internal static DeviceColor FromArray(PdfArray array)
            => array == null ? null : FromComponents(array.Elements.Select(e => e is PdfInteger i ? i.Value : ((PdfReal)e).Value).ToArray());

        /// <summary>
        /// Gray, RGB or CMYK components between 0 and 1; no components means no colour.
        /// </summary>
        internal static DeviceColor FromComponents(double[] c)
        {
            static byte Byte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
            return c.Length switch
            {
                1 => new RgbColor(Byte(c[0]), Byte(c[0]), Byte(c[0])),
                3 => new RgbColor(Byte(c[0]), Byte(c[1]), Byte(c[2])),
                4 => new RgbColor(Byte((1 - c[0]) * (1 - c[3])), Byte((1 - c[1]) * (1 - c[3])), Byte((1 - c[2]) * (1 - c[3]))),
                _ => null
            };
        }

        internal PdfArray ToArray()
        {
            var color = Convert();
            return new PdfArray(null, new PdfReal(color.R / 255.0), new PdfReal(color.G / 255.0), new PdfReal(color.B / 255.0));
        }
    }

    public class RgbColor : DeviceColor
    {
        public RgbColor(byte red, byte green, byte blue, byte alpha = 255)
        {
            Color = System.Drawing.Color.FromArgb(alpha, red, green, blue);
        }

        private System.Drawing.Color Color { get; }

        public override System.Drawing.Color Convert() => Color;
    }
}

namespace TallComponents.PDF.Actions
{
    public abstract class PdfAction { }

    public class UriAction : PdfAction
    {
        public string Uri { get; internal set; }
    }

    public class LaunchAction : PdfAction
    {
        public string Path { get; internal set; }
    }

    public class GoToAction : PdfAction
    {
        public Navigation.Destination Destination { get; internal set; }
    }

    public enum SubmitFormat
    {
        Fdf,
        Xfdf,
        Html,
        Pdf,
        XmlData,
        Xdp
    }
}

namespace TallComponents.PDF.Navigation
{
    public abstract class Destination { }

    public class InternalDestination : Destination
    {
        public Page Page { get; internal set; }
    }
}
