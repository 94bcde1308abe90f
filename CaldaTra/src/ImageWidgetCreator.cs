/*
 * Moves image field contents between the PDF field and a base64 data URI string. Create re-encodes
 * any existing image as PNG for the widget. Update strips the URI prefix, decodes the bytes and
 * sets them as the field's image.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

public class ImageWidgetCreator : WidgetCreator
{
    public override BaseWidget Create(Page page, Widget widget)
    {
        var tcImageField = (widget.Field as ImageField)!;
        // Stays null when the field holds no image.
        string data = null;
        if (tcImageField.ImageValue != null)
        {
            var memoryStream = new MemoryStream();
            tcImageField.ImageValue.Save(memoryStream, Bitmap.FileFormat.Png, 90);
            data = "data:image/png;base64," + Convert.ToBase64String(memoryStream.ToArray());
        }

        var field = new ImageWidget
        {
            Name = tcImageField.FullName,
            ImageData = data,
            Tooltip = tcImageField.ToolTip,
            Visuals = new BaseVisualSettings()
        };
        PopulateVisualSettings(field, page, widget);
        return field;
    }

    public override bool Update(Field field, XfaWidgetProperty property)
    {
        // Removes a prefix with any lowercase image subtype; for example,
        // "data:image/jpeg;base64,QUJD" becomes "QUJD". A value without the prefix is decoded
        // unchanged, and invalid base64 makes FromBase64String throw FormatException.
        var data = Regex.Replace(property.Value, "data:image/[a-z]*;base64,", "");
        var array = Convert.FromBase64String(data);

        var imageField = (field as ImageField)!;
        // Set before the new image is assigned to the field.
        imageField.EmbedImageData = true;

        var image = new Bitmap(new MemoryStream(array));
        if (image == imageField.ImageValue)
            return false;

        imageField.ImageValue = image;
        return true;
    }
}
