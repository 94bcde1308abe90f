using System.Collections.Generic;
using Newtonsoft.Json;
using static CaldaTra.ChangeCollections;

namespace CaldaTra
{
    public class DocumentContent
    {
        [JsonProperty("pages")]
        public IList<ContentPage> Pages { get; set; } = new List<ContentPage>();
    }

    public class PageBase
    {
        [JsonProperty("pageIndex")]
        public int PageIndex { get; set; }
    }

    /// <summary>
    /// Everything on one page, in viewer units: widgets, shapes and annotations.
    /// </summary>
    public class ContentPage : PageBase
    {
        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }

        [JsonProperty("widgets")]
        public GenericAdditions<BaseWidget> Widgets { get; set; }

        [JsonProperty("shapes")]
        public GenericAdditions<BaseShape> Shapes { get; set; }

        [JsonProperty("annotations")]
        public GenericAdditions<BaseAnnotation> Annotations { get; set; }
    }

    internal static class ModelType
    {
        /// <summary>
        /// The kind the viewer reads from "type": the class name without its suffix, first letter
        /// lower case, so TextMarkupAnnotation gives "textMarkup".
        /// </summary>
        public static string Of(object item, string suffix)
        {
            string name = item.GetType().Name;
            if (name.EndsWith(suffix) && name.Length > suffix.Length)
            {
                name = name.Substring(0, name.Length - suffix.Length);
            }
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
