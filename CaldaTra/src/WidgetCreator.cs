/*
 * Base class for the creators that convert PDF form widgets. Subclasses implement Create, which
 * builds a widget with a non-null Visuals, and Update, which writes a value back and reports
 * whether anything changed. PopulateVisualSettings copies border, font, colors, alignment,
 * orientation, scroll policies, read-only state and geometry into that Visuals object.
 */
using System;
using System.Drawing;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public abstract class WidgetCreator
{
    public abstract BaseWidget Create(Page page, Widget widget);
    public abstract bool Update(Field field, XfaWidgetProperty property);

    protected virtual void PopulateVisualSettings(BaseWidget widget, Page page, Widget tcWidget)
    {
        var borderStyle = tcWidget.BorderStyle.ConvertBorderStyle();
        BaseVisualSettings.TextAlignmentType textAlignment;
        // Any alignment other than Left, Center or Right maps to Center.
        switch (tcWidget.HorizontalAlignment)
        {
            case HorizontalAlignment.Left:
                textAlignment = BaseVisualSettings.TextAlignmentType.Left;
                break;
            case HorizontalAlignment.Center:
                textAlignment = BaseVisualSettings.TextAlignmentType.Center;
                break;
            case HorizontalAlignment.Right:
                textAlignment = BaseVisualSettings.TextAlignmentType.Right;
                break;
            default:
                textAlignment = BaseVisualSettings.TextAlignmentType.Center;
                break;
        }

        widget.Visuals.BorderStyle = borderStyle;
        widget.Visuals.BorderWidth = tcWidget.BorderWidth;
        widget.Visuals.FontSize = tcWidget.FontSize;
        widget.Visuals.FontFamily = tcWidget.Font.FamilyName;
        widget.Visuals.TextColor = tcWidget.TextColor.ConvertColor(Color.Black);
        widget.Visuals.BackgroundColor = tcWidget.BackgroundColor.ConvertColor(Color.Transparent);
        widget.Visuals.BorderColor = tcWidget.BorderColor.ConvertColor(Color.Black);
        widget.Visuals.TextAlignment = textAlignment;
        widget.Visuals.Orientation = tcWidget.Orientation.ConvertOrientation();
        
        // A null policy from a field without XfaInfo, or any unlisted value, maps to Auto.
        Func<ScrollPolicy?, BaseVisualSettings.ScrollPolicy> convertScroll = policy => policy switch
        {
            ScrollPolicy.Off => BaseVisualSettings.ScrollPolicy.Off,
            ScrollPolicy.On => BaseVisualSettings.ScrollPolicy.On,
            _ => BaseVisualSettings.ScrollPolicy.Auto
        };
        
        widget.Visuals.VScrollPolicy = convertScroll(tcWidget.Field.XfaInfo?.VScrollPolicy);
        widget.Visuals.HScrollPolicy = convertScroll(tcWidget.Field.XfaInfo?.HScrollPolicy);
        widget.ReadOnly = tcWidget.Field.ReadOnly;
        // The y coordinate is page height minus Top; for example, on a 792-high page, Top 700
        // gives y 92.
        var position = new Position(tcWidget.Left, page.Height - tcWidget.Top);
        var dimensions = new Dimensions(tcWidget.Width, tcWidget.Height);
        widget.Position = position;
        widget.Dimensions = dimensions;
    }

    /// <summary>
    /// Assigns without comparing and always returns true.
    /// </summary>
    protected bool AssignValueAndReturnTrue(ValueField field, String value)
    {
        field.Value = value;
        return true;
    }
}
