// Stand-in for the TallComponents.PDF library (see Document.cs): shapes, transforms, brushes,
// and bitmaps (through SkiaSharp), as far as CaldaTra calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using SkiaSharp;
using TallComponents.PDF.Brushes;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Transforms;

namespace TallComponents.PDF
{
    /// <summary>
    /// A decoded picture, held as a SkiaSharp bitmap.
    /// </summary>
    public class Bitmap : IDisposable
    {
        private readonly SKBitmap bitmap;

        private Bitmap(SKBitmap bitmap)
        {
            this.bitmap = bitmap ?? throw new ArgumentException("The data is not a picture.");
        }

        public Bitmap(Stream stream) : this(SKBitmap.Decode(stream)) { }

        /// <summary>
        /// An image XObject: a JPEG as stored, or 8-bit gray or RGB samples.
        /// </summary>
        internal static Bitmap FromImage(PdfDictionary image)
        {
            var filter = PdfWrapper.Deref(image.Elements["/Filter"]);
            var filters = filter is PdfArray array ? array.Elements.Select(f => PdfWrapper.Deref(f).ToString()).ToArray() : new[] { filter?.ToString() };
            if (filters.Length == 1 && filters[0] == "/DCTDecode")
            {
                return new Bitmap(SKBitmap.Decode(image.Stream.Value));
            }
            int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
            var colorSpace = PdfWrapper.Deref(image.Elements["/ColorSpace"]);
            int components = colorSpace switch
            {
                PdfName { Value: "/DeviceGray" } => 1,
                PdfName { Value: "/DeviceRGB" } => 3,
                PdfArray { Elements.Count: 2 } iccBased when iccBased.Elements[0].ToString() == "/ICCBased"
                    => (PdfWrapper.Deref(iccBased.Elements[1]) as PdfDictionary)?.Elements.GetInteger("/N") ?? 0,
                _ => 0
            };
            var samples = image.Stream?.UnfilteredValue;
            // Only a JPEG stored under DCTDecode alone, or 8-bit samples with one or three colour
            // components, is decoded in this stub. Any other image throws NotSupportedException,
            // whereas TallComponents.PDF renders images of other kinds.
            if (image.Elements.GetInteger("/BitsPerComponent") != 8 || components is not (1 or 3) || samples == null || samples.Length < width * height * components)
            {
                throw new NotSupportedException("Only JPEG images and 8-bit gray or RGB samples are decoded.");
            }
            var pixels = new SKColor[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                int at = i * components;
                pixels[i] = components == 1 ? new SKColor(samples[at], samples[at], samples[at]) : new SKColor(samples[at], samples[at + 1], samples[at + 2]);
            }
            return new Bitmap(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque) { Pixels = pixels });
        }

        public void Save(Stream stream, FileFormat format, int quality)
            => bitmap.Encode(stream, format == FileFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);

        public void Dispose() => bitmap.Dispose();

        public enum FileFormat
        {
            Png,
            Jpeg
        }
    }
}

namespace TallComponents.PDF.Shapes
{
    public enum BlendMode { Inherit, Normal, Multiply, Screen, Overlay, Darken, Lighten, ColorDodge, ColorBurn, HardLight, SoftLight, Difference, Exclusion }
    public enum FillRule { EvenOdd, Winding }

    public abstract class Shape
    {
        public ShapeCollection Parent { get; internal set; }
    }

    public class Pen
    {
        public DeviceColor Color { get; internal set; }
        public double Width { get; internal set; } = 1;
        public double Opacity { get; internal set; } = 255;
    }

    public abstract class ContentShape : Shape
    {
        public Brush Brush { get; internal set; }
        public Pen Pen { get; internal set; }
        public BlendMode BlendMode { get; internal set; }
        public Transform Transform { get; set; } = new MatrixTransform();
    }

    public class ShapeCollection : ContentShape, IEnumerable<Shape>
    {
        private readonly List<Shape> shapes = new();
        public double Width { get; internal set; }
        public double Height { get; internal set; }

        internal void Add(Shape shape)
        {
            shape.Parent = this;
            shapes.Add(shape);
        }

        public void Remove(Shape shape)
        {
            shapes.Remove(shape);
        }

        public IEnumerator<Shape> GetEnumerator() => shapes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextShape : ContentShape
    {
        public double MeasuredWidth { get; internal set; }
        public double MeasuredHeight { get; internal set; }
        public double FontSize { get; internal set; }
        public Fonts.Font Font { get; internal set; }
        public string Text { get; internal set; }
        public bool Underline { get; internal set; }
    }

    /// <summary>
    /// A picture of Width by Height pixels, drawn on the unit square scaled to that size.
    /// </summary>
    public class ImageShape : ContentShape
    {
        private readonly Func<Bitmap> source;

        internal ImageShape(Func<Bitmap> source)
        {
            this.source = source;
        }

        public double Width { get; internal set; }
        public double Height { get; internal set; }
        public Bitmap CreateBitmap() => source();
    }

