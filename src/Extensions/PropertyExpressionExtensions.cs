/*
 * Sets and reads properties through object-typed delegates that are compiled once per PropertyInfo
 * from expression trees and cached process-wide, so later calls skip reflection. The compiled
 * setter and the reflection-based SetInstanceValue(object) apply the same rules. Null clears
 * reference and Nullable properties and is ignored for other value types. An assignable value is
 * stored as is, and anything else goes through Convert.ChangeType, with enums parsed from strings
 * case-insensitively or converted from their numeric value. The generic SetInstanceValue adds a
 * JSON round-trip as a last resort.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Quill.Foundation.Common.Extensions;

public static class PropertyExpressionExtensions
{
    /// <summary>
    /// Shared across threads; under contention GetOrAdd may build a delegate more than once, but
    /// only one is stored and every caller gets that one.
    /// </summary>
    private static readonly ConcurrentDictionary<PropertyInfo, Func<object, object>> _getterPairs = new();

    private static readonly ConcurrentDictionary<PropertyInfo, Action<object, object>> _setterPairs = new();

    public static Func<object, object> GetCachedGetter(this PropertyInfo property)
    {
        // Checked before the cache lookup, so a write-only property fails here with its name
        // rather than while the getter expression is built.
        if (!property.CanRead)
        {
            throw new InvalidOperationException($"Property {property.Name} cannot be read");
        }

        return _getterPairs.GetOrAdd(property, x => property.CreateGetter());
    }

    public static Action<object, object> GetCachedSetter(this PropertyInfo property)
    {
        if (!property.CanWrite)
        {
            throw new InvalidOperationException($"Property {property.Name} cannot be written");
        }

        // Built once per property; later calls return the same compiled delegate.
        return _setterPairs.GetOrAdd(property, x => property.CreateSetter());
    }

    public static void SetInstanceValue<TValue>(this PropertyInfo property, object instance, TValue value, bool conversionForced)
    {
        var action = property.GetCachedSetter();

        try
        {
            // The compiled setter already handles null, enums and IConvertible values, so the
            // catch is reached only when that conversion or the property's own setter throws.
            action(instance, value!);
        }
        catch
        {
            if (conversionForced)
            {
                try
                {
                    // Converts through JSON text when the object has the right shape but no
                    // IConvertible path, e.g. a List<int> holding 1 and 2 becomes "[1,2]" and then
                    // an int[] for an int[] property.
                    var targetValue = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value), property.PropertyType)!;
                    action(instance, targetValue);
                    return;
                }
                catch
                {
                }
            }
            // Rethrows the setter's first exception, not the JSON one, which the empty catch above
            // discards.
            throw;
        }
    }

    /// <summary>
    /// Reflection-based counterpart of the compiled setter, applying the same branch order without
    /// caching anything.
    /// </summary>
    public static void SetInstanceValue(this PropertyInfo property, object instance, object value)
    {
        var targetType = property.PropertyType;
        var valueType = Nullable.GetUnderlyingType(targetType);
        if (value == null)
        {
            // For a non-nullable value type such as int, a null value leaves the property
            // unchanged instead of failing.
            if (!targetType.IsValueType || valueType != null)
            {
                property.SetValue(instance, null);
            }
            return;
        }

        var fromType = value.GetType();
        if (fromType == targetType || targetType.IsAssignableFrom(fromType))
        {
            property.SetValue(instance, value);
        }
        else
        {
            // Nullable non-enum targets convert to the underlying type, e.g. "5" into an int?
            // property becomes ChangeType("5", int) = 5, which SetValue accepts for int?.
            if (valueType != null && !valueType.IsEnum)
            {
                property.SetValue(instance, Convert.ChangeType(value, valueType));
                return;
            }

            var finalType = valueType ?? targetType;
            if (finalType.IsEnum)
            {
                // Strings are parsed by name ignoring case; other values are first converted to
                // the enum's underlying type, e.g. 2L for an int-based enum becomes 2 and then
                // that enum member.
                if (value is string name) property.SetValue(instance, Enum.Parse(finalType, name, true));
                else property.SetValue(instance, Enum.ToObject(finalType, Convert.ChangeType(value, finalType.GetEnumUnderlyingType())));
            }
            else
            {
                // Plain conversion, e.g. "3.5" into a double property gives 3.5; non-IConvertible
                // values throw here.
                property.SetValue(instance, Convert.ChangeType(value, finalType));
            }
        }
    }

    private static Func<object, object> CreateGetter(this PropertyInfo property)
    {
        var instanceParam = Expression.Parameter(typeof(object), "x");
        // Builds x => (object)((DeclaringType)x).Property; the outer conversion boxes value-type
        // results.
        var block = Expression.Block(Expression.Convert(Expression.Property(Expression.Convert(instanceParam, property.DeclaringType!), property), typeof(object)));
        var lambda = Expression.Lambda<Func<object, object>>(block, instanceParam);
        return lambda.Compile();
    }

    private static Action<object, object> CreateSetter(this PropertyInfo property)
    {
        // The true argument also returns a non-public setter, so properties with a private set can
        // be written.
        var method = property.GetSetMethod(true)!;
        var instanceParam = Expression.Parameter(typeof(object), "instance");
        var valueParam = Expression.Parameter(typeof(object), "value");

        //(TargetType)instance
        var instance = Expression.Convert(instanceParam, property.DeclaringType!);

        // Every branch ends by jumping to this label, placed last, so the first branch that runs
        // acts like an early return.
        var label = Expression.Label();
        var jump = Expression.Goto(label);
        var statements = new List<Expression>();

        var targetType = property.PropertyType;
        var valueType = Nullable.GetUnderlyingType(targetType);
        var finalType = valueType ?? targetType;

        var targetTypeConstant = Expression.Constant(targetType, typeof(Type));
        //value.GetType()
        var fromType = Expression.Call(valueParam, nameof(GetType), null);

        //((TargetType)instance).TargetPropertySetter((TargetType)value)
        var assignment = Expression.Call(instance, method, Expression.Convert(valueParam, targetType));

        // Used only in the final fallback branch: Convert.ChangeType(value, finalType) followed by
        // an unboxing cast.
        var converter = CreateConvertExpression(valueParam, finalType);
        converter = valueType == null ? converter : Expression.Convert(converter, targetType);

        //if (value == null)
        //goto label
        var ifValueNull = Expression.Equal(valueParam, Expression.Constant(null, typeof(object)));
        // Chosen when the expression is built: reference and Nullable properties receive a typed
        // null, while other value types just skip the assignment.
        if (!targetType.IsValueType || valueType != null)
        {
            var setNull = Expression.Call(instance, method, Expression.Constant(null, targetType));
            statements.Add(Expression.IfThen(ifValueNull, Expression.Block(setNull, jump)));
        }
        else
        {
            statements.Add(Expression.IfThen(ifValueNull, Expression.Block(jump)));
        }

        //if (value.GetType() == targetType || targetType.IsAssignableFrom(value.GetType()))
        statements.Add(
            Expression.IfThen(
                Expression.OrElse(Expression.Equal(fromType, targetTypeConstant),
                                           Expression.Call(targetTypeConstant, nameof(Type.IsAssignableFrom), null, fromType)),
                Expression.Block(assignment, jump)));

        // Example: "5" for an int? property runs ChangeType("5", typeof(int)), unboxes to 5 and
        // lifts it to int?.
        if (valueType != null && !valueType.IsEnum)
        {
            statements.Add(
                Expression.Block(
                    Expression.Call(instance, method, Expression.Convert(
                                                    CreateConvertExpression(valueParam, valueType),
                                                    targetType)),
                    jump));
        }
        else if (finalType.IsEnum)
        {
            // If the value is a string, the generic Enum.Parse is called with ignoreCase true and
            // the block jumps out; otherwise it falls through to the numeric path below.
            var strVal = Expression.Variable(typeof(string), "strVal");
            var enumAssign =
                Expression.Block(new[] { strVal },
                    Expression.Assign(strVal, Expression.TypeAs(valueParam, typeof(string))),
                    Expression.IfThen(Expression.NotEqual(strVal, Expression.Constant(null)),
                        Expression.Block(
                            Expression.Call(instance, method,
                                Expression.Convert(
                                    Expression.Call(typeof(Enum), nameof(Enum.Parse), new[] { finalType }, strVal, Expression.Constant(true)),
                                    targetType)),
                            jump)
                    ));

            // Numeric path: 1L for an int-based enum becomes ChangeType(1L, int) = 1, then a cast
            // to the enum and, for a Nullable enum, to its Nullable type.
            var expression = Expression.Call(instance, method,
                Expression.Convert(
                    Expression.Convert(CreateConvertExpression(valueParam, finalType.GetEnumUnderlyingType()), finalType),
                targetType));

            statements.Add(Expression.Block(enumAssign, expression, jump));
        }
        else
        {
            // Other types, e.g. "42" into a long property becomes 42L.
            statements.Add(
              Expression.Block(
                  Expression.Call(instance, method, converter),
                  jump));
        }

        // The label closes the block so that all jumps land here and the lambda returns.
        var block = Expression.Block(statements.Concat(new[] { Expression.Label(label) }));
        var lambda = Expression.Lambda<Action<object, object>>(block, instanceParam, valueParam);
        return lambda.Compile();
    }

    /// <summary>
    /// Convert.ChangeType returns object, so the outer cast unboxes or downcasts it to the
    /// requested type.
    /// </summary>
    private static UnaryExpression CreateConvertExpression(ParameterExpression valueParam, Type targetType)
    {
        return Expression.Convert(Expression.Call(
                        typeof(Convert),
                        nameof(Convert.ChangeType),
                        null,
                        valueParam, Expression.Constant(targetType)), targetType);
    }
}
