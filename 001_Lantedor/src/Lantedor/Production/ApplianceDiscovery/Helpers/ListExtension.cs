/*
 * Extension methods that reorder an IList in place by a key, either ascending or descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Production.ApplianceDiscovery.Helpers
{
    public static class ListExtension
    {
        public enum SortDirection
        {
            Ascending,
            Descending
        }

        public static void Sort<TSource, TKey>(this IList<TSource> source, Func<TSource, TKey> keySelector, SortDirection direction)
        {
            // ToList is needed because OrderBy is lazy and reads source, so clearing first would
            // leave nothing to enumerate. OrderBy is stable, so equal keys keep their order; for
            // example, keys 3,1,2 become 1,2,3.
            var result = direction == SortDirection.Ascending ? source.OrderBy(keySelector).ToList() : source.OrderByDescending(keySelector).ToList();
            source.Clear();
            foreach (var item in result)
                source.Add(item);
        }

        /// <summary>
        /// Sort ascending by default.
        /// </summary>
        public static void Sort<TSource, TValue>(this IList<TSource> source, Func<TSource, TValue> selector)
        {
            var result = source.OrderBy(selector).ToList();
            source.Clear();
            foreach (var item in result)
                source.Add(item);
        }
    }
}
