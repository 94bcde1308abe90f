using System;
using System.Collections.Generic;
using System.Linq;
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
        // itself holds a comma survives the split. An empty string gives one entry, which matches
        // no option.
        var exportNames = property.Value.Split(',');
        ListOption[] newListBoxValue = new ListOption[exportNames.Length];

        for (int i = 0; i < exportNames.Length; i++)
        {
            var unescapedName = Uri.UnescapeDataString(exportNames[i]);
            foreach (var option in listBox.Options)
            {
                if (option.ExportName != unescapedName)
                    continue;
                // A name that matches no option leaves a null at that index, dropped below.
                newListBoxValue[i] = option;
                break;
            }
        }
        newListBoxValue = Array.FindAll(newListBoxValue, option => option != null);

        // The selections are compared by their export names, so the same selection is no change.
        if (listBox.ListBoxValue.Select(option => option.ExportName).SequenceEqual(newListBoxValue.Select(option => option.ExportName)))
            return false;
        listBox.ListBoxValue = newListBoxValue;
        return true;
    }
}
