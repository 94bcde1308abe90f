using System;
using System.Collections.Generic;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public class ListBoxWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        var tcListBoxField = (widget.Field as ListBoxField)!;

        var field = new ListBoxWidget
        {
            Name = tcListBoxField.FullName,
            Choices = new List<String>(),
            Value = new List<String>(),
            Tooltip = tcListBoxField.ToolTip,
            Visuals = new BaseVisualSettings()
        };

        foreach (var option in tcListBoxField.Options)
        {
            // Choices hold export names, unlike the drop-down, which shows display names.
            field.Choices.Add(option.ExportName);
        }

        foreach (var listBoxValue in tcListBoxField.ListBoxValue)
        {
            field.Value.Add(listBoxValue.ExportName);
        }

        PopulateVisualSettings(field, page, widget);
        return field;
    }

    public override bool Update(Field field, XfaWidgetProperty property)
    {
        var listBox = (field as ListBoxField)!;
        // The value arrives as comma-joined, URI-escaped export names, so an export name that
        // itself holds a comma survives the split. An empty string still gives one entry.
        var exportNames = property.Value.Split(',');
        ListOption[] newListBoxValue = new ListOption[exportNames.Length];

        for (int i = 0; i < exportNames.Length; i++)
        {
            var unescapedName = Uri.UnescapeDataString(exportNames[i]);
            foreach (var option in listBox.Options)
            {
                if (option.ExportName != unescapedName)
                    continue;
                // A name that matches no option leaves a null at that index.
                newListBoxValue[i] = option;
                break;
            }
        }

        // This compares references against a new array, so it is never equal and the field is
        // always rewritten.
        if (listBox.ListBoxValue == newListBoxValue)
            return false;
        listBox.ListBoxValue = newListBoxValue;
        return true;
    }
}
