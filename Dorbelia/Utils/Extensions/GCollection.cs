/*
 * Small list helpers: element access that falls back to a default when the index is out of range,
 * and key lookup in SPSetup lists.
 */
using Dorbelia.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorbelia.Utils.Extensions
{
    public static class GCollection
    {
        public static T ElementAtOrDefault<T>(this IList<T> list, int index, T @default)
        {
            if (index < 0 || index >= list.Count)
            {
                return @default;
            }
            else
            {
                return list[index];
            }
        }

        public static T ElementAtOrFirst<T>(this IList<T> list, int index)
        {
            // list.First() is evaluated before the index is checked, so an empty list throws.
            return ElementAtOrDefault(list, index, list.First());
        }

        public static string GetValue(this List<SPSetup> list, string key)
        {
            // The first entry with a matching Key wins; no match gives null.
            var val = list.FirstOrDefault(c => c.Key == key)?.Value;
            return val;
        }
    }
}
