/*
 * Yields each element of the source whose key has not been seen yet, so the first element for each
 * key wins and the original order is kept.
 */
using System;
using System.Collections.Generic;

namespace RENBETIX.TService.BusinessLayer
{
    public static class IEnumerableExtension
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            // Keys are compared with the default equality comparer for TKey, and the set grows by
            // one entry for each distinct key.
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            // Because this is an iterator, nothing runs until the result is enumerated, so a null
            // source fails on first enumeration rather than at the call.
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
