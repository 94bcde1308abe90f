// Stand-in for the TallComponents.PDF library (see Document.cs): page and appearance content read
// as shapes. PDFsharp's ContentReader parses the content streams; fonts are measured from their
// PDF widths, or through SkiaSharp where the PDF gives none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using SkiaSharp;
using TallComponents.PDF.Brushes;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Transforms;

namespace TallComponents.PDF.Shapes
{
    /// <summary>
    /// Turns the operators of a content stream into shapes: paths, text runs, images and nested
    /// form XObjects, each with the current transformation matrix as its transform.
    /// </summary>
    internal class ContentParser
    {
        private class GraphicsState
        {
            public MatrixTransform Ctm = new();
            public DeviceColor Fill = Black, Stroke = Black;
            public double LineWidth = 1, FillAlpha = 255, StrokeAlpha = 255;
            public BlendMode BlendMode = BlendMode.Normal;
            public FontInfo Font;
            public double FontSize, CharSpacing, WordSpacing, Leading, Rise, HorizontalScale = 1;

            public GraphicsState Copy() => (GraphicsState)MemberwiseClone();
        }

        private static readonly DeviceColor Black = new RgbColor(0, 0, 0);
        private const int MaximumFormDepth = 16;

        private readonly ShapeCollection shapes;
        private readonly PdfDictionary resources;
        private readonly int depth;
        private readonly Stack<GraphicsState> saved = new();
        private readonly List<FreeHandPath> paths = new();
        private readonly Dictionary<string, FontInfo> fonts = new();
        private GraphicsState state;
        private MatrixTransform textMatrix = new(), lineMatrix = new();
        private double currentX, currentY;

        private ContentParser(ShapeCollection shapes, PdfDictionary resources, GraphicsState state, int depth)
        {
            this.shapes = shapes;
            this.resources = resources;
            this.state = state;
            this.depth = depth;
        }

        /// <summary>
        /// A page's content, in a collection of the page's size.
        /// </summary>
        internal static ShapeCollection ReadPage(PdfPage page)
        {
            var collection = new ShapeCollection { Width = page.MediaBox.Width, Height = page.MediaBox.Height };
            new ContentParser(collection, page.Resources, new GraphicsState(), 0).Run(ContentReader.ReadContent(page));
            return collection;
        }

        /// <summary>
        /// A form XObject (or appearance stream) in a collection of its bounding box's size, with
        /// its matrix as the collection's transform.
        /// </summary>
        internal static ShapeCollection ReadForm(PdfDictionary form) => ReadForm(form, null, new GraphicsState(), 0);

        private static ShapeCollection ReadForm(PdfDictionary form, PdfDictionary parentResources, GraphicsState inherited, int depth)
        {
            var box = form.Elements.GetRectangle("/BBox");
            var collection = new ShapeCollection { Width = box.Width, Height = box.Height, Transform = Matrix(form.Elements.GetArray("/Matrix")) };
            var state = inherited.Copy();
            state.Ctm = new MatrixTransform();
            var data = form.Stream?.UnfilteredValue ?? Array.Empty<byte>();
            new ContentParser(collection, form.Elements.GetDictionary("/Resources") ?? parentResources, state, depth).Run(ContentReader.ReadContent(data));
            return collection;
        }

        private static MatrixTransform Matrix(PdfArray array)
        {
            var m = array?.Elements.Select(e => PdfWrapper.Number(e)).ToArray();
            return m?.Length == 6 ? new MatrixTransform(m[0], m[1], m[2], m[3], m[4], m[5]) : new MatrixTransform();
        }

        private static double Number(CObject item) => item switch
        {
            CInteger i => i.Value,
            CReal r => r.Value,
            _ => 0
        };

