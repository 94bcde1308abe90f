/*
 * Writes enums as JSON strings with the first letter lowercased under the invariant culture, e.g.
 * MouseEnter becomes "mouseEnter". Non-enum values fall back to StringEnumConverter's own writing,
 * and reading is inherited unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace CaldaTra.Serialization
{
    public class LowerCaseFirstLetterEnumConverter : StringEnumConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var enumValue = value as Enum;
            if (enumValue != null)
            {
                var str = enumValue.ToString();
                // Guards str[0] on an empty name. For a combined flags value only the first letter
                // of the whole string is lowered.
                if (!string.IsNullOrEmpty(str))
                {
                    str = char.ToLower(str[0], System.Globalization.CultureInfo.InvariantCulture) + str.Substring(1);
                }
                writer.WriteValue(str);
            }
            else
            {
                base.WriteJson(writer, value, serializer);
            }
        }
    }
}
