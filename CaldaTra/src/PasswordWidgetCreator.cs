/*
 * Converts a password field into a PasswordWidget carrying its current value. Update writes back
 * an incoming value only when it differs from the stored one.
 */
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public class PasswordWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        var passwordField = (widget.Field as PasswordField)!;

        var field = new PasswordWidget
        {
            Name = passwordField.FullName,
            Value = passwordField.Value,
            Tooltip = passwordField.ToolTip,
            Visuals = new BaseVisualSettings()
        };
        PopulateVisualSettings(field, page, widget);
        return field;
    }

    public override bool Update(Field field, XfaWidgetProperty property)
    {
        var passwordField = (field as PasswordField)!;
        // The return value tells the caller whether the field was modified.
        if (passwordField.Value == property.Value)
            return false;
        passwordField.Value = property.Value;
        return true;
    }
}
