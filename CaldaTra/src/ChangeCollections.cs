/*
 * Defines the JSON shape of a document change. On each page, widgets and annotations carry added,
 * removed and updated lists, while shapes carry only added and removed; these lists build up
 * through a chain of generic subclasses. IsEmpty walks the pages and stops at the first page that
 * has any non-empty list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CaldaTra
{
    public static class ChangeCollections
    {
        public class GenericAdditions<BaseType>
        {
            [JsonProperty("added")]
            public IList<BaseType> Added { get; set; }
        }

        /// <summary>
        /// Through inheritance, each level adds one JSON key, so GenericChangesWithUpdates
        /// serializes "added", "removed" and "updated" together.
        /// </summary>
        public class GenericChanges<BaseType> : GenericAdditions<BaseType>
        {
            [JsonProperty("removed")]
            public IList<BaseType> Removed { get; set; }
        }

        public class GenericChangesWithUpdates<BaseType> : GenericChanges<BaseType>
        {
            [JsonProperty("updated")]
            public IList<BaseType> Updated { get; set; }
        }

        public class DifferencePage : PageBase
        {
            [JsonProperty("widgets")]
            public GenericChangesWithUpdates<BaseWidget> Widgets { get; set; }

            [JsonProperty("shapes")]
            public GenericChanges<BaseShape> Shapes { get; set; }

            [JsonProperty("annotations")]
            public GenericChangesWithUpdates<BaseAnnotation> Annotations { get; set; }
        }

        public class DocumentDifference
        {
            [JsonProperty("pages")]
            public IList<DifferencePage> Pages { get; set; } = new List<DifferencePage>();

            /// <summary>
            /// Requires each page's Widgets, Shapes and Annotations, and each of their lists, to be
            /// non-null, since none is checked. For example, two pages where only the second has
            /// one updated annotation return false.
            /// </summary>
            public bool IsEmpty()
            {
                bool empty = true;

                foreach (var page in Pages)
                {
                    if (!IsEmptyWithUpdates(page.Widgets) || !IsEmpty(page.Shapes) || !IsEmptyWithUpdates(page.Annotations))
                    {
                        empty = false;
                        break;
                    }
                }

                return empty;
            }

            internal static bool IsEmpty<BaseType>(GenericChanges<BaseType> changes)
            {
                return changes.Added.Count == 0 && changes.Removed.Count == 0;
            }

            internal static bool IsEmptyWithUpdates<BaseType>(GenericChangesWithUpdates<BaseType> changes)
            {
                // Short-circuits: Updated is read only when Added and Removed are both empty.
                return IsEmpty(changes) && changes.Updated.Count == 0;
            }
        }
    }
}
