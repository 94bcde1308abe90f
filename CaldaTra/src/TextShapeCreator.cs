/*
 * Converts a PDF text shape into a TextShape carrying font, style, size, text and a baseline. With
 * page bounds, the translation is first shifted by the page origin and then, like the scale,
 * multiplied by the bounds-to-root ratio.
 */
using TallComponents.PDF.Shapes;

namespace CaldaTra
{
    public class TextShapeCreator : ContentShapeCreator
    {
        protected override ContentShape CreateContentShapeSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            var shape = shapeData.shape as TallComponents.PDF.Shapes.TextShape;
            var transform = GetTransformation(spatialContext, shapeData);
            var pageBounds = spatialContext.Rectangle;

            if (pageBounds != null)
            {
                transform.TranslateX += pageBounds.Value.Position.X;
                transform.TranslateY += pageBounds.Value.Position.Y;

                float xRatio = (float)(pageBounds.Value.Dimensions.Width / spatialContext.RootShape.Width);
                float yRatio = (float)(pageBounds.Value.Dimensions.Height / spatialContext.RootShape.Height);

                // Because the shift comes before scaling, the page origin is scaled too. For
                // example, origin X 10, TranslateX 20 and ratio 2 give 60.
                transform.TranslateX *= xRatio;
                transform.TranslateY *= yRatio;
                transform.ScaleX *= xRatio;
                transform.ScaleY *= yRatio;
            }

            // The baseline is the final TranslateY plus the measured height, minus the font size
            // times the baseline offset. For example, 100 + 12 - 10 × 0.2 gives 110.
            var baselineY = (float)(transform.TranslateY + shape.MeasuredHeight - shape.FontSize * shape.Font.BaselineOffset);
            // Falls back to the font name only when FamilyName is null; an empty family name is
            // kept.
            var fontFamilyName = shape.Font.FamilyName == null ? shape.Font.Name : shape.Font.FamilyName;

            return new CaldaTra.TextShape()
            {
                FontFamily = fontFamilyName,
                Bold = shape.Font.Bold,
                Italic = shape.Font.Italic,
                FontSize = shape.FontSize,
                Text = shape.Text,
                Underline = shape.Underline,
                BaselineY = baselineY,
                Transformation = transform
            };
        }

        protected override Dimensions GetDimensions(Shape shape)
        {
            var textShape = shape as TallComponents.PDF.Shapes.TextShape;
            return new Dimensions(textShape.MeasuredWidth, textShape.MeasuredHeight);
        }
    }
}
