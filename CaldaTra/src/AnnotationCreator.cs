/*
 * Converts TallComponents PDF annotations into the program's own annotation records, and writes
 * those records back onto library annotations. A generic base creator reads the fields every
 * annotation shares: border, size, position, flags and rendered shapes. It hands the type-specific
 * fields to subclasses through abstract hooks. The markup layer adds author, text, opacity and
 * reply links, and concrete creators cover popups, text markup, notes, free text, lines and
 * unknown markups. Writing back has two modes: a new library object gets every field set, while an
 * existing one only gets fields whose values differ, with doubles and colors compared within a
 * tolerance. Vertical coordinates are flipped by subtracting from the page height, because the
 * library measures upward and the records measure downward.
 */
namespace CaldaTra;

using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.Markups;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Shapes;

public abstract partial class AnnotationCreator<TCAnnotationType, AnnotationType> : AnnotationCreator
    where TCAnnotationType : Annotation
    where AnnotationType : BaseAnnotation
{
    /// <summary>
    /// Per-channel tolerance used by ColorsEqual. Two converted channels count as equal when they
    /// differ by less than 0.3, on whatever scale Convert returns.
    /// </summary>
    private const double colorDelta = 0.3;

    /// <summary>
    /// Builds the type-specific record from a library annotation. Returning null makes Create
    /// return null as well, so the shared fields are never applied.
    /// </summary>
    protected abstract BaseAnnotation? CreateSpecific(TCAnnotationType annotation);

    /// <summary>
    /// Supplies the blank library object that CreateImplementation fills with isNew set to true.
    /// Subclasses that throw NotSupportedException here cannot produce new library annotations of
    /// their type.
    /// </summary>
    protected abstract TCAnnotationType? CreateDefaultImplementation();

    /// <summary>
    /// Runs last in the private UpdateImplementation, after all shared fields are written. When
    /// isNew is true, every field must be assigned without comparing it first.
    /// </summary>
    protected abstract void UpdateImplementationSpecific(AnnotationType annotation, TCAnnotationType tcAnnotation, bool isNew);

    /// <summary>
    /// Returns null instead of throwing when the record belongs to another creator's type. Callers
    /// log a bad cast on null.
    /// </summary>
    public AnnotationType? CastToSpecific(BaseAnnotation annotation)
        => annotation as AnnotationType;

    /// <summary>
    /// The subclass builds its record first, and the shared fields are then laid over it with a
    /// with-expression, so subclasses never set them. Y is page height minus Top. For example, on a
    /// 792-high page an annotation whose Top is 700 gets Y = 92.
    /// </summary>
    public override BaseAnnotation? Create(Page page, Annotation tcBaseAnnotation)
    {
        var tcAnnotation = this.CastImplementationToSpecific(tcBaseAnnotation);

        var annotation = this.CreateSpecific(tcAnnotation);

        IList<BaseShape>? shapes = null;
        // Renders the shapes for the Normal appearance state. A null result leaves shapes null,
        // and CustomAppearance then becomes an empty collection.
        var shapeCollection = tcAnnotation.CreateShapes(UserState.Normal);

        // The ID is computed once. It is used both as the record's UID and inside the
        // "annotation_{id}" prefix given to shape extraction.
        var id = GenerateID(tcAnnotation);

        if (shapeCollection is not null) {
            var extracted = new List<ExtractedShapeData>();
            XfaDocument.ExtractShapes(shapeCollection, extracted, $"annotation_{id}", page.Index);

            // GetShapes receives the page height, the rendered root shape and a rectangle the size
            // of the annotation, positioned at x 0 and at half the rendered collection's height.
            shapes = XfaDocument.GetShapes(new() {
                PageHeight = (float)tcBaseAnnotation.Page.Height,
                RootShape = shapeCollection,
                Rectangle = new() {
                    Dimensions = new(tcAnnotation.Width, tcAnnotation.Height),
                    Position = new(0, (float)(shapeCollection.Height / 2))
                }
            }, extracted);
        }

        // Border color and style pass through Converters; black is given as the fallback color.
        // Dimensions come straight from Width and Height, while position is flipped into top-down
        // space.
        return annotation is null
            ? null
            : annotation with {
                BorderColor = Converters.ConvertColor(tcAnnotation.BorderColor, System.Drawing.Color.Black),
                BorderStyle = Converters.ConvertBorderStyle(tcAnnotation.BorderStyle),
                BorderWidth = tcAnnotation.BorderWidth,
                CustomAppearance = (shapes == null) ? [] : new(shapes.ToList()),
                Dimensions = new(tcAnnotation.Width, tcAnnotation.Height),
                Invisible = tcAnnotation.Invisible,
                Locked = tcAnnotation.Locked,
                NoRotate = tcAnnotation.NoRotate,
                Position = new(tcAnnotation.Left, page.Height - tcAnnotation.Top),
                Print = tcAnnotation.Print,
                UID = id
            };
    }

    /// <summary>
    /// The blank library object is made before the cast is checked. On a bad cast an error is
    /// logged and null is returned. Otherwise every shared and specific field is written
    /// unconditionally.
    /// </summary>
    public override TCAnnotationType? CreateImplementation(Page page, BaseAnnotation baseAnnotation)
    {
        var tcAnnotation = this.CreateDefaultImplementation();

        if(this.CastToSpecific(baseAnnotation) is not AnnotationType annotation) {
            Serilog.Log.Error("Could not create annotation - bad cast");
            return default;
        }

        this.UpdateImplementation(page, annotation, tcAnnotation, true);
        return tcAnnotation;
    }

    /// <summary>
    /// Both the record and the library object must cast to this creator's types. If either does
    /// not, an error is logged and nothing is changed. With isNew false, only fields that differ
    /// get reassigned.
    /// </summary>
    public override void UpdateImplementation(Page page, BaseAnnotation annotation, Annotation tcAnnotation)
    {
        if(this.CastToSpecific(annotation) is not AnnotationType baseAnnotation || this.CastImplementationToSpecific(tcAnnotation) is not TCAnnotationType tAnnotation) {
            Serilog.Log.Error("Could not update annotation - bad cast");
            return;
        }

        this.UpdateImplementation(page, baseAnnotation, tAnnotation, false);
    }

    /// <summary>
    /// Uses a strict less-than comparison. With the default delta, 2.0 and 2.05 are equal, while
    /// 2.0 and 2.2 are not.
    /// </summary>
    protected static bool DoublesEqual(double first, double second, double delta = 0.1)
        => Math.Abs(first - second) < delta;

    /// <summary>
    /// Two null colors count as equal and a single null does not. Otherwise both colors are
    /// converted and each channel, alpha included, must fall within colorDelta.
    /// </summary>
    protected static bool ColorsEqual(DeviceColor first, DeviceColor second)
    {
        if (first is null || second is null) {
            // Evaluates to true only when both are null, because this branch is reached only when
            // at least one is null.
            return first is null == second is null;
        }

        var firstColor = first.Convert();
        var secondColor = second.Convert();
        return Math.Abs(firstColor.A - secondColor.A) < colorDelta
            && Math.Abs(firstColor.R - secondColor.R) < colorDelta
            && Math.Abs(firstColor.G - secondColor.G) < colorDelta
            && Math.Abs(firstColor.B - secondColor.B) < colorDelta;
    }

    /// <summary>
    /// The record stores the top edge in top-down space, but the library is given a bottom edge in
    /// bottom-up space. For example, page height 792, Y 100 and height 50 give bottom 792 − 100 −
    /// 50 = 642. Height and Width are written before Left and Bottom.
    /// </summary>
    private void UpdateImplementation(Page page, AnnotationType baseAnnotation, TCAnnotationType tcAnnotation, bool isNew)
    {
        var borderColor = Converters.ConvertColor(baseAnnotation.BorderColor);
        var borderStyle = Converters.ConvertBorderStyle(baseAnnotation.BorderStyle);
        var bottom = page.Height - baseAnnotation.Position.Y - baseAnnotation.Dimensions.Height;

        // Each field is assigned only when new or when it differs, so values that are equal within
        // tolerance are left as the library holds them.
        if (isNew || !ColorsEqual(borderColor, tcAnnotation.BorderColor)) {
            tcAnnotation.BorderColor = borderColor;
        }

        if (isNew || borderStyle != tcAnnotation.BorderStyle) {
            tcAnnotation.BorderStyle = borderStyle;
        }

        if (isNew || !DoublesEqual(baseAnnotation.BorderWidth, tcAnnotation.BorderWidth)) {
            tcAnnotation.BorderWidth = baseAnnotation.BorderWidth;
        }

        if (isNew || !DoublesEqual(baseAnnotation.Dimensions.Height, tcAnnotation.Height)) {
            tcAnnotation.Height = baseAnnotation.Dimensions.Height;
        }

        if (isNew || !DoublesEqual(baseAnnotation.Dimensions.Width, tcAnnotation.Width)) {
            tcAnnotation.Width = baseAnnotation.Dimensions.Width;
        }

        if (isNew || baseAnnotation.Invisible != tcAnnotation.Invisible) {
            tcAnnotation.Invisible = baseAnnotation.Invisible;
        }

        if (isNew || baseAnnotation.Locked != tcAnnotation.Locked) {
            tcAnnotation.Locked = baseAnnotation.Locked;
        }

        if (isNew || baseAnnotation.NoRotate != tcAnnotation.NoRotate) {
            tcAnnotation.NoRotate = baseAnnotation.NoRotate;
        }

        if (isNew || !DoublesEqual(baseAnnotation.Position.X, tcAnnotation.Left)) {
            tcAnnotation.Left = baseAnnotation.Position.X;
        }

        if (isNew || !DoublesEqual(bottom, tcAnnotation.Bottom)) {
            tcAnnotation.Bottom = bottom;
        }

        if (isNew || baseAnnotation.Print != tcAnnotation.Print) {
            tcAnnotation.Print = baseAnnotation.Print;
        }

        // The subclass hook runs after every shared field has been written.
        this.UpdateImplementationSpecific(baseAnnotation, tcAnnotation, isNew);
    }

    /// <summary>
    /// Gathers the library annotations this one points to into a fresh list, through the subclass
    /// hook. The base hook adds nothing, so plain creators return an empty list.
    /// </summary>
    public override IList<Annotation> ExtractReferences(Annotation tcBaseAnnotation)
    {
        var references = new List<Annotation>();
        this.ExtractReferencesSpecific(this.CastImplementationToSpecific(tcBaseAnnotation), references);
        return references;
    }

    /// <summary>
    /// Overridden by the popup and markup creators to append related annotations.
    /// </summary>
    protected virtual void ExtractReferencesSpecific(TCAnnotationType tcBaseAnnotation, List<Annotation> references) { }
}

