/*
 * Converts PDF vector shapes into SVG path strings held by a FreeHandShape. A native free-hand
 * shape gives one string per sub-path, each built from its segments; a rectangle, line or Bezier
 * shape gives a single string. Every y coordinate is negated as it goes into the builder. The
 * page-adjusted transform is handed to the builder for every string.
 */
using System;
using TallComponents.PDF.Shapes;

namespace CaldaTra
{
    public class FreeHandShapeCreator : ContentShapeCreator
    {
        protected override Dimensions GetDimensions(Shape shape)
        {
            return new Dimensions(0, 0);
        }

        protected override ContentShape CreateContentShapeSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            var shape = shapeData.shape;
            var freeHandShape = new FreeHandShape();
            var transform = GetTransformation(spatialContext, shapeData);
            var pageBounds = spatialContext.Rectangle;

            // With page bounds, the translation moves by the page origin and the scale multiplies
            // by the ratio of bounds size to root size. For example, bounds 306 wide over a root
            // 612 wide halve ScaleX. Unlike text, the translation is not multiplied by the ratio.
            if (pageBounds != null)
            {
                transform.TranslateX += pageBounds.Value.Position.X;
                transform.TranslateY += pageBounds.Value.Position.Y;
                transform.ScaleX *= (float)(pageBounds.Value.Dimensions.Width / spatialContext.RootShape.Width);
                transform.ScaleY *= (float)(pageBounds.Value.Dimensions.Height / spatialContext.RootShape.Height);
            }

            var builder = new SvgPath.SvgPathBuilder();
            // The transform goes to the builder for each path, while the shape itself gets a
            // freshly constructed TwoDTransformation.
            freeHandShape.Transformation = new TwoDTransformation();
            // Dispatches on the runtime type's name string, so any type not named exactly
            // "FreeHandShape" takes the single-path branch.
            if (shape.GetType().Name == "FreeHandShape")
            {
                var shapeAsFreeHand = shape as TallComponents.PDF.Shapes.FreeHandShape;
                CreateMultiSegmentPaths(shapeAsFreeHand.Paths, shapeAsFreeHand.FillRule, freeHandShape, builder, transform);
            }
            else
            {
                CreateSingleSegmentPath(shape, freeHandShape, builder, transform);
            }

            return freeHandShape;
        }

        /// <summary>
        /// The fill rule here is always even-odd. A type name other than the three cases adds
        /// nothing to the builder before Paths[0] is written.
        /// </summary>
        private void CreateSingleSegmentPath(Shape tcShape, FreeHandShape freeHandShape, SvgPath.SvgPathBuilder builder, TwoDTransformation transform)
        {
            freeHandShape.FillRule = FillRuleEvenOdd;
            freeHandShape.Paths = new string[1];

            switch (tcShape.GetType().Name)
            {
                case "RectangleShape":
                    var rectangleShape = tcShape as RectangleShape;

                    // The rectangle sits at the origin and spans y from -Height to 0. For example,
                    // width 100 and height 50 cover x 0..100 and y -50..0.
                    builder.Rectangle(0, -rectangleShape.Height, rectangleShape.Width, rectangleShape.Height);
                    builder.Close();
                    break;
                case "LineShape":
                    var lineShape = tcShape as LineShape;

                    builder.MoveTo(lineShape.StartX, -lineShape.StartY);
                    builder.LineTo(lineShape.EndX, -lineShape.EndY);
                    break;
                case "BezierShape":
                    var bezierShape = tcShape as BezierShape;

                    builder.MoveTo(bezierShape.X0, -bezierShape.Y0);
                    builder.BezierCurve(bezierShape.X1, -bezierShape.Y1, bezierShape.X2, -bezierShape.Y2, bezierShape.X3, -bezierShape.Y3);
                    break;
            }

            freeHandShape.Paths[0] = builder.ToString(transform);
        }

        private void CreateMultiSegmentPaths(FreeHandPathCollection paths, FillRule fillRule, FreeHandShape freeHandShape, SvgPath.SvgPathBuilder builder, TwoDTransformation transform)
        {
            // One string per sub-path. The builder is cleared after each string so that segments
            // do not carry into the next path.
            freeHandShape.Paths = new string[paths.Count];

            for (int i = 0; i < paths.Count; ++i)
            {
                var path = paths[i];

                for (int j = 0; j < path.Segments.Count; j++)
                {
                    var segment = path.Segments[j];

                    if (segment is FreeHandStartSegment)
                    {
                        var startSegment = segment as FreeHandStartSegment;

                        builder.MoveTo(startSegment.X, -startSegment.Y);
                    }
                    else if (segment is FreeHandLineSegment)
                    {
                        var lineSegment = segment as FreeHandLineSegment;

                        builder.LineTo(lineSegment.X1, -lineSegment.Y1);
                    }
                    else if (segment is FreeHandRectangleSegment)
                    {
                        var rectangleSegment = segment as FreeHandRectangleSegment;

                        // The top edge is -Y - Height. For example, Y 10 and Height 20 start at
                        // -30, spanning -30..-10, which is the negated image of 10..30.
                        builder.Rectangle(rectangleSegment.X, -rectangleSegment.Y - rectangleSegment.Height, rectangleSegment.Width, rectangleSegment.Height);
                    }
                    else if (segment is FreeHandBezierSegment)
                    {
                        var bezierSegment = segment as FreeHandBezierSegment;

                        builder.BezierCurve(bezierSegment.X1, -bezierSegment.Y1, bezierSegment.X2, -bezierSegment.Y2, bezierSegment.X3, -bezierSegment.Y3);
                    }
                    else
                    {
                        // An unknown segment type aborts the whole conversion, leaving the strings
                        // built so far in the array.
                        throw new NotImplementedException("Segment type is not implemented.");
                    }
                }

                // A closed path gets the close command after its last segment and before the
                // string is taken.
                if (path.Closed)
                {
                    builder.Close();
                }

                freeHandShape.Paths[i] = builder.ToString(transform);
                builder.Clear();
            }

            // Winding becomes "nonzero" and every other rule becomes "evenodd".
            freeHandShape.FillRule = fillRule switch
            {
                FillRule.Winding => FillRuleNonzeroWindingNumber,
                _ => FillRuleEvenOdd
            };
        }
    }
}
