/*
 * Turns PDF image shapes into base64 JPEG data with a transform adjusted to page bounds. Encoded
 * bytes are cached per shape hash code, together with a weak reference to the source shape, so a
 * hit counts only while the entry still points at that same live object. ClearCache drops the
 * entries whose shapes have been collected. The cache is a plain Dictionary held by each creator
 * instance.
 */
using System;
using System.Collections.Generic;
using TallComponents.PDF.Shapes;
using CaldaTra;

namespace CaldaTra
{
    public class ImageShapeCreator : ContentShapeCreator
    {
        /// <summary>
        /// Keys are hash codes, so two shapes with the same hash share one slot, and the later
        /// encoding overwrites the earlier one.
        /// </summary>
        private Dictionary<int, CachedImage> cachedImages = new Dictionary<int, CachedImage>();

        private class CachedImage
        {
            public byte[] RawImage;
            /// <summary>
            /// A weak reference lets the shape be collected even while its bytes stay cached.
            /// </summary>
            public WeakReference<TallComponents.PDF.Shapes.ImageShape> ShapeRef;
        }

        protected override ContentShape CreateContentShapeSpecific(SpatialContext spatialContext, ExtractedShapeData shapeData)
        {
            var shape = shapeData.shape as TallComponents.PDF.Shapes.ImageShape;
            var transform = GetTransformation(spatialContext, shapeData);
            var pageBounds = spatialContext.Rectangle;

            if (pageBounds != null)
            {
                // Adds half the scaled height before the page ratios apply. For example, height
                // 200 and ScaleY 0.5 add 50. The translation is not moved by the page origin here.
                transform.TranslateY += (float)(shape.Height * transform.ScaleY * 0.5);

                float xRatio = (float)(pageBounds.Value.Dimensions.Width / spatialContext.RootShape.Width);
                float yRatio = (float)(pageBounds.Value.Dimensions.Height / spatialContext.RootShape.Height);

                transform.ScaleX *= xRatio;
                transform.ScaleY *= yRatio;
            }

            byte[] imageData = null;

            // A cache hit reuses the bytes without re-encoding, when its entry is this shape's.
            if(!cachedImages.TryGetValue(shape.GetHashCode(), out CachedImage image) || !image.ShapeRef.TryGetTarget(out var cachedShape) || cachedShape != shape)
            {
                try
                {
                    var imageStream = new System.IO.MemoryStream();
                    var tcBitmap = shape.CreateBitmap();

                    tcBitmap.Save(imageStream, TallComponents.PDF.Bitmap.FileFormat.Jpeg, 90);
                    tcBitmap.Dispose();

                    imageData = imageStream.ToArray();
                    // The cache is filled only after a successful encoding.
                    cachedImages[shape.GetHashCode()] = new CachedImage() { RawImage = imageData, ShapeRef = new WeakReference<TallComponents.PDF.Shapes.ImageShape>(shape) };
                }
                catch (Exception e)
                {
                    // Any failure in creating, saving or reading the bitmap is logged and yields
                    // null, with no cache entry written.
                    Serilog.Log.Error(e, e.Message);
                    return null;
                }
            }
            else
            {
                imageData = image.RawImage;
            }

            return new CaldaTra.ImageShape()
            {
                RawData = Convert.ToBase64String(imageData),
                Transformation = transform,
            };
        }

        protected override Dimensions GetDimensions(Shape shape)
        {
            var imageShape = shape as TallComponents.PDF.Shapes.ImageShape;
            return new Dimensions(imageShape.Width, imageShape.Height);
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards, because removing from a Dictionary while
        /// enumerating it throws InvalidOperationException. Entries whose shapes are still alive
        /// stay.
        /// </summary>
        public override void ClearCache()
        {
            List<int> keysToRemove = new List<int>();

            foreach(var pair in cachedImages)
            {
                if(!pair.Value.ShapeRef.TryGetTarget(out var _))
                {
                    keysToRemove.Add(pair.Key);
                }
            }

            foreach(var key in keysToRemove)
            {
                cachedImages.Remove(key);
            }
        }
    }
}
