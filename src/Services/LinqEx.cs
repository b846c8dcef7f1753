/*
 * Adds a DistinctBy extension that lazily yields the first element for each key and skips any
 * later element with the same key.
 */
using System;
using System.Collections.Generic;

namespace PrilaRo.Mes.DBMServer.Services
{
    public static class LinqEx
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                // HashSet.Add returns false for a key already seen, using the key type's default
                // equality.
                if (seenKeys.Add(keySelector.Invoke(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
