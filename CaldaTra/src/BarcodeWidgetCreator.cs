/*
 * Converts a barcode form field into a BarcodeWidget and writes edited values back to it. Create
 * reads each setting from the field's barcode Properties and uses a fixed fallback for every
 * setting when Properties is null. It then passes the widget to the shared PopulateVisualSettings
 * for position, border and font. Update copies the incoming value only when it differs, and
 * reports whether it did.
 */
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Forms.Fields.Barcodes;

namespace CaldaTra;

public class BarcodeWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        // Create expects the widget's field to be a BarcodeField; any other field makes the `as`
        // cast yield null, and the next member access throws.
        var barcodeField = (widget.Field as BarcodeField)!;

        var displayValue = true;
        var isTextEmbedded = false;
        // The position comes from Properties when present, otherwise from the field's own
        // TextLocation, so the switch always sees a Properties.TextLocation value.
        var textLocation = barcodeField.Properties?.TextLocation ?? barcodeField.TextLocation.ConvertTextPositionInternal();

        // Only two cases change the defaults. None hides the value, and EmbedBelow or EmbedAbove
        // keep the value shown but embed it. Any other location keeps DisplayValue true and
        // IsTextEmbedded false.
        switch (textLocation)
        {
            case Properties.TextLocation.None:
                displayValue = false;
                break;
            case Properties.TextLocation.EmbedBelow or Properties.TextLocation.EmbedAbove:
                isTextEmbedded = true;
                break;
        }

        // Building still goes on after this log entry, with each ?? below supplying its fallback.
        if (barcodeField.Properties == null)
        {
            Serilog.Log.Error("Barcode properties null - using default properties.");
        }
        
        var field = new BarcodeWidget
        {
            Name = barcodeField.FullName,
            BarcodeType = barcodeField.Properties?.Type ?? "unknown",
            TextLocation = textLocation.ConvertTextPosition(),
            DisplayValue = displayValue,
            IsTextEmbedded = isTextEmbedded,
            Value = barcodeField.Value,
            Tooltip = barcodeField.ToolTip,
            CharacterEncoding = (barcodeField.Properties?.CharEncoding ?? Properties.CharEncoding.Auto).ConvertCharacterEncoding(),
            ChecksumAlgorithm = (barcodeField.Properties?.Checksum ?? Properties.Checksum.None).ConvertChecksumAlgorithm(),
            NoOfColumns = barcodeField.Properties?.DataColumnCount ?? 0,
            DataLength = barcodeField.Properties?.DataLength ?? 20,
            PreprocessingAlgorithm = (barcodeField.Properties?.DataPreprocessing ?? Properties.DataPreprocessing.None)
                .ConvertPreprocessingAlgorithm(),
            NoOfRows = barcodeField.Properties?.DataRowCount ?? 0,
            EndChar = barcodeField.Properties?.EndChar ?? "",
            ErrorCorrection = barcodeField.Properties?.ErrorCorrectionLeven ?? "",
            ModuleHeight = (float)(barcodeField.Properties?.ModuleHeight ?? 3),
            ModuleWidth = (float)(barcodeField.Properties?.ModuleWidth ?? 60),
            PrintCheckDigit = barcodeField.Properties?.PrintCheckDigit ?? false,
            RowColumnRatio = barcodeField.Properties?.RowColumnRatio ?? "1",
            StartChar = barcodeField.Properties?.StartChar ?? "",
            Truncate = barcodeField.Properties?.Truncate ?? false,
            UpsMode = (barcodeField.Properties?.UpsMode ?? Properties.UpsMode.None).ConvertUpsMode(),
            WideNarrowRatio = barcodeField.Properties?.WideNarrowRatio ?? "2.5",
            Visuals = new BaseVisualSettings()
        };
        // Runs after the initializer because it writes into the Visuals object created there.
        PopulateVisualSettings(field, page, widget);
        return field;
    }

    public override bool Update(Field field, XfaWidgetProperty property)
    {
        var barcodeField = (field as BarcodeField)!;
        if (barcodeField.Value == property.Value)
            return false;
        barcodeField.Value = property.Value;
        return true;
    }
}