        private void Run(CSequence sequence)
        {
            foreach (var op in sequence.OfType<COperator>())
            {
                var operands = op.Operands;
                double N(int i) => i < operands.Count ? Number(operands[i]) : 0;
                // Operator names without a case here are skipped, so they leave the shapes as they
                // are. These include W and W* (clipping), sh (shadings), BI (inline images), Tr
                // (text render mode) and d, J, j (dashes, caps and joins). In PDF these operators
                // clip, paint or restyle what is drawn, and a full PDF reader applies them.
                switch (op.Name)
                {
                    case "q": saved.Push(state.Copy()); break;
                    case "Q": if (saved.Count > 0) state = saved.Pop(); break;
                    case "cm": state.Ctm = new MatrixTransform(N(0), N(1), N(2), N(3), N(4), N(5)).Append(state.Ctm); break;
                    case "w": state.LineWidth = N(0); break;
                    case "gs": GraphicsStateParameters((operands[0] as CName)?.Name); break;
                    // A colour given by name, as with scn and a pattern, keeps the previous fill.
                    // PDF would paint with that pattern instead.
                    case "g" or "rg" or "k" or "sc" or "scn": state.Fill = Color(operands) ?? state.Fill; break;
                    case "G" or "RG" or "K" or "SC" or "SCN": state.Stroke = Color(operands) ?? state.Stroke; break;
                    // Any colour space set with cs or CS resets the colour to RGB black. PDF sets
                    // the initial colour of the named space, which is not black for every space: a
                    // pattern space, for one, starts with no pattern.
                    case "cs": state.Fill = Black; break;
                    case "CS": state.Stroke = Black; break;
                    case "m": StartPath(N(0), N(1)); break;
                    case "l": AddSegment(new FreeHandLineSegment { X1 = N(0), Y1 = N(1) }, N(0), N(1)); break;
                    case "c": AddSegment(new FreeHandBezierSegment { X1 = N(0), Y1 = N(1), X2 = N(2), Y2 = N(3), X3 = N(4), Y3 = N(5) }, N(4), N(5)); break;
                    case "v": AddSegment(new FreeHandBezierSegment { X1 = currentX, Y1 = currentY, X2 = N(0), Y2 = N(1), X3 = N(2), Y3 = N(3) }, N(2), N(3)); break;
                    case "y": AddSegment(new FreeHandBezierSegment { X1 = N(0), Y1 = N(1), X2 = N(2), Y2 = N(3), X3 = N(2), Y3 = N(3) }, N(2), N(3)); break;
                    case "h": if (paths.Count > 0) paths[^1].Closed = true; break;
                    case "re": AddRectangle(N(0), N(1), N(2), N(3)); break;
                    case "S": Paint(false, true, FillRule.Winding); break;
                    case "s": if (paths.Count > 0) paths[^1].Closed = true; Paint(false, true, FillRule.Winding); break;
                    case "f" or "F": Paint(true, false, FillRule.Winding); break;
                    case "f*": Paint(true, false, FillRule.EvenOdd); break;
                    case "B": Paint(true, true, FillRule.Winding); break;
                    case "B*": Paint(true, true, FillRule.EvenOdd); break;
                    case "b": if (paths.Count > 0) paths[^1].Closed = true; Paint(true, true, FillRule.Winding); break;
                    case "b*": if (paths.Count > 0) paths[^1].Closed = true; Paint(true, true, FillRule.EvenOdd); break;
                    // Because W and W* are skipped, a path ended with n after a clip is dropped
                    // here. The shapes that follow are not clipped, while PDF would clip them to
                    // that path.
                    case "n": paths.Clear(); break;
                    case "BT": textMatrix = lineMatrix = new MatrixTransform(); break;
                    case "Tf": state.Font = Font((operands[0] as CName)?.Name); state.FontSize = N(1); break;
                    case "Tc": state.CharSpacing = N(0); break;
                    case "Tw": state.WordSpacing = N(0); break;
                    case "Tz": state.HorizontalScale = N(0) / 100; break;
                    case "TL": state.Leading = N(0); break;
                    case "Ts": state.Rise = N(0); break;
                    case "Td": MoveText(N(0), N(1)); break;
                    case "TD": state.Leading = -N(1); MoveText(N(0), N(1)); break;
                    case "Tm": textMatrix = lineMatrix = new MatrixTransform(N(0), N(1), N(2), N(3), N(4), N(5)); break;
                    case "T*": MoveText(0, -state.Leading); break;
                    case "Tj": ShowText(operands); break;
                    case "TJ": ShowText((CArray)operands[0]); break;
                    case "'": MoveText(0, -state.Leading); ShowText(operands); break;
                    case "\"":
                        state.WordSpacing = N(0);
                        state.CharSpacing = N(1);
                        MoveText(0, -state.Leading);
                        ShowText(operands.Skip(2));
                        break;
                    case "Do": DrawXObject((operands[0] as CName)?.Name); break;
                }
            }
        }

