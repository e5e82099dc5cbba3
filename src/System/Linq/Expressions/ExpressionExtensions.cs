namespace System.Linq.Expressions;

/// <summary>
///     Extensions of <see cref="Expression"/>.
/// </summary>
public static class ExpressionExtensions
{
    /// <summary>
    ///     Compose two expressions.
    /// </summary>
    /// <typeparam name="T">An object type.</typeparam>
    /// <param name="source">An <see cref="Expression{T}"/>.</param>
    /// <param name="target">Another <see cref="Expression{TDelegate}"/> instance.</param>
    /// <param name="merge">
    ///     A merge function.
    ///     <remarks>Can use <see langword="and"/>, <see langword="or"/> or others.</remarks>
    /// </param>
    /// <returns>The result <see cref="Expression{T}"/>.</returns>
    public static Expression<T> Compose<T>(this Expression<T> source, Expression<T> target,
                                           Func<Expression, Expression, Expression> merge)
    {
        // A null target leaves source unchanged, so callers can fold optional conditions without a
        // null check.
        if (target == null)
        {
            return source;
        }

        // Target parameters are matched to source parameters by position; both lambdas share T, so
        // their parameter counts agree.
        var map = source.Parameters.Select((parameter, i) => new
        {
            p1 = parameter,
            p2 = target.Parameters[i]
        }).ToDictionary(p => p.p2, p => p.p1);
        // Rewriting target's body onto source's parameters yields one lambda with a single set of
        // parameters, which query providers need.
        var targetInstance = ParameterRebinder.ReplaceParameters(map, target.Body);

        return Expression.Lambda<T>(merge(source.Body, targetInstance), source.Parameters);
    }

    private class ParameterRebinder : ExpressionVisitor
    {
        private readonly Dictionary<ParameterExpression, ParameterExpression> _map;

        private ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map)
        {
            // A null map leaves every node as it was.
            this._map = map ?? [];
        }

        public static Expression ReplaceParameters(
            Dictionary<ParameterExpression, ParameterExpression> map, Expression exp)
        {
            return new ParameterRebinder(map).Visit(exp);
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Only parameters listed in the map are swapped; other parameters, such as those of
            // nested lambdas, stay unchanged.
            if (_map.TryGetValue(node, out var valueParameter))
            {
                node = valueParameter;
            }

            return base.VisitParameter(node);
        }
    }
}