    public class ArcShape : ContentShape
    {
        public double StartX { get; internal set; }
        public double StartY { get; internal set; }
        public double RadiusX { get; internal set; }
        public double RadiusY { get; internal set; }
        public double Sweep { get; internal set; }
        public double EndX { get; internal set; }
        public double EndY { get; internal set; }
    }

    public class RectangleShape : ContentShape
    {
        public double X { get; internal set; }
        public double Y { get; internal set; }
        public double Width { get; internal set; }
        public double Height { get; internal set; }
    }

    public class LineShape : ContentShape
    {
        public double StartX { get; internal set; }
        public double StartY { get; internal set; }
        public double EndX { get; internal set; }
        public double EndY { get; internal set; }
    }

    public class BezierShape : ContentShape
    {
        public double X0 { get; internal set; }
        public double Y0 { get; internal set; }
        public double X1 { get; internal set; }
        public double Y1 { get; internal set; }
        public double X2 { get; internal set; }
        public double Y2 { get; internal set; }
        public double X3 { get; internal set; }
        public double Y3 { get; internal set; }
    }

    public class FreeHandShape : ContentShape
    {
        public FreeHandPathCollection Paths { get; } = new();
        public FillRule FillRule { get; internal set; }
    }

    public class FreeHandPathCollection : List<FreeHandPath> { }

    public class FreeHandPath
    {
        public List<FreeHandSegment> Segments { get; } = new();
        public bool Closed { get; internal set; }
    }

    public abstract class FreeHandSegment { }

    public class FreeHandStartSegment : FreeHandSegment
    {
        public double X { get; internal set; }
        public double Y { get; internal set; }
    }

    public class FreeHandLineSegment : FreeHandSegment
    {
        public double X1 { get; internal set; }
        public double Y1 { get; internal set; }
    }

    public class FreeHandRectangleSegment : FreeHandSegment
    {
        public double X { get; internal set; }
        public double Y { get; internal set; }
        public double Width { get; internal set; }
        public double Height { get; internal set; }
    }

    public class FreeHandBezierSegment : FreeHandSegment
    {
        public double X1 { get; internal set; }
        public double Y1 { get; internal set; }
        public double X2 { get; internal set; }
        public double Y2 { get; internal set; }
        public double X3 { get; internal set; }
        public double Y3 { get; internal set; }
    }
}

namespace TallComponents.PDF.Shapes.Annotations
{
    public class AnnotationShape : Shape
    {
        public PDF.Annotations.Annotation Annotation { get; internal set; }
    }
}

namespace TallComponents.PDF.Brushes
{
    public abstract class Brush { }

    public class SolidBrush : Brush
    {
        public DeviceColor Color { get; internal set; }
        public double Opacity { get; internal set; } = 255;
    }
}

namespace TallComponents.PDF.Transforms
{
    public enum MatrixOrder
    {
        Default,
        Prepend,
        Append
    }

    public abstract class Transform
    {
        public abstract MatrixTransform AsMatrixTransform { get; }
    }

    /// <summary>
    /// The PDF matrix [a b c d e f]: a point (x, y) goes to (a x + c y + e, b x + d y + f).
    /// </summary>
    public class MatrixTransform : Transform
    {
        public MatrixTransform() : this(1, 0, 0, 1, 0, 0) { }

        public MatrixTransform(double scaleX, double shearY, double shearX, double scaleY, double offsetX, double offsetY)
        {
            ScaleX = scaleX;
            ShearY = shearY;
            ShearX = shearX;
            ScaleY = scaleY;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public double ScaleX { get; private set; }
        public double ShearY { get; private set; }
        public double ShearX { get; private set; }
        public double ScaleY { get; private set; }
        public double OffsetX { get; private set; }
        public double OffsetY { get; private set; }

        public override MatrixTransform AsMatrixTransform => this;

        /// <summary>
        /// This transform followed by the other one.
        /// </summary>
        public MatrixTransform Append(MatrixTransform other)
            => new MatrixTransform(
                ScaleX * other.ScaleX + ShearY * other.ShearX,
                ScaleX * other.ShearY + ShearY * other.ScaleY,
                ShearX * other.ScaleX + ScaleY * other.ShearX,
                ShearX * other.ShearY + ScaleY * other.ScaleY,
                OffsetX * other.ScaleX + OffsetY * other.ShearX + other.OffsetX,
                OffsetX * other.ShearY + OffsetY * other.ScaleY + other.OffsetY);

        private void Prepend(MatrixTransform other)
        {
            var result = other.Append(this);
            (ScaleX, ShearY, ShearX, ScaleY, OffsetX, OffsetY) = (result.ScaleX, result.ShearY, result.ShearX, result.ScaleY, result.OffsetX, result.OffsetY);
        }

        public void Translate(double x, double y) => Prepend(new MatrixTransform(1, 0, 0, 1, x, y));
        public void Scale(double x, double y) => Prepend(new MatrixTransform(x, 0, 0, y, 0, 0));
        /// <summary>
        /// The order argument is ignored in this stub, so the shear is always prepended.
        /// TallComponents.PDF applies it in the order given.
        /// </summary>
        public void Shear(double x, double y, MatrixOrder order) => Prepend(new MatrixTransform(1, y, x, 1, 0, 0));
    }
}
