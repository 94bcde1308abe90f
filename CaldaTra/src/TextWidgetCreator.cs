/*
 * Converts a text field into a TextWidget and writes edited text back. Create shows the formatted
 * value and copies the multiline, rich text, comb and maximum length settings. Update compares
 * against and sets the raw Value.
 */
using System.Net;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public class TextWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        var tcTextField = (widget.Field as TextField)!;
        var field = new TextWidget
        {
            Name = tcTextField.FullName,
            Value = tcTextField.RichText
                ? WebUtility.HtmlDecode(tcTextField.FormattedValue)
                : tcTextField.FormattedValue,
            Multiline = tcTextField.Multiline,
            AllowRichText = tcTextField.RichText,
            Tooltip = tcTextField.ToolTip,
            Comb = tcTextField.Comb,
            MaxCharacters = tcTextField.MaxLength,
            Visuals = new BaseVisualSettings()
        };
        PopulateVisualSettings(field, page, widget);
        return field;
    }

    public override bool Update(Field field, XfaWidgetProperty property)
    {
        var textField = (field as TextField)!;
        // The check compares against Value, not the FormattedValue shown by Create.
        if (textField.Value == property.Value)
            return false;
        textField.Value = property.Value;
        return true;
    }
}
