/*
 * Converts between the PDF library's colours and enums and the viewer's. Colours become hex text
 * and are parsed back. Most enum pairs go through ConvertByName, which matches members by name.
 * Any value that has no counterpart is logged as a warning and replaced with a fallback rather
 * than thrown.
 */
using System;
using System.Globalization;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Forms.Fields.Barcodes;
using TCAnn = TallComponents.PDF.Annotations;

namespace CaldaTra
{
    /// <summary>
    /// Conversions between the PDF library's values and the viewer's. Colours travel as
    /// "#RRGGBBAA"; enums whose members share names are converted by name.
    /// </summary>
    public static class Converters
    {
        /// <summary>
        /// A null colour uses the fallback. Each channel becomes two upper-case hex digits with
        /// alpha last, so opaque red gives #FF0000FF.
        /// </summary>
        public static string ConvertColor(this DeviceColor color, System.Drawing.Color fallback)
        {
            var c = color?.Convert() ?? fallback;
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";
        }

        /// <summary>
        /// Null or text that is not "#RRGGBB" or "#RRGGBBAA" gives no colour.
        /// </summary>
        public static DeviceColor ConvertColor(string color)
        {
            // Only a leading # followed by 6 or 8 characters passes the length test; TryParse then
            // rejects any text that is not a hex number.
            if (color == null || color.Length is not (7 or 9) || color[0] != '#'
                || !uint.TryParse(color.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            {
                return null;
            }
            if (color.Length == 7)
            {
                // Six digits carry no alpha, so the value is shifted up one byte and made opaque:
                // #336699 becomes 0x336699FF.
                value = value << 8 | 0xFF;
            }
            // Bytes are taken from the top down and passed in that order; 0x336699FF gives 0x33,
            // 0x66, 0x99 and 0xFF.
            return new RgbColor((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        /// <summary>
        /// Logs the value's type name, the value itself and the fallback as a warning, then returns
        /// the fallback.
        /// </summary>
        public static TResult LogUnknownAndReturnDefault<TValue, TResult>(this TValue value, TResult fallback)
        {
            Serilog.Log.Warning("Unknown {Type} value {Value}, using {Fallback}", typeof(TValue).Name, value, fallback);
            return fallback;
        }

        /// <summary>
        /// The source member's ToString is parsed as the target enum, so the names must match
        /// exactly, including case. A name the target lacks yields the target's zero value. An
        /// undefined source value prints as a number, and TryParse accepts that number as it is.
        /// </summary>
        private static TResult ConvertByName<TValue, TResult>(TValue value)
            where TValue : struct, Enum
            where TResult : struct, Enum
            => Enum.TryParse(value.ToString(), out TResult result) ? result : value.LogUnknownAndReturnDefault(default(TResult));

        public static BorderStyle ConvertBorderStyle(this TCAnn.BorderStyle style) => ConvertByName<TCAnn.BorderStyle, BorderStyle>(style);

        public static TCAnn.BorderStyle ConvertBorderStyle(BorderStyle style) => ConvertByName<BorderStyle, TCAnn.BorderStyle>(style);

        /// <summary>
        /// Orientation converts by name in both directions, like BorderStyle above.
        /// </summary>
        public static Orientation ConvertOrientation(this TallComponents.PDF.Orientation orientation)
            => ConvertByName<TallComponents.PDF.Orientation, Orientation>(orientation);

        public static TallComponents.PDF.Orientation ConvertOrientation(Orientation orientation)
            => ConvertByName<Orientation, TallComponents.PDF.Orientation>(orientation);

        public static TextMarkupAnnotation.TextMarkupAnnotationTypes.Appearance ConvertTextMarkupAppearance(TCAnn.Markups.TextMarkupAppearance appearance)
            => ConvertByName<TCAnn.Markups.TextMarkupAppearance, TextMarkupAnnotation.TextMarkupAnnotationTypes.Appearance>(appearance);

        public static TCAnn.Markups.TextMarkupAppearance ConvertTextMarkupAppearance(TextMarkupAnnotation.TextMarkupAnnotationTypes.Appearance appearance)
            => ConvertByName<TextMarkupAnnotation.TextMarkupAnnotationTypes.Appearance, TCAnn.Markups.TextMarkupAppearance>(appearance);

        /// <summary>
        /// Any format other than DateOnly and TimeOnly, including values outside the enum, becomes
        /// DateTime.
        /// </summary>
        public static DateTimeWidget.FormatType ConvertDateTimeFormat(DateTimeFormat format) => format switch
        {
            DateTimeFormat.DateOnly => DateTimeWidget.FormatType.Date,
            DateTimeFormat.TimeOnly => DateTimeWidget.FormatType.Time,
            _ => DateTimeWidget.FormatType.DateTime
        };

        /// <summary>
        /// This one goes from the barcode location type to Properties.TextLocation; the conversions
        /// below go from Properties types to BarcodeWidget types.
        /// </summary>
        public static Properties.TextLocation ConvertTextPositionInternal(this BarcodeTextLocation location)
            => ConvertByName<BarcodeTextLocation, Properties.TextLocation>(location);

        public static BarcodeWidget.TextPosition ConvertTextPosition(this Properties.TextLocation location)
            => ConvertByName<Properties.TextLocation, BarcodeWidget.TextPosition>(location);

        public static BarcodeWidget.CharacterEncodingType ConvertCharacterEncoding(this Properties.CharEncoding encoding)
            => ConvertByName<Properties.CharEncoding, BarcodeWidget.CharacterEncodingType>(encoding);

        public static BarcodeWidget.ChecksumAlgorithmType ConvertChecksumAlgorithm(this Properties.Checksum checksum)
            => ConvertByName<Properties.Checksum, BarcodeWidget.ChecksumAlgorithmType>(checksum);

        public static BarcodeWidget.PreprocessingAlgorithmType ConvertPreprocessingAlgorithm(this Properties.DataPreprocessing preprocessing)
            => ConvertByName<Properties.DataPreprocessing, BarcodeWidget.PreprocessingAlgorithmType>(preprocessing);

        public static BarcodeWidget.UpsModeType ConvertUpsMode(this Properties.UpsMode mode)
            => ConvertByName<Properties.UpsMode, BarcodeWidget.UpsModeType>(mode);
    }
}
