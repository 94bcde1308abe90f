/*
 * Maps a PDF check-box form field to a CheckboxWidget and writes values back into the field.
 * Create reads the field's name, tooltip and checked state. PopulateVisualSettings then fills the
 * base visuals and adds the check-mark style. Update turns a boolean string into the field's on or
 * off value and reports whether the field changed.
 */
using Serilog;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra
{
    public class CheckBoxWidgetCreator : WidgetCreator
    {
        public override BaseWidget Create(Page page, Widget widget)
        {
            CheckBoxField checkBoxField = widget.Field as CheckBoxField;
            // Checked is true only when the field value equals OnValue; the off value or any other
            // value gives an unchecked widget.
            CheckboxWidget checkboxWidget = new CheckboxWidget
            {
                Name = checkBoxField.FullName,
                Checked = (checkBoxField.Value == checkBoxField.OnValue),
                Tooltip = checkBoxField.ToolTip,
                Visuals = new CheckBoxVisualSettings
                {
                }
            };

            // Must run after construction, because the override casts Visuals to the
            // CheckBoxVisualSettings assigned just above.
            PopulateVisualSettings(checkboxWidget, page, widget);
            return checkboxWidget;
        }

        public override bool Update(Field field, XfaWidgetProperty property)
        {
            CheckBoxField checkBoxField = field as CheckBoxField;

            // bool.TryParse accepts "true" or "false" in any letter case, so "True" selects
            // OnValue. Other text such as "1" or "yes" is logged and leaves the field untouched.
            if (bool.TryParse(property.Value, out bool isChecked))
            {
                string newValue = isChecked ? checkBoxField.OnValue : checkBoxField.OffValue;

                // Writing only on a real change makes the return value a dirty flag; sending
                // "true" to an already checked box returns false.
                if (newValue != checkBoxField.Value)
                {
                    checkBoxField.Value = newValue;
                    return (true);
                }
            }
            else
            {
                Log.Error("Unable to parse: " + property.Value + " to boolean");
            }
            return (false);
        }

        protected override void PopulateVisualSettings(BaseWidget widget, Page page, Widget tcWidget)
        {
            base.PopulateVisualSettings(widget, page, tcWidget);
            // This is null unless the widget was built with CheckBoxVisualSettings, as Create
            // does.
            CheckBoxVisualSettings settings = widget.Visuals as CheckBoxVisualSettings;
            CheckBoxWidget checkBoxWidget = tcWidget as CheckBoxWidget;

            // set box
            switch (checkBoxWidget.CheckMarkAppearance)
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
