/*
 * Maps each PDF radio-button widget, which is one option of a group field, to a RadioButtonWidget
 * and writes the selected option back into the group. Create uses the option's export name as the
 * widget value and marks it checked when it equals the field's current value. Update accepts only
 * an existing export name. PopulateVisualSettings adds the check-mark style on top of the base
 * visuals.
 */
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra
{
    public class RadioButtonWidgetCreator : WidgetCreator
    {
        public override BaseWidget Create(Page page, Widget widget)
        {
            // The name is fully qualified because the RadioButtonWidget built below has the same
            // short name.
            TallComponents.PDF.Annotations.Widgets.RadioButtonWidget tcRadioButtonWidget = widget as TallComponents.PDF.Annotations.Widgets.RadioButtonWidget;

            RadioButtonField rbField = widget.Field as RadioButtonField;

            // With options "A" and "B" and field value "B", the "A" widget gets Value "A" and
            // Checked false, while the "B" widget gets Checked true.
            RadioButtonWidget rbWidget = new RadioButtonWidget
            {
                Name = rbField.FullName,
                Value = tcRadioButtonWidget.Option.ExportName,
                Checked = tcRadioButtonWidget.Option.ExportName == rbField.Value,
                Tooltip = rbField.ToolTip,
                Visuals = new CheckBoxVisualSettings
                {
                }
            };

            PopulateVisualSettings(rbWidget, page, widget);
            return rbWidget;
        }

        public override bool Update(Field field, XfaWidgetProperty property)
        {
            RadioButtonField radioButtonField = field as RadioButtonField;
            var availableOptions = radioButtonField.Options;
            string requestedOption = property.Value;

            // This is a linear search over the group's options. A request that matches none, such
            // as "C" for options "A" and "B", falls through and returns false with the field
            // unchanged.
            foreach (RadioButtonOption option in availableOptions)
            {
                if (option.ExportName == requestedOption)
                {
                    // Choosing the option that is already selected returns false, so only real
                    // changes are reported.
                    if (radioButtonField.Value == requestedOption)
                    {
                        return false;
                    }
                    radioButtonField.Value = requestedOption;
                    return true;
                }
            }
            return false;
        }

        protected override void PopulateVisualSettings(BaseWidget widget, Page page, Widget tcWidget)
        {
            base.PopulateVisualSettings(widget, page, tcWidget);
            // This is null unless Create assigned CheckBoxVisualSettings; radio buttons reuse the
            // check-box settings type.
            CheckBoxVisualSettings settings = widget.Visuals as CheckBoxVisualSettings;
            TallComponents.PDF.Annotations.Widgets.RadioButtonWidget tcRadioButtonWidget = tcWidget as TallComponents.PDF.Annotations.Widgets.RadioButtonWidget;

            // set box
            switch (tcRadioButtonWidget.CheckMarkAppearance)
            {
                case CheckMarkAppearance.Check:
                    settings.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Check;
                    break;

                case CheckMarkAppearance.Circle:
                    settings.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Circle;
                    break;

                case CheckMarkAppearance.Cross:
                    settings.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Cross;
                    break;

                case CheckMarkAppearance.Diamond:
                    settings.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Diamond;
                    break;

                case CheckMarkAppearance.Square:
                    settings.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Square;
                    break;

                case CheckMarkAppearance.Star:
                    settings.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Star;
                    break;

                // Appearances other than the six listed fall back to the check mark.
                default:
                    settings.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Check;
                    break;
            }

            // The box style is square regardless of the check-mark appearance.
            settings.BoxStyle = CheckBoxVisualSettings.CheckMarkBoxStyle.Square;
        }
    }
}