/// <summary>
/// Handles popups, which carry an Open flag and a link to their parent markup by ID.
/// CreatePopupImplementation simply forwards to CreateImplementation.
/// </summary>
public class PopupAnnotationCreator : AnnotationCreator<Popup, PopupAnnotation>, PopupImplementationCreator
{
    public Popup CreatePopupImplementation(Page page, PopupAnnotation popup)
        => this.CreateImplementation(page, popup);

    protected override Popup CreateDefaultImplementation()
        => new();

    protected override void UpdateImplementationSpecific(PopupAnnotation popup, Popup tcPopup, bool isNew)
    {
        // Open is the only popup-specific field written back.
        if (isNew || popup.Open != tcPopup.Open) {
            tcPopup.Open = popup.Open;
        }
    }

    /// <summary>
    /// The parent markup is stored as a generated ID, not as an object, matching how markups store
    /// PopupID.
    /// </summary>
    protected override BaseAnnotation CreateSpecific(Popup tcPopup)
        => new PopupAnnotation() {
            Open = tcPopup.Open,
            MarkupID = GenerateID(tcPopup.Markup)
        };

    /// <summary>
    /// The popup's parent markup is its only extra reference.
    /// </summary>
    protected override void ExtractReferencesSpecific(Popup tcPopup, List<Annotation> references)
    {
        references.Add(tcPopup.Markup);
    }
}

