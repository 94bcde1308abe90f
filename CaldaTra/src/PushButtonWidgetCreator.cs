/*
 * Converts a push button field into a PushButtonWidget labelled with the button's caption. It
 * extends the shared visual settings with a fixed layout and highlight.
 */
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public class PushButtonWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        var tcPushButtonField = (widget.Field as PushButtonField)!;
        // The label comes from the field's first widget, not from the widget being converted. All
        // widgets of one button therefore get the same label.
        var tcPushButton = (tcPushButtonField.Widgets[0] as TallComponents.PDF.Annotations.Widgets.PushButtonWidget)!;

        var field = new PushButtonWidget
        {
            Name = tcPushButtonField.FullName,
            Value = tcPushButton.Label,
            Tooltip = tcPushButtonField.ToolTip,
            Visuals = new PushButtonVisualSettings()
        };
        PopulateVisualSettings(field, page, widget);
        return field;
    }

    /// <summary>
    /// Leaves the field unchanged but always reports a change.
    /// </summary>
    public override bool Update(Field field, XfaWidgetProperty property) => true;

    protected override void PopulateVisualSettings(BaseWidget widget, Page page, Widget tcWidget)
    {
        // The base fills the shared settings first; the two button-specific values are then set on
        // top.
        base.PopulateVisualSettings(widget, page, tcWidget);

        // The cast holds because Create sets Visuals to a PushButtonVisualSettings.
        var buttonVisuals = (widget.Visuals as PushButtonVisualSettings)!;
        buttonVisuals.Layout = PushButtonVisualSettings.ButtonLayout.LabelOnly;
        buttonVisuals.Highlight = PushButtonVisualSettings.ButtonHighlight.Push;
    }
}
