/*
 * Converts a drop-down list field into a DropDownWidget and applies edited values back to it.
 * Create records each option's display name as a choice and its export name as a unique name.
 * Update handles editable and fixed lists differently.
 */
using System;
using System.Collections.Generic;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public class DropDownWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        var tcComboBoxField = (widget.Field as DropDownListField)!;

        // When an option is selected, its export name is used; otherwise the field's plain Value
        // is used.
        var field = new DropDownWidget
        {
            Name = tcComboBoxField.FullName,
            Value = tcComboBoxField.DropDownListValue != null
                ? tcComboBoxField.DropDownListValue.ExportName
                : tcComboBoxField.Value, // DropDownList uses Options, not Value
            Choices = new List<String>(), // Uses display name
            UniqueNames = new List<String>(), // Uses export name
            Tooltip = tcComboBoxField.ToolTip,
            Visuals = new BaseVisualSettings(),
            IsEditable = tcComboBoxField.AllowTextEntry
        };

        // Convert DropDown options into choices.
        foreach (var option in tcComboBoxField.Options)
        {
            // Both lists are filled in the same loop, so index i in Choices and index i in
            // UniqueNames describe the same option.
            field.Choices.Add(option.DisplayName);
            field.UniqueNames.Add(option.ExportName);
        }

        PopulateVisualSettings(field, page, widget);
        return field;
    }

    public override bool Update(Field field, XfaWidgetProperty property)
    {
        var dropDownField = (field as DropDownListField)!;

        bool anyChanges = false;

        // An editable list stores free text in Value. A fixed list can only select an option whose
        // export name equals the incoming value.
        if (dropDownField.AllowTextEntry)
        {
            anyChanges = dropDownField.Value != property.Value;
            if (anyChanges)
                dropDownField.Value = property.Value;
        }
        else
        {
            // An incoming value that matches no export name leaves the selection untouched, and
            // the method returns false.
            foreach (var option in dropDownField.Options)
            {
                if (option.ExportName != property.Value)
                    continue;

                // With "B" selected and "A" incoming, this gives true and A is selected. With
                // nothing selected, `?.` yields null, which also counts as a change.
                anyChanges = dropDownField.DropDownListValue?.ExportName != property.Value;
                if (!anyChanges)
                    break;

                dropDownField.DropDownListValue = option;
                break;
            }
        }

        return anyChanges;
    }
}