/// <summary>
/// Adds the fields common to all markups in both directions, then hands off to a narrower pair of
/// hooks that concrete markup creators implement.
/// </summary>
public abstract class MarkupAnnotationCreator<TCAnnotationType, AnnotationType> : AnnotationCreator<TCAnnotationType, AnnotationType>, MarkupImplementationCreator
    where TCAnnotationType : Markup
    where AnnotationType : MarkupAnnotation
{
    protected abstract MarkupAnnotation? CreateMarkupSpecific(TCAnnotationType tcMarkup);

    /// <summary>
    /// Reply IDs are collected before the subclass runs. If the subclass returns null, the result
    /// is null and the common fields are dropped. CreationDate is stored as text through ToString,
    /// and popup, parent and reply links are stored as generated IDs.
    /// </summary>
    protected override BaseAnnotation? CreateSpecific(TCAnnotationType tcMarkup)
    {
        var replyIDs = new List<string>();
        foreach (var reply in tcMarkup.Replies) {
            replyIDs.Add(GenerateID(reply));
        }

        var markup = this.CreateMarkupSpecific(tcMarkup);
        return markup is null
            ? null
            : markup with {
                Author = tcMarkup.Author,
                Contents = tcMarkup.Contents,
                Subject = tcMarkup.Subject,
                Text = tcMarkup.Text,
                CreationDate = tcMarkup.CreationDate.ToString(),
                Opacity = tcMarkup.Opacity,
                PopupID = GenerateID(tcMarkup.Popup),
                InReplyToID = GenerateID(tcMarkup.InReplyTo),
                ReplyIDs = new(replyIDs),
            };
    }

    protected abstract void UpdateMarkupImplementationSpecific(AnnotationType markup, TCAnnotationType tcMarkup, bool isNew);

    protected override void UpdateImplementationSpecific(AnnotationType markup, TCAnnotationType tcMarkup, bool isNew)
    {
        // The string fields use ordinary string inequality, so any difference in case or
        // whitespace causes a write.
        if (isNew || markup.Author != tcMarkup.Author) {
            tcMarkup.Author = markup.Author;
        }

        if (isNew || markup.Contents != tcMarkup.Contents) {
            tcMarkup.Contents = markup.Contents;
        }

        if (isNew || markup.Subject != tcMarkup.Subject) {
            tcMarkup.Subject = markup.Subject;
        }

        if (isNew || markup.Text != tcMarkup.Text) {
            tcMarkup.Text = markup.Text;
        }

        if (isNew || !DoublesEqual(markup.Opacity, tcMarkup.Opacity)) {
            tcMarkup.Opacity = markup.Opacity;
        }

        // CreationDate is stamped with the local current time only for new objects, so updates
        // keep the existing date.
        if (isNew) {
            tcMarkup.CreationDate = DateTime.Now;
        }

        // The narrower markup hook runs after the common markup fields are written.
        this.UpdateMarkupImplementationSpecific(markup, tcMarkup, isNew);
    }

    /// <summary>
    /// Satisfies MarkupImplementationCreator by forwarding to CreateImplementation.
    /// </summary>
    public Markup? CreateMarkupImplementation(Page page, MarkupAnnotation markup)
        => this.CreateImplementation(page, markup);

    /// <summary>
    /// The subclass's references are added first, followed by InReplyTo, Popup and then every
    /// reply, in that order.
    /// </summary>
    protected override void ExtractReferencesSpecific(TCAnnotationType tcMarkup, List<Annotation> references)
    {
        this.ExtractReferencesMarkupSpecific(tcMarkup, references);
        references.Add(tcMarkup.InReplyTo);
        references.Add(tcMarkup.Popup);
        references.AddRange(tcMarkup.Replies);
    }

    protected virtual void ExtractReferencesMarkupSpecific(TCAnnotationType tcBaseAnnotation, List<Annotation> references) { }
}

