/*
 * Maps a PDF date/time form field to a DateTimeWidget and writes edited values back. Create
 * normalises the field's formatted text into a fixed string form chosen by the field's format, and
 * keeps the raw text when it cannot be parsed. Update hands a changed string straight to the
 * field.
 */
using Serilog;
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra
{
    public class DateTimeWidgetCreator : WidgetCreator
    {
        public override BaseWidget Create(Page page, Widget widget)
        {
            DateTimeField dateTimeField = widget.Field as DateTimeField;
            string stringValue = "";
            DateTimeWidget dateTimeWidget;

            // A null or empty formatted value leaves Value as the empty string.
            if (!string.IsNullOrEmpty(dateTimeField.FormattedValue))
            {
                // Parsing follows the current culture; unparsable text is logged and passed
                // through unchanged rather than dropped.
                if (!DateTime.TryParse(dateTimeField.FormattedValue, out var dateValue))
                {
                    Log.Warning("Could not parse date time - missing or malformed formatted value: {FormattedValue}", dateTimeField.FormattedValue);
                    stringValue = dateTimeField.FormattedValue;
                }
                else
                {
                    // Date-only fields become yyyy-MM-dd and time-only fields 24-hour HH:mm:ss.
                    // Every other format uses the RFC 1123 "R" pattern.
                    switch (dateTimeField.Format)
                    {
                        case DateTimeFormat.DateOnly:
                            stringValue = dateValue.ToString("yyyy-MM-dd");
                            break;

                        case DateTimeFormat.TimeOnly:
                            stringValue = dateValue.ToString("HH:mm:ss");
                            break;

                        default:
                            stringValue = dateValue.ToString("R");
                            break;
                    }
                }
            }

            // A missing display pattern becomes "", so Pattern is never null.
            dateTimeWidget = new DateTimeWidget
            {
                Name = dateTimeField.FullName,
                Value = stringValue,
                Pattern = dateTimeField.XfaInfo.DisplayPattern == null ? "" : dateTimeField.XfaInfo.DisplayPattern,
                Format = Converters.ConvertDateTimeFormat(dateTimeField.Format),
                Tooltip = dateTimeField.ToolTip,
                Visuals = new BaseVisualSettings
                {
                }
            };
            PopulateVisualSettings(dateTimeWidget, page, widget);
            return dateTimeWidget;
        }

        public override bool Update(Field field, XfaWidgetProperty property)
        {
            DateTimeField dateTimeField = field as DateTimeField;

            // This is a plain string comparison, so different text for the same moment still
            // counts as a change and is assigned.
            if (dateTimeField.Value != property.Value)
            {
                return AssignValueAndReturnTrue(dateTimeField, property.Value);
            }
            return false;
        }
    }
}