        private void Add(ContentShape shape, bool fill, bool stroke)
        {
            shape.Brush = fill ? new SolidBrush { Color = state.Fill, Opacity = state.FillAlpha } : null;
            shape.Pen = stroke ? new Pen { Color = state.Stroke, Width = state.LineWidth, Opacity = state.StrokeAlpha } : null;
            shape.BlendMode = state.BlendMode;
            shape.Transform = shape.Transform.AsMatrixTransform.Append(state.Ctm);
            shapes.Add(shape);
        }

        /// <summary>
        /// The colour operands as gray, RGB or CMYK; a pattern gives none.
        /// </summary>
        private static DeviceColor Color(CSequence operands)
            => operands.All(o => o is CNumber) ? DeviceColor.FromComponents(operands.Select(Number).ToArray()) : null;

        private void GraphicsStateParameters(string name)
        {
            var parameters = resources?.Elements.GetDictionary("/ExtGState")?.Elements.GetDictionary(name);
            if (parameters == null) return;
            if (parameters.Elements.ContainsKey("/CA")) state.StrokeAlpha = PdfWrapper.Number(parameters.Elements["/CA"]) * 255;
            if (parameters.Elements.ContainsKey("/ca")) state.FillAlpha = PdfWrapper.Number(parameters.Elements["/ca"]) * 255;
            if (parameters.Elements.GetName("/BM") is { Length: > 1 } blendMode
                && Enum.TryParse(blendMode.Substring(1), out BlendMode mode))
            {
                state.BlendMode = mode;
            }
        }

        private void StartPath(double x, double y)
        {
            var path = new FreeHandPath();
            path.Segments.Add(new FreeHandStartSegment { X = x, Y = y });
            paths.Add(path);
            (currentX, currentY) = (x, y);
        }

        private void AddSegment(FreeHandSegment segment, double x, double y)
        {
            if (paths.Count == 0 || paths[^1].Closed) StartPath(currentX, currentY);
            paths[^1].Segments.Add(segment);
            (currentX, currentY) = (x, y);
        }

        private void AddRectangle(double x, double y, double width, double height)
        {
            var path = new FreeHandPath { Closed = true };
            path.Segments.Add(new FreeHandRectangleSegment { X = Math.Min(x, x + width), Y = Math.Min(y, y + height), Width = Math.Abs(width), Height = Math.Abs(height) });
            paths.Add(path);
            (currentX, currentY) = (x, y);
        }

        /// <summary>
        /// A lone rectangle becomes a RectangleShape, a lone open straight line a LineShape and
        /// every other path a FreeHandShape.
        /// </summary>
        private void Paint(bool fill, bool stroke, FillRule fillRule)
        {
            if (paths.Count == 0) return;
            var segments = paths[0].Segments;
            ContentShape shape;
            if (paths.Count == 1 && segments.Count == 1 && segments[0] is FreeHandRectangleSegment r)
            {
                shape = new RectangleShape { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height };
            }
            else if (paths.Count == 1 && !paths[0].Closed && segments.Count == 2
                && segments[0] is FreeHandStartSegment start && segments[1] is FreeHandLineSegment end)
            {
                shape = new LineShape { StartX = start.X, StartY = start.Y, EndX = end.X1, EndY = end.Y1 };
            }
            else
            {
                var freeHand = new FreeHandShape { FillRule = fillRule };
                freeHand.Paths.AddRange(paths);
                shape = freeHand;
            }
            paths.Clear();
            Add(shape, fill, stroke);
        }

        private void MoveText(double x, double y)
        {
            lineMatrix = new MatrixTransform(1, 0, 0, 1, x, y).Append(lineMatrix);
            textMatrix = lineMatrix;
        }

