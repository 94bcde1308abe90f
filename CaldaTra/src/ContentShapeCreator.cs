/*
 * Builds a viewer shape in stages: CreateSpecific asks the subclass for the geometry through
 * CreateContentShapeSpecific, then copies the brush, pen and blend mode from the library shape
 * onto the result. A null from the subclass stops the chain before any styling is applied.
 * GetTransformationRelativeToParent gives the library shape's own transform as a matrix for the
 * base class to use when placing it. The two fill-rule strings are the values subclasses write
 * into a shape's FillRule.
 */
using TallComponents.PDF.Brushes;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Transforms;

namespace CaldaTra
{
    /// <summary>
    /// Common base for drawn content: the subclass builds the shape, then brush, pen and blend mode
    /// are added here.
    /// </summary>
    public abstract class ContentShapeCreator : ShapeCreator
    {
        /// <summary>
        /// String values that subclasses place in a shape's FillRule, in the lower-case form the
        /// viewer reads.
        /// </summary>
        protected const string FillRuleNonzeroWindingNumber = "nonzero";
        protected const string FillRuleEvenOdd = "evenodd";

        /// <summary>
        /// Subclasses return only the geometry and transform; brush, pen and blend mode are filled
        /// in afterwards by CreateSpecific.
        /// </summary>
        protected abstract ContentShape CreateContentShapeSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData);

        /// <summary>
        /// Only solid brushes are carried over; other brush types leave Brush unset.
        /// </summary>
        private void CreateBrush(TallComponents.PDF.Shapes.ContentShape tcShape, ContentShape shape)
        {
            if (tcShape.Brush != null)
            {
                if (tcShape.Brush is SolidBrush)
                {
                    var solidBrush = tcShape.Brush as SolidBrush;
                    var fillBrush = new FillBrush()
                    {
                        Color = Converters.ConvertColor(solidBrush.Color, System.Drawing.Color.Black),
                        Opacity = (float)solidBrush.Opacity / 255.0f
                    };
                    shape.Brush = fillBrush;
                }
            }
        }

        private void CreatePen(TallComponents.PDF.Shapes.ContentShape tcShape, ContentShape shape)
        {
            if (tcShape.Pen != null)
            {
                // A shape with no pen keeps Pen unset; otherwise width is copied as is and opacity
                // gets the same 0–255 to 0–1 scaling as the brush.
                var pen = new DrawPen()
                {
                    Color = Converters.ConvertColor(tcShape.Pen.Color, System.Drawing.Color.Black),
                    Width = (float)tcShape.Pen.Width,
                    Opacity = (float)tcShape.Pen.Opacity / 255.0f
                };
                shape.Pen = pen;
            }
        }

        protected override MatrixTransform GetTransformationRelativeToParent(Shape tcShape)
        {
            // Expects a library ContentShape; the transform is read straight from it.
            var shapeAsContentShape = tcShape as TallComponents.PDF.Shapes.ContentShape;
            return shapeAsContentShape.Transform.AsMatrixTransform;
        }

        protected override BaseShape CreateSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            // A subclass may return null (image encode failure); then there is no shape.
            var shape = CreateContentShapeSpecific(spatialContext, shapeData);
            if (shape == null) return null;
            // The library shape is cast once here and shared by the brush, pen and blend-mode
            // steps below.
            var tcShape = shapeData.shape as TallComponents.PDF.Shapes.ContentShape;

            // Styling runs only after the subclass has built the shape, since CreateBrush and
            // CreatePen write onto that shape.
            CreateBrush(tcShape, shape);
            CreatePen(tcShape, shape);

            // Blend modes with no viewer equivalent are sent as Unknown.
            switch (tcShape.BlendMode)
            {
                case TallComponents.PDF.Shapes.BlendMode.Inherit:
                    shape.BlendMode = BlendMode.Inherit;
                    break;
                case TallComponents.PDF.Shapes.BlendMode.Multiply:
                    shape.BlendMode = BlendMode.Multiply;
                    break;
                case TallComponents.PDF.Shapes.BlendMode.Normal:
                    shape.BlendMode = BlendMode.Normal;
                    break;
                case TallComponents.PDF.Shapes.BlendMode.Exclusion:
                    shape.BlendMode = BlendMode.Exclusion;
                    break;
                case TallComponents.PDF.Shapes.BlendMode.Difference:
                    shape.BlendMode = BlendMode.Difference;
                    break;
                case TallComponents.PDF.Shapes.BlendMode.Screen:
                    shape.BlendMode = BlendMode.Screen;
                    break;
                default:
                    shape.BlendMode = BlendMode.Unknown;
                    break;
            }

            return shape;
        }
    }
}
