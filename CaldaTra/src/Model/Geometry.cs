using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CaldaTra
{
    /// <summary>
    /// A point in viewer coordinates: y grows downwards from the top of the page.
    /// </summary>
    public record struct Position
    {
        public Position(double x, double y)
        {
            X = (float)x;
            Y = (float)y;
        }

        [JsonProperty("x")]
        public float X { get; set; }

        [JsonProperty("y")]
        public float Y { get; set; }
    }

    public record struct Dimensions
    {
        [JsonConstructor]
        public Dimensions(double width, double height)
        {
            Width = (float)width;
            Height = (float)height;
        }

        [JsonProperty("width")]
        public float Width { get; }

        [JsonProperty("height")]
        public float Height { get; }
    }

    /// <summary>
    /// The viewer's 2D matrix: a point (x, y) goes to (ScaleX x + SkewX y + TranslateX,
    /// SkewY x + ScaleY y + TranslateY). A new one is the identity.
    /// </summary>
    public record TwoDTransformation
    {
        [JsonProperty("scaleX")]
        public float ScaleX { get; set; } = 1;

        [JsonProperty("scaleY")]
        public float ScaleY { get; set; } = 1;

        [JsonProperty("skewX")]
        public float SkewX { get; set; }

        [JsonProperty("skewY")]
        public float SkewY { get; set; }

        [JsonProperty("translateX")]
        public float TranslateX { get; set; }

        [JsonProperty("translateY")]
        public float TranslateY { get; set; }
    }

    /// <summary>
    /// A list that equals another list holding equal elements in the same order, so records
    /// holding lists compare by content.
    /// </summary>
    public class ValueBasedEqualityList<T> : List<T>
    {
        public ValueBasedEqualityList() { }

        public ValueBasedEqualityList(IEnumerable<T> items) : base(items) { }

        public static implicit operator ValueBasedEqualityList<T>(T[] items) => new(items);

        public override bool Equals(object obj)
            => obj is ValueBasedEqualityList<T> other && this.SequenceEqual(other);

        public override int GetHashCode()
            => this.Aggregate(Count, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
    }
}
