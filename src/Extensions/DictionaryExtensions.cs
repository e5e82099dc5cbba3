/*
 * Builds dictionaries whose keys are added in ordinal order. It also serializes dictionaries as
 * key=value pairs joined by a separator, either sorted ascending or descending by key or left in
 * enumeration order.
 */
namespace Quill.Foundation.Common.Extensions;

public static class DictionaryExtensions
{
    /// <summary>
    /// Order by ASCII CODE
    /// </summary>
    public static Dictionary<string, TElement> ToAsciiDictionary<TSource, TElement>(this IEnumerable<TSource> source, Func<TSource, string> keySelector, Func<TSource, TElement> elementSelector)
    {
        Dictionary<string, TElement> tempPairs = new();
        foreach (var info in source)
        {
            var key = keySelector.Invoke(info);
            var value = elementSelector.Invoke(info);
            // When two items give the same key, the later value wins.
            tempPairs[key] = value;
        }
        var sortedKeys = tempPairs.Keys.ToArray();
        // Ordinal order compares character codes, so "B" sorts before "a".
        Array.Sort(sortedKeys, string.CompareOrdinal);
        return sortedKeys.ToDictionary(x => x, x => tempPairs[x]);
    }

    /// <summary>
    /// OrderBy uses the default comparer for TKey, which for strings is culture-aware, unlike the
    /// ordinal sort in ToAsciiDictionary. For example, {b=2, a=1} with '&amp;' gives "a=1&amp;b=2".
    /// Options other than Aes and Desc keep the dictionary's own enumeration order.
    /// </summary>
    public static string Join<TKey, TValue>(this IDictionary<TKey, TValue> pairs, char separator = '&', SortOptions options = SortOptions.Aes)
    {
        return options switch
        {
            SortOptions.Aes => pairs.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}").Join(separator),
            SortOptions.Desc => pairs.OrderByDescending(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}").Join(separator),
            _ => pairs.Select(kv => $"{kv.Key}={kv.Value}").Join(separator),
        };
    }

    /// <summary>
    /// Behaves the same as the char overload but joins with a string separator.
    /// </summary>
    public static string Join<TKey, TValue>(this IDictionary<TKey, TValue> pairs, string separator, SortOptions options = SortOptions.Aes)
    {
        return options switch
        {
            SortOptions.Aes => pairs.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}").Join(separator),
            SortOptions.Desc => pairs.OrderByDescending(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}").Join(separator),
            _ => pairs.Select(kv => $"{kv.Key}={kv.Value}").Join(separator),
        };
    }
}