/// <summary>
/// Supports reading only: both building a new library object and writing back throw
/// NotSupportedException. Name is the only field kept beyond the common markup fields.
/// </summary>
public class UnknownMarkupCreator : MarkupAnnotationCreator<TallComponents.PDF.Annotations.Markups.UnknownMarkup, UnknownMarkup>
{
    protected override void UpdateMarkupImplementationSpecific(UnknownMarkup markup, TallComponents.PDF.Annotations.Markups.UnknownMarkup tcMarkup, bool isNew)
        => throw new NotSupportedException();

    protected override TallComponents.PDF.Annotations.Markups.UnknownMarkup CreateDefaultImplementation()
        => throw new NotSupportedException();

    protected override MarkupAnnotation CreateMarkupSpecific(TallComponents.PDF.Annotations.Markups.UnknownMarkup tcUnknownMarkup)
        => new UnknownMarkup() {
            Name = tcUnknownMarkup.Name
        };
}

/// <summary>
/// Converts the Appearance field in both directions through Converters and writes it back only when
/// it is new or differs.
/// </summary>
public class TextMarkupAnnotationCreator : MarkupAnnotationCreator<TextMarkup, TextMarkupAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(TextMarkupAnnotation textMarkup, TextMarkup tcTextMarkup, bool isNew)
    {
        var tcAppearance = Converters.ConvertTextMarkupAppearance(textMarkup.Appearance);
        if (isNew || tcAppearance != tcTextMarkup.Appearance) {
            tcTextMarkup.Appearance = tcAppearance;
        }
    }

    protected override TextMarkup CreateDefaultImplementation()
        => new();

    protected override MarkupAnnotation CreateMarkupSpecific(TextMarkup tcTextMarkup)
        => new TextMarkupAnnotation() {
            Appearance = Converters.ConvertTextMarkupAppearance(tcTextMarkup.Appearance)
        };
}

