/*
 * Converts a numeric form field into a widget and writes edited values back to it. Create shows
 * read-only fields that have a formatted value as text widgets, and all other fields as numeric
 * widgets. Update turns the library's rejection of a value into a FormatException.
 */
using System;
using TallComponents;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public class NumericWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        var numField = (widget.Field as NumericField)!;
        BaseWidget field;
        // For example, a read-only field with FormattedValue "1,234.50" becomes a TextWidget
        // showing that string. A read-only field with an empty formatted value still gets a
        // NumericWidget with the raw Value.
        if (numField.ReadOnly && !String.IsNullOrEmpty(numField.FormattedValue))
        {
            // Read-only numeric fields with a formatted value are exposed as plain text widgets.
            field = new TextWidget
            {
                Name = numField.FullName,
                Value = numField.FormattedValue,
                Tooltip = numField.ToolTip,
                Visuals = new BaseVisualSettings()
            };
        }
        else
        {
            field = new NumericWidget
            {
                Name = numField.FullName,
                Value = numField.Value,
                Tooltip = numField.ToolTip,
                Visuals = new BaseVisualSettings()
            };
        }

        PopulateVisualSettings(field, page, widget);
        return field;
    }

    public override bool Update(Field field, XfaWidgetProperty property)
    {
        try
        {
            var numField = (field as NumericField)!;
            // Returns false when the value is unchanged, so no assignment happens.
            if (numField.Value == property.Value)
                return false;
            numField.Value = property.Value;
        }
        catch (TallComponents.ApplicationException a)
        {
            // Only the message is kept; the library exception is not attached as an inner
            // exception.
            throw new FormatException(a.Message);
        }

        return true;
    }
}
