using System.Diagnostics.CodeAnalysis;

namespace System.Linq;

/// <summary>
///     Extension methods for <see cref="IEnumerable{T}" />.
/// </summary>
public static class IEnumerableExtensions
{
    public static string Join<T>(this IEnumerable<T> source, char separator) => string.Join(separator, source);

    public static string Join<T>(this IEnumerable<T> source, string separator) => string.Join(separator, source);

    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }

    /// <summary>
    ///     Filters a sequence of values if a condition is met; when it is not, the source is returned unchanged.
    /// </summary>
    public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
    {
        return condition ? source.Where(predicate) : source;
    }

    /// <summary>
    ///     A null or empty sequence is empty.
    /// </summary>
    public static bool IsEmpty<T>([NotNullWhen(false)] this IEnumerable<T>? source)
    {
        return source == null || !source.Any();
    }
}