/// <summary>
/// Reads notes into text annotations. Writing back throws in the markup hook, which
/// CreateImplementation reaches after setting the shared and common markup fields.
/// </summary>
public class TextAnnotationCreator : MarkupAnnotationCreator<Note, TextAnnotation>
{
    /// <summary>
    /// Icon names already warned about, so each unknown name is logged only once per creator
    /// instance.
    /// </summary>
    private HashSet<string> unknownIconNames = new();

    protected override void UpdateMarkupImplementationSpecific(TextAnnotation text, Note tcText, bool isNew)
        => throw new NotSupportedException();

    protected override Note CreateDefaultImplementation()
        => new();

    protected override MarkupAnnotation CreateMarkupSpecific(Note tcText)
    {
        TextAnnotation.TextAnnotationTypes.Icon icon;
        // Enum.TryParse matches icon names case-sensitively. It also accepts numeric strings as
        // values.
        if (!Enum.TryParse(tcText.IconName, out icon)) {
            if (!this.unknownIconNames.Contains(tcText.IconName)) {
                Serilog.Log.Warning($"Unknown icon name: {tcText.IconName}");
                this.unknownIconNames.Add(tcText.IconName);
            }
            // Any name that fails to parse becomes Icon.Unknown after the warning.
            icon = TextAnnotation.TextAnnotationTypes.Icon.Unknown;
        }

        // Each state enum is mapped value by value. Any value not listed is logged through
        // Converters and mapped to None.
        return new TextAnnotation {
            Icon = icon,
            Marked = tcText.Marked,
            MigrationState = tcText.MigrationState switch {
                MigrationState.None => TextAnnotation.TextAnnotationTypes.MigrationState.None,
                MigrationState.Confirmed => TextAnnotation.TextAnnotationTypes.MigrationState.Confirmed,
                MigrationState.NotConfirmed => TextAnnotation.TextAnnotationTypes.MigrationState.NotConfirmed,
                _ => Converters.LogUnknownAndReturnDefault(tcText.MigrationState, TextAnnotation.TextAnnotationTypes.MigrationState.None)
            },
            ReviewState = tcText.ReviewState switch {
                TallComponents.PDF.Annotations.Markups.ReviewState.None => TextAnnotation.TextAnnotationTypes.ReviewState.None,
                TallComponents.PDF.Annotations.Markups.ReviewState.Accepted => TextAnnotation.TextAnnotationTypes.ReviewState.Accepted,
                TallComponents.PDF.Annotations.Markups.ReviewState.Completed => TextAnnotation.TextAnnotationTypes.ReviewState.Completed,
                TallComponents.PDF.Annotations.Markups.ReviewState.Cancelled => TextAnnotation.TextAnnotationTypes.ReviewState.Cancelled,
                TallComponents.PDF.Annotations.Markups.ReviewState.Rejected => TextAnnotation.TextAnnotationTypes.ReviewState.Rejected,
                _ => Converters.LogUnknownAndReturnDefault(tcText.ReviewState, TextAnnotation.TextAnnotationTypes.ReviewState.None)
            },
            StateModel = tcText.StateModel switch {
                TallComponents.PDF.Annotations.Markups.StateModel.None => TextAnnotation.TextAnnotationTypes.StateModel.None,
                TallComponents.PDF.Annotations.Markups.StateModel.Review => TextAnnotation.TextAnnotationTypes.StateModel.Review,
                TallComponents.PDF.Annotations.Markups.StateModel.Marked => TextAnnotation.TextAnnotationTypes.StateModel.Marked,
                TallComponents.PDF.Annotations.Markups.StateModel.Migration => TextAnnotation.TextAnnotationTypes.StateModel.Migration,
                _ => Converters.LogUnknownAndReturnDefault(tcText.StateModel, TextAnnotation.TextAnnotationTypes.StateModel.None)
            }
        };
    }
}