        /// <summary>
        /// One text run: strings and the kerning numbers between them. The run's box starts at the
        /// font's descent below the baseline; the text matrix moves past it.
        /// </summary>
        private void ShowText(IEnumerable<CObject> parts)
        {
            var font = state.Font;
            if (font == null) return;
            var text = new StringBuilder();
            double width = 0;
            foreach (var part in parts)
            {
                if (part is CString s)
                {
                    foreach (int code in font.Codes(s.Value))
                    {
                        text.Append(font.Unicode(code));
                        double wordSpacing = code == 32 && !font.TwoByte ? state.WordSpacing : 0;
                        width += (font.Width(code) / 1000 * state.FontSize + state.CharSpacing + wordSpacing) * state.HorizontalScale;
                    }
                }
                else
                {
                    width -= Number(part) / 1000 * state.FontSize * state.HorizontalScale;
                }
            }
            var shape = new TextShape
            {
                Text = text.ToString(),
                Font = font.Font,
                FontSize = state.FontSize,
                MeasuredWidth = width,
                MeasuredHeight = (font.Ascent - font.Descent) / 1000 * state.FontSize,
                Transform = new MatrixTransform(1, 0, 0, 1, 0, state.Rise + font.Descent / 1000 * state.FontSize).Append(textMatrix)
            };
            Add(shape, true, false);
            textMatrix = new MatrixTransform(1, 0, 0, 1, width, 0).Append(textMatrix);
        }

        private FontInfo Font(string name)
        {
            if (name == null) return null;
            if (!fonts.TryGetValue(name, out var font))
            {
                var dict = resources?.Elements.GetDictionary("/Font")?.Elements.GetDictionary(name);
                fonts[name] = font = dict == null ? null : new FontInfo(dict);
            }
            return font;
        }

        private void DrawXObject(string name)
        {
            var xobject = resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(name);
            switch (xobject?.Elements.GetName("/Subtype"))
            {
                case "/Image":
                    double width = xobject.Elements.GetInteger("/Width"), height = xobject.Elements.GetInteger("/Height");
                    var image = new ImageShape(() => Bitmap.FromImage(xobject))
                    {
                        Width = width,
                        Height = height,
                        Transform = new MatrixTransform(1 / width, 0, 0, 1 / height, 0, 0)
                    };
                    Add(image, false, false);
                    break;
                case "/Form" when depth < MaximumFormDepth:
                    var form = ReadForm(xobject, resources, state, depth + 1);
                    form.Transform = form.Transform.AsMatrixTransform.Append(state.Ctm);
                    shapes.Add(form);
                    break;
            }
        }
    }

    /// <summary>
    /// A font of a content stream: how its string bytes split into codes, the text of each code
    /// (its ToUnicode map, else its simple encoding) and each code's width in thousandths of the
    /// font size.
    /// </summary>
    internal class FontInfo
    {
        private readonly Dictionary<int, string> toUnicode = new();
        private readonly Dictionary<int, double> widths = new();
        private double defaultWidth = double.NaN;
        private readonly Encoding encoding;
        private readonly SKFont measure;

        public Fonts.Font Font { get; }
        public bool TwoByte { get; }
        public double Ascent { get; }
        public double Descent { get; }

        static FontInfo()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public FontInfo(PdfDictionary dict)
        {
            var baseFont = dict.Elements.GetName("/BaseFont") is { Length: > 1 } n ? n.Substring(1) : "Helvetica";
            Font = new Fonts.Font(baseFont);
            TwoByte = dict.Elements.GetName("/Subtype") == "/Type0";
            var descendant = TwoByte ? PdfWrapper.Deref(dict.Elements.GetArray("/DescendantFonts")?.Elements.FirstOrDefault()) as PdfDictionary : dict;
            if (TwoByte)
            {
                ReadCidWidths(descendant);
            }
            else
            {
                int first = dict.Elements.GetInteger("/FirstChar");
                var list = dict.Elements.GetArray("/Widths")?.Elements;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    widths[first + i] = PdfWrapper.Number(list[i]);
                }
                var encodingName = dict.Elements.GetName("/Encoding") ?? dict.Elements.GetDictionary("/Encoding")?.Elements.GetName("/BaseEncoding");
                encoding = encodingName switch
                {
                    "/WinAnsiEncoding" => Encoding.GetEncoding(1252),
                    "/MacRomanEncoding" => Encoding.GetEncoding(10000),
                    _ => Encoding.Latin1
                };
            }
            if (dict.Elements.GetDictionary("/ToUnicode")?.Stream?.UnfilteredValue is byte[] cmap)
            {
                ReadToUnicode(Encoding.Latin1.GetString(cmap));
            }

