/*
 * Converts a PDF arc into an SVG path string: a move to the start point, then one arc to the end
 * point. The same transformation is passed to the path builder and stored on the resulting shape.
 */
using TallComponents.PDF.Shapes;

namespace CaldaTra
{
    public class ArcShapeCreator : ContentShapeCreator
    {
        protected override ContentShape CreateContentShapeSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            var shape = shapeData.shape as TallComponents.PDF.Shapes.ArcShape;
            var transform = GetTransformation(spatialContext, shapeData);
            var builder = new SvgPath.SvgPathBuilder();

            builder.MoveTo(shape.StartX, shape.StartY);
            // The flag is derived from the sweep: 270 sets it, 90 clears it, and exactly 180 sets
            // it.
            builder.Arc(shape.RadiusX, shape.RadiusY, shape.Sweep >= 180.0f, shape.EndX, shape.EndY);

            return new CaldaTra.ArcShape()
            {
                Path = builder.ToString(transform),
                Transformation = transform,
                FillRule = FillRuleEvenOdd
            };
        }

        protected override Dimensions GetDimensions(Shape shape)
        {
            // Arcs report zero width and height regardless of their radii.
            return new Dimensions(0, 0);
        }
    }
}