/// <summary>
/// Carries font size, interior color, orientation and text color both ways. When reading, white is
/// given as the interior fallback and black as the text fallback.
/// </summary>
public class FreeTextAnnotationCreator : MarkupAnnotationCreator<FreeText, FreeTextAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(FreeTextAnnotation text, FreeText tcText, bool isNew)
    {
        var tcInteriorColor = Converters.ConvertColor(text.InteriorColor);
        var tcOrientation = Converters.ConvertOrientation(text.Orientation);
        var tcFontColor = Converters.ConvertColor(text.TextColor);

        // Font size uses the default 0.1 tolerance, and the two colors use the channel tolerance
        // of ColorsEqual.
        if (isNew || !DoublesEqual(text.FontSize, tcText.FontSize)) {
            tcText.FontSize = text.FontSize;
        }

        if (isNew || !ColorsEqual(tcInteriorColor, tcText.InteriorColor)) {
            tcText.InteriorColor = tcInteriorColor;
        }

        if (isNew || tcOrientation != tcText.Orientation) {
            tcText.Orientation = tcOrientation;
        }

        if (isNew || !ColorsEqual(tcFontColor, tcText.TextColor)) {
            tcText.TextColor = tcFontColor;
        }
    }

    protected override FreeText CreateDefaultImplementation()
        => new();

    protected override MarkupAnnotation CreateMarkupSpecific(FreeText tcText)
        => new FreeTextAnnotation() {
            FontSize = tcText.FontSize,
            InteriorColor = Converters.ConvertColor(tcText.InteriorColor, System.Drawing.Color.White),
            Orientation = Converters.ConvertOrientation(tcText.Orientation),
            TextColor = Converters.ConvertColor(tcText.TextColor, System.Drawing.Color.Black)
        };
}

