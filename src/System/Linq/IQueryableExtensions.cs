using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace
namespace System.Linq;

/// <summary>
///     Extension methods for <see cref="IQueryable{T}" />.
/// </summary>
public static class IQueryableExtensions
{
    /// <summary>
    ///     Filters a sequence of values if a condition is met based on a specified expression.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IQueryable{T}" /> to act on. </param>
    /// <param name="condition"> A boolean value. </param>
    /// <param name="predicate"> A function to test each element for a condition. </param>
    /// <returns> An <see cref="IQueryable{T}" /> that contains elements from the input sequence that match the condition. </returns>
    public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition,
                                           Expression<Func<T, bool>> predicate)
    {
        // When condition is false the query is returned unchanged, so the predicate is never added
        // to the expression tree.
        return condition
                   ? query.Where(predicate)
                   : query;
    }

    /// <summary>
    ///     Filters a sequence of values if a text is neither null, empty, nor consists only of white-space characters.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IQueryable{T}" /> to act on. </param>
    /// <param name="text"> A text value. </param>
    /// <param name="predicate"> A function to test each element for a condition. </param>
    /// <returns> An <see cref="IQueryable{T}" /> that contains elements from the input sequence that match the condition. </returns>
    public static IQueryable<T> WhereIfNotEmpty<T>(this IQueryable<T> query, string? text,
                                                   Expression<Func<T, bool>> predicate)
    {
        // Null, empty and whitespace-only text all skip the filter; any other text applies the
        // predicate as given, which does not itself receive the text.
        return query.WhereIf(!string.IsNullOrWhiteSpace(text), predicate);
    }

    /// <summary>
    ///     Sorts the elements of a sequence according to a specified sort order.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IQueryable{T}" /> to act on. </param>
    /// <param name="propertyName"> The specified properties name used to sort. </param>
    /// <param name="orderBy"> The specified sort order. Valid values are ASC and DESC. </param>
    /// <param name="comparer">An <see cref="IComparer{Object}"/> to compare keys.</param>
    /// <returns> An <see cref="IOrderedQueryable{T}" /> whose elements are sorted according to a specified sort order. </returns>
    public static IOrderedQueryable<T> SortedBy<T>(this IQueryable<T> query, string propertyName,
                                                   string orderBy = "desc", IComparer<object>? comparer = null)
    {
        // Only "asc" in any letter case gives ascending; every other value, including null or a
        // misspelling, sorts descending.
        var method = "asc".Equals(orderBy, StringComparison.OrdinalIgnoreCase) ? "OrderBy" : "OrderByDescending";

        // The returned ordering replaces any earlier one; use ThenBy or ThenByDescending to add a
        // secondary key.
        return query.CallOrderedQueryable(method, propertyName, comparer);
    }

    /// <summary>
    ///     Sorts the elements of a sequence in ascending order according to a key.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IQueryable{T}" /> to act on. </param>
    /// <param name="propertyName"> The specified properties name used to sort. </param>
    /// <param name="comparer">An <see cref="IComparer{Object}"/> to compare keys.</param>
    /// <returns> An <see cref="IOrderedQueryable{T}" /> whose elements are sorted according to a key. </returns>
    public static IOrderedQueryable<T> OrderBy<T>(this IQueryable<T> query, string propertyName,
                                                  IComparer<object>? comparer = null)
    {
        // This overload takes the key as text, so a wrong name only fails when the expression is
        // built, not at compile time.
        return query.CallOrderedQueryable("OrderBy", propertyName, comparer);
    }

    /// <summary>
    ///     Sorts the elements of a sequence in descending order according to a key.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IQueryable{T}" /> to act on. </param>
    /// <param name="propertyName"> The specified properties name used to sort. </param>
    /// <param name="comparer">An <see cref="IComparer{Object}"/> to compare keys.</param>
    /// <returns> An <see cref="IOrderedQueryable{T}" /> whose elements are sorted descending according to a key. </returns>
    public static IOrderedQueryable<T> OrderByDescending<T>(this IQueryable<T> query, string propertyName,
                                                            IComparer<object>? comparer = null)
    {
        return query.CallOrderedQueryable("OrderByDescending", propertyName, comparer);
    }

    /// <summary>
    ///     Performs a subsequent ordering of the elements in a sequence in ascending order according to a key.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IOrderedQueryable{T}" /> to act on. </param>
    /// <param name="propertyName"> The specified properties name used to sort. </param>
    /// <param name="comparer">An <see cref="IComparer{Object}"/> to compare keys.</param>
    /// <returns> An <see cref="IOrderedQueryable{T}" /> whose elements are sorted according to a key. </returns>
    public static IOrderedQueryable<T> ThenBy<T>(this IOrderedQueryable<T> query, string propertyName,
                                                 IComparer<object>? comparer = null)
    {
        // ThenBy needs a query that is already ordered, which is why this extension takes
        // IOrderedQueryable.
        return query.CallOrderedQueryable("ThenBy", propertyName, comparer);
    }

    /// <summary>
    ///     Performs a subsequent ordering of the elements in a sequence in descending order according to a key.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IOrderedQueryable{T}" /> to act on. </param>
    /// <param name="propertyName"> The specified properties name used to sort. </param>
    /// <param name="comparer">An <see cref="IComparer{Object}"/> to compare keys.</param>
    /// <returns> An <see cref="IOrderedQueryable{T}" /> whose elements are sorted descending according to a key. </returns>
    public static IOrderedQueryable<T> ThenByDescending<T>(this IOrderedQueryable<T> query, string propertyName,
                                                           IComparer<object>? comparer = null)
    {
        return query.CallOrderedQueryable("ThenByDescending", propertyName, comparer);
    }

    /// <summary>
    ///     Generate a new ordered Method Call Expression by calling methods of Queryable.
    /// </summary>
    /// <typeparam name="T"> An object type. </typeparam>
    /// <param name="query"> This <see cref="IQueryable{T}" /> to act on. </param>
    /// <param name="methodName"> Queryable method name. </param>
    /// <param name="propertyName"> The specified properties name used to Call Method by Queryable. </param>
    /// <param name="comparer">An <see cref="IComparer{Object}"/> to compare keys.</param>
    /// <returns> An <see cref="IOrderedQueryable{T}" /> produced by the called Queryable method. </returns>
    public static IOrderedQueryable<T> CallOrderedQueryable<T>(this IQueryable<T> query, string methodName,
                                                               string propertyName, IComparer<object>? comparer = null)
    {
        // The lambda parameter name "x" has no effect on the result; only the parameter object
        // itself binds the body.
        var param = Expression.Parameter(typeof(T), "x");

        // A dotted path walks nested members, e.g. "Customer.Address.City" becomes
        // x.Customer.Address.City; an unknown member name throws ArgumentException here.
        var body = propertyName.Split('.')
                               .Aggregate((Expression) param, Expression.PropertyOrField);

        // The comparer is embedded as a constant, so the Queryable overload with an IComparer
        // parameter is chosen; that overload expects IComparer of the key type, so a comparer over
        // object only fits when the key type is object. Query providers that translate to SQL
        // usually cannot translate a comparer.
        return comparer != null
                   ? (IOrderedQueryable<T>) query.Provider.CreateQuery(
                         Expression.Call(typeof(Queryable), methodName, new[]
                         {
                             typeof(T), body.Type
                         }, query.Expression, Expression.Lambda(body, param), Expression.Constant(comparer)))
                   : (IOrderedQueryable<T>) query.Provider.CreateQuery(
                         Expression.Call(typeof(Queryable), methodName, new[]
                         {
                             typeof(T), body.Type
                         }, query.Expression, Expression.Lambda(body, param)));
    }
}
