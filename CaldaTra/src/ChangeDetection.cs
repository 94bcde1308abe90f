/*
 * Compares two content snapshots and builds a DocumentDifference that holds only the pages where
 * something was added, removed or updated. Widgets, annotations and shapes each go through the
 * same keyed comparison. Items whose keys match on both sides count as updated when their JSON
 * differs. For shapes, each update is then turned into a removal of the old shape plus an addition
 * of the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldaTra;
using Newtonsoft.Json;
using static CaldaTra.ChangeCollections;

namespace ChangeDetection
{
    /// <summary>
    /// The difference between two contents, page by page. Items are equal when they serialise to
    /// the same JSON. Annotations and shapes are matched by UID; widgets, which have no ID, by name
    /// and their order among the widgets of that name.
    /// </summary>
    public static class ChangeDetection
    {
        public static DocumentDifference CalculateDifference(DocumentContent oldContent, DocumentContent newContent)
        {
            var difference = new DocumentDifference();
            // ToDictionary throws if two pages share a PageIndex, so each content must list every
            // page once.
            var oldPages = oldContent.Pages.ToDictionary(p => p.PageIndex);
            var newPages = newContent.Pages.ToDictionary(p => p.PageIndex);
            // A page present on only one side is compared with null, which Compare treats as an
            // empty list: all its items then count as added or as removed.
            foreach (int index in oldPages.Keys.Union(newPages.Keys).OrderBy(i => i))
            {
                oldPages.TryGetValue(index, out var oldPage);
                newPages.TryGetValue(index, out var newPage);
                var page = new DifferencePage
                {
                    PageIndex = index,
                    Widgets = Compare(oldPage?.Widgets, newPage?.Widgets, WidgetKeys),
                    Annotations = Compare(oldPage?.Annotations, newPage?.Annotations, items => items.Select(a => a.UID)),
                };
                var shapes = Compare(oldPage?.Shapes, newPage?.Shapes, items => items.Select(s => s.UID));
                // Shapes have no updates: a changed shape is removed and added again.
                page.Shapes = new GenericChanges<BaseShape>
                {
                    Added = shapes.Added.Concat(shapes.Updated).ToList(),
                    Removed = shapes.Removed.Concat(shapes.Updated.Select(s => oldPage.Shapes.Added.First(o => o.UID == s.UID))).ToList()
                };
                // A one-page difference is built only so that IsEmpty can say whether this page
                // holds any change at all.
                if (!new DocumentDifference { Pages = { page } }.IsEmpty())
                {
                    difference.Pages.Add(page);
                }
            }
            return difference;
        }

        /// <summary>
        /// Widgets named A, B, A get the keys A#0, B#0 and A#1, so two widgets of the same name are
        /// told apart by their order.
        /// </summary>
        private static IEnumerable<string> WidgetKeys(IList<BaseWidget> widgets)
            => widgets.Select((w, i) => w.Name + "#" + widgets.Take(i).Count(o => o.Name == w.Name));

        private static GenericChangesWithUpdates<T> Compare<T>(GenericAdditions<T> oldItems, GenericAdditions<T> newItems, Func<IList<T>, IEnumerable<string>> keys)
        {
            var oldList = oldItems?.Added ?? new List<T>();
            var newList = newItems?.Added ?? new List<T>();
            // When several items share a key, only the first is kept and the rest are ignored in
            // every list.
            var oldByKey = keys(oldList).Zip(oldList).GroupBy(p => p.First).ToDictionary(g => g.Key, g => g.First().Second);
            var newByKey = keys(newList).Zip(newList).GroupBy(p => p.First).ToDictionary(g => g.Key, g => g.First().Second);
            return new GenericChangesWithUpdates<T>
            {
                Added = newByKey.Where(p => !oldByKey.ContainsKey(p.Key)).Select(p => p.Value).ToList(),
                Removed = oldByKey.Where(p => !newByKey.ContainsKey(p.Key)).Select(p => p.Value).ToList(),
                Updated = newByKey.Where(p => oldByKey.TryGetValue(p.Key, out var old) && JsonConvert.SerializeObject(old) != JsonConvert.SerializeObject(p.Value)).Select(p => p.Value).ToList()
            };
        }
    }
}