/// <summary>
/// Extension methods shared by the shape creators for converting coordinates and enums.
/// </summary>
internal static class Helpers
{
    /// <summary>
    /// Keeps the input order and flips each Y. For example, on a 792-high page a vertex at Y 700
    /// becomes 92. An empty array gives an empty list.
    /// </summary>
    public static List<Position> ConvertVertices(this Vertex[] tcVertices, Page tcPage)
    {
        var vertices = new List<Position>();
        foreach (var vertex in tcVertices) {
            vertices.Add(new() {
                X = (float)vertex.X,
                Y = (float)(tcPage.Height - vertex.Y)
            });
        }
        return vertices;
    }

    /// <summary>
    /// Maps each library line-end style to the member of the same name. Any unlisted value is
    /// logged and becomes Unknown.
    /// </summary>
    public static OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle ConvertLineEndStyle(this TallComponents.PDF.Annotations.Markups.LineEndStyle tcLineEndStyle)
        => tcLineEndStyle switch {
            TallComponents.PDF.Annotations.Markups.LineEndStyle.Unknown => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.Unknown,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.Square => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.Square,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.Circle => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.Circle,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.Diamond => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.Diamond,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.OpenArrow => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.OpenArrow,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.ClosedArrow => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.ClosedArrow,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.None => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.None,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.Butt => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.Butt,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.ReverseOpenArrow => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.ReverseOpenArrow,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.ReverseClosedArrow => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.ReverseClosedArrow,
            TallComponents.PDF.Annotations.Markups.LineEndStyle.Slash => OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.Slash,
            _ => Converters.LogUnknownAndReturnDefault(tcLineEndStyle, OpenShapeAnnotation.OpenShapeAnnotationTypes.LineEndStyle.Unknown)
        };

    /// <summary>
    /// Only NoEffect and Cloudy are mapped. Anything else is logged and becomes NoEffect.
    /// </summary>
    public static ClosedShapeAnnotation.ClosedShapeAnnotationTypes.BorderEffect ConvertBorderEffect(this TallComponents.PDF.Annotations.Markups.BorderEffect tcBorderEffect)
        => tcBorderEffect switch {
            TallComponents.PDF.Annotations.Markups.BorderEffect.NoEffect => ClosedShapeAnnotation.ClosedShapeAnnotationTypes.BorderEffect.NoEffect,
            TallComponents.PDF.Annotations.Markups.BorderEffect.Cloudy => ClosedShapeAnnotation.ClosedShapeAnnotationTypes.BorderEffect.Cloudy,
            _ => Converters.LogUnknownAndReturnDefault(tcBorderEffect, ClosedShapeAnnotation.ClosedShapeAnnotationTypes.BorderEffect.NoEffect)
        };
}

/// <summary>
/// Reads line annotations. Writing back throws NotSupportedException, so only reading is supported.
/// </summary>
public class LineAnnotationCreator : MarkupAnnotationCreator<Line, LineAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(LineAnnotation line, Line tcLine, bool isNew)
        => throw new NotSupportedException();

    protected override Line CreateDefaultImplementation()
        => new();

    /// <summary>
    /// Start and end points are flipped using the height of the line's own page, not a page
    /// argument. White is given as the interior color fallback, and both end styles go through
    /// Helpers.
    /// </summary>
    protected override MarkupAnnotation CreateMarkupSpecific(Line tcLine)
        => new LineAnnotation {
            Start = new(tcLine.StartX, tcLine.Page.Height - tcLine.StartY),
            End = new(tcLine.EndX, tcLine.Page.Height - tcLine.EndY),
            LineWidth = tcLine.LineWidth,
            InteriorColor = Converters.ConvertColor(tcLine.InteriorColor, System.Drawing.Color.White),
            StartStyle = Helpers.ConvertLineEndStyle(tcLine.StartStyle),
            EndStyle = Helpers.ConvertLineEndStyle(tcLine.EndStyle),
            HasCaption = tcLine.HasCaption,
            LeaderLine = tcLine.LeaderLine,
            LeaderLineExtension = tcLine.LeaderLineExtension,
        };
}