            var style = new SKFontStyle(Font.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                Font.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            measure = new SKFont(SKTypeface.FromFamilyName(Font.FamilyName, style), 1000);
            var descriptor = descendant?.Elements.GetDictionary("/FontDescriptor");
            Ascent = descriptor?.Elements.GetReal("/Ascent") is > 0 and var ascent ? ascent : -measure.Metrics.Ascent;
            Descent = descriptor?.Elements.GetReal("/Descent") is < 0 and var descent ? descent : -measure.Metrics.Descent;
            Font.BaselineOffset = -Descent / 1000;
        }

        /// <summary>
        /// The /W array: "c [w1 w2 ...]" gives widths from c on, "c1 c2 w" one width for a range.
        /// </summary>
        private void ReadCidWidths(PdfDictionary descendant)
        {
            if (descendant == null) return;
            defaultWidth = descendant.Elements.ContainsKey("/DW") ? PdfWrapper.Number(descendant.Elements["/DW"]) : 1000;
            var w = (PdfWrapper.Deref(descendant.Elements["/W"]) as PdfArray)?.Elements;
            for (int i = 0; w != null && i + 1 < w.Count;)
            {
                int first = (int)PdfWrapper.Number(w[i]);
                if (PdfWrapper.Deref(w[i + 1]) is PdfArray list)
                {
                    for (int j = 0; j < list.Elements.Count; j++) widths[first + j] = PdfWrapper.Number(list.Elements[j]);
                    i += 2;
                }
                else if (i + 2 < w.Count)
                {
                    for (int code = first; code <= (int)PdfWrapper.Number(w[i + 1]); code++) widths[code] = PdfWrapper.Number(w[i + 2]);
                    i += 3;
                }
                else break;
            }
        }

        /// <summary>
        /// The bfchar and bfrange entries of a ToUnicode CMap.
        /// </summary>
        private void ReadToUnicode(string cmap)
        {
            static int Code(string hex) => int.Parse(hex, NumberStyles.HexNumber);
            static string Text(string hex) => Encoding.BigEndianUnicode.GetString(Convert.FromHexString(hex.Length % 4 == 0 ? hex : hex.PadLeft(4, '0')));
            foreach (Match block in Regex.Matches(cmap, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
            {
                foreach (Match pair in Regex.Matches(block.Groups[1].Value, @"<(\w+)>\s*<(\w*)>"))
                {
                    toUnicode[Code(pair.Groups[1].Value)] = Text(pair.Groups[2].Value);
                }
            }
            foreach (Match block in Regex.Matches(cmap, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
            {
                foreach (Match range in Regex.Matches(block.Groups[1].Value, @"<(\w+)>\s*<(\w+)>\s*(<\w+>|\[[^\]]*\])"))
                {
                    int low = Code(range.Groups[1].Value), high = Code(range.Groups[2].Value);
                    var target = range.Groups[3].Value;
                    var list = Regex.Matches(target, @"<(\w+)>").Select(m => m.Groups[1].Value).ToArray();
                    for (int code = low; code <= high; code++)
                    {
                        if (target.StartsWith('['))
                        {
                            if (code - low < list.Length) toUnicode[code] = Text(list[code - low]);
                        }
                        else
                        {
                            var first = Text(list[0]);
                            toUnicode[code] = first[..^1] + (char)(first[^1] + code - low);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The codes of a string whose characters are its bytes: two bytes a code in a Type0 font,
        /// one otherwise.
        /// </summary>
        public IEnumerable<int> Codes(string bytes)
        {
            for (int i = 0; i < bytes.Length; i += TwoByte ? 2 : 1)
            {
                yield return TwoByte ? bytes[i] << 8 | (i + 1 < bytes.Length ? bytes[i + 1] : 0) : bytes[i];
            }
        }

        public string Unicode(int code)
            => toUnicode.TryGetValue(code, out var text) ? text
                : encoding != null ? encoding.GetString(new[] { (byte)code })
                : "";

        public double TextWidth(string text) => measure.MeasureText(text);

        public double Width(int code)
            => widths.TryGetValue(code, out double width) ? width
                : !double.IsNaN(defaultWidth) ? defaultWidth
                : measure.MeasureText(Unicode(code));
    }
}
