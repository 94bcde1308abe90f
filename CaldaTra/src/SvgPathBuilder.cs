using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CaldaTra;

namespace SvgPath
{
    /// <summary>
    /// Collects path commands and writes them as SVG path data, with a transformation applied to
    /// every point. Radii of arcs are scaled by the transformation's scale.
    /// </summary>
    public class SvgPathBuilder
    {
        private readonly List<(char Command, double[] Values)> commands = new();

        public void MoveTo(double x, double y) => commands.Add(('M', new[] { x, y }));

        public void LineTo(double x, double y) => commands.Add(('L', new[] { x, y }));

        public void Arc(double radiusX, double radiusY, bool largeArc, double x, double y)
            => commands.Add(('A', new[] { radiusX, radiusY, largeArc ? 1 : 0, x, y }));

        /// <summary>
        /// A rectangle from its corner (x, y), drawn as four lines so that skewing keeps its shape;
        /// the caller closes it.
        /// </summary>
        public void Rectangle(double x, double y, double width, double height)
        {
            MoveTo(x, y);
            LineTo(x + width, y);
            LineTo(x + width, y + height);
            LineTo(x, y + height);
        }

        public void BezierCurve(double x1, double y1, double x2, double y2, double x3, double y3)
            => commands.Add(('C', new[] { x1, y1, x2, y2, x3, y3 }));

        public void Close() => commands.Add(('Z', new double[0]));

        public void Clear() => commands.Clear();

        public string ToString(TwoDTransformation t)
        {
            var path = new StringBuilder();
            foreach (var (command, values) in commands)
            {
                IEnumerable<double> numbers = command == 'A'
                    ? new[] { values[0] * System.Math.Abs(t.ScaleX), values[1] * System.Math.Abs(t.ScaleY), 0, values[2], 0 }.Concat(Point(t, values[3], values[4]))
                    : Enumerable.Range(0, values.Length / 2).SelectMany(i => Point(t, values[2 * i], values[2 * i + 1]));
                path.Append(path.Length == 0 ? "" : " ").Append(command);
                foreach (double number in numbers)
                {
                    path.Append(' ').Append(number.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }
            return path.ToString();
        }

        private static double[] Point(TwoDTransformation t, double x, double y)
            => new double[] { t.ScaleX * x + t.SkewX * y + t.TranslateX, t.SkewY * x + t.ScaleY * y + t.TranslateY };
    }
}
