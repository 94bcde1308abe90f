/*
 * Turns PDF annotation shapes into link output shapes. Only a Link annotation whose mouse-up
 * actions include a UriAction becomes a LinkShape; every other shape yields null. The position
 * relative to the parent is a plain move to the annotation's lower-left corner, and the size is
 * the annotation's own width and height.
 */
using System.Linq;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Shapes.Annotations;
using TallComponents.PDF.Actions;
using TallComponents.PDF.Transforms;

namespace CaldaTra
{
    public class AnnotationShapeCreator : ShapeCreator
    {
        /// <summary>
        /// Expects tcShape to be an AnnotationShape: for any other shape the as-cast gives null,
        /// and reading Annotation then throws.
        /// </summary>
        protected override MatrixTransform GetTransformationRelativeToParent(Shape tcShape)
        {
            var shapeAsAnnotationShape = tcShape as AnnotationShape;
            var transform = new MatrixTransform();
            transform.Translate(shapeAsAnnotationShape.Annotation.Left, shapeAsAnnotationShape.Annotation.Bottom);
            // Scaling by 1 and shearing by 0 leave the matrix as it is, so the result is only the
            // translation. For example, Left 50 and Bottom 700 give a move of (50, 700).
            transform.Scale(1, 1);
            transform.Shear(0, 0, MatrixOrder.Default);
            return transform;
        }

        protected override BaseShape CreateSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            var shapeAsAnnotationShape = shapeData.shape as AnnotationShape;

            if (shapeAsAnnotationShape != null)
            {
                var annotation = shapeAsAnnotationShape.Annotation as Link;

                if (annotation != null)
                {
                    // Only the first UriAction among the mouse-up actions counts. The
                    // null-conditional operator turns an empty match into a null url, so the
                    // method falls through to null instead of throwing.
                    var url = annotation.MouseUpActions.OfType<UriAction>().FirstOrDefault()?.Uri;

                    if (url != null)
                    {
                        return new CaldaTra.LinkShape()
                        {
                            URL = url,
                            Transformation = GetTransformation(spatialContext, shapeData)
                        };
                    }
                }
            }

            // Null means no output shape: the shape is not an annotation, the annotation is not a
            // Link, or the Link has no URI action.
            return null;
        }

        protected override Dimensions GetDimensions(Shape shape)
        {
            var annotationShape = shape as AnnotationShape;
            return new Dimensions((float)annotationShape.Annotation.Width, (float)annotationShape.Annotation.Height);
        }
    }
}
