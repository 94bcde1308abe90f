using Serilog;
using System.Linq;
using TallComponents.PDF;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Transforms;

namespace CaldaTra
{
    /// <summary>
    /// Carries the coordinate frame needed to place a shape in viewer space. The y axis is flipped
    /// against the page height.
    /// </summary>
    public class SpatialContext
    {
        /// <summary>
        /// The extent of the page in the the current coordinate space.
        /// </summary>
        public Rectangle? Rectangle;

        /// <summary>
        /// Height of the enclosing page in device-space.
        /// </summary>
        public float PageHeight;

        /// <summary>
        /// Set of all shapes comprising the entity's appearance.
        /// </summary>
        public ShapeCollection RootShape;
    }

    public abstract class ShapeCreator
    {
        /// <summary>
        /// Dimensions and UID are always set here after CreateSpecific, overwriting anything a
        /// subclass set. A null from CreateSpecific gives null.
        /// </summary>
        public BaseShape Create(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            BaseShape shape = CreateSpecific(spatialContext, shapeData);
            if (shape == null) return null;
            shape.Dimensions = GetDimensions(shapeData.shape);
            shape.UID = shapeData.id;
            return shape;
        }

        protected virtual TwoDTransformation GetTransformation(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            Shape tcShape = shapeData.shape;
            // The shape's own transform comes first, then each ContentShape ancestor's transform
            // from nearest to outermost. Other ancestor kinds contribute nothing.
            MatrixTransform transform = GetTransformationRelativeToParent(tcShape);

            for (Shape tcParent = shapeData.parent;
                tcParent != null;
                tcParent = tcParent.Parent)
            {
                if (tcParent is TallComponents.PDF.Shapes.ContentShape)
                {
                    transform = transform.Append((tcParent as TallComponents.PDF.Shapes.ContentShape).Transform.AsMatrixTransform);
                }
            }

            Position bboxOrigin = new Position();
            // When a rectangle is present, its Y position replaces PageHeight as the flip
            // reference.
            float pageHeight = spatialContext.Rectangle?.Position.Y ?? spatialContext.PageHeight;

            if (tcShape is RectangleShape)
            {
                RectangleShape rect = tcShape as RectangleShape;
                bboxOrigin.X = (float)(rect.X + transform.OffsetX);
                // The y axis is flipped: PDF y grows upward, viewer y grows downward. With
                // pageHeight 792, rect.Y 100 and OffsetY 50, Y becomes 642.
                bboxOrigin.Y = (float)(pageHeight - (rect.Y + transform.OffsetY));
            }
            else
            {
                bboxOrigin.X = (float)transform.OffsetX;
                bboxOrigin.Y = (float)(pageHeight - transform.OffsetY);

                Dimensions dimensions = GetDimensions(tcShape);

                // The origin moves from the shape's bottom-left to its top-left corner. With
                // pageHeight 792, OffsetY 100, ScaleY 1 and height 20, Y is 792 - 100 - 20 = 672.
                bboxOrigin.X += (float)transform.ShearX * dimensions.Height;
                bboxOrigin.Y -= (float)transform.ScaleY * dimensions.Height;
            }

            return new TwoDTransformation
            {
                ScaleX = (float)transform.ScaleX,
                ScaleY = (float)transform.ScaleY,
                SkewX = -(float)transform.ShearX,
                SkewY = -(float)transform.ShearY,
                TranslateX = bboxOrigin.X,
                TranslateY = bboxOrigin.Y
            };
        }

        /// <summary>
        /// Internal helper method to create internal shape type.
        /// </summary>
        /// <param name="spatialContext">Spatial context for the shape.</param>
        /// <param name="shapeData">Shape to be transformed.</param>
        /// <returns>The internal shape.</returns>
        protected abstract BaseShape CreateSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData);

        /// <summary>
        /// Retrieves the transform between the parent shape and the provided shape.
        /// </summary>
        /// <param name="tcShape">Shape to be transformed, relative to the parent.</param>
        /// <returns>Transform between parent and child.</returns>
        protected abstract MatrixTransform GetTransformationRelativeToParent(Shape tcShape);

        /// <summary>
        /// Retrieves the dimensions of the provided shape.
        /// </summary>
        /// <param name="shape">Shape to measure.</param>
        /// <returns>Measured dimensions.</returns>
        protected abstract Dimensions GetDimensions(Shape shape);

        /// <summary>
        /// Does nothing by default. Subclasses that cache per-document data override it.
        /// </summary>
        public virtual void ClearCache()
        {
        }
    }
}
