/*
 * Reflection helpers that read display and description metadata and inspect type hierarchies. The
 * display-name lookup for a lambda path splits the expression's text into member names and walks
 * the declared property types one name at a time. The generic-type helpers share one search,
 * GetImplementedRawGenericType, which checks the type itself and then either its interfaces or its
 * base classes, depending on whether the open generic type is an interface. The argument and
 * element-type helpers build on that search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Quill.Foundation.Common.Extensions;

/// <summary>
/// 类型扩展
/// </summary>
public static class TypeExtensions
{
    /// <summary>
    /// 获取属性描述
    /// </summary>
    /// <param name="type">类型</param>
    /// <param name="propertyName">属性名</param>
    public static string? GetDescription(this Type type, string propertyName)
    {
        // Returns null both when the property does not exist and when it has no
        // DescriptionAttribute.
        return type.GetProperty(propertyName)?.GetDescription();
    }

    /// <summary>
    /// 获取属性描述
    /// </summary>
    /// <param name="member">成员信息</param>
    public static string? GetDescription(this MemberInfo member)
    {
        return member.GetCustomAttribute<DescriptionAttribute>()?.Description;
    }

    /// <summary>
    /// 获取类型显示名称
    /// </summary>
    /// <param name="type">类型</param>
    public static string? GetDisplayName(this Type type)
    {
        // Null when the type has no DisplayAttribute or the attribute sets no Name.
        return type.GetCustomAttribute<DisplayAttribute>()?.Name;
    }

    /// <summary>
    /// 获取属性显示名称
    /// </summary>
    /// <param name="type">类型</param>
    /// <param name="propteryName">属性名</param>
    public static string? GetDisplayName(this Type type, string propteryName)
    {
        // Case-sensitive match that takes the first public property with the name rather than
        // failing when several share it.
        return type.GetProperties().FirstOrDefault(x => string.Equals(x.Name, propteryName))?.GetCustomAttribute<DisplayAttribute>()?.Name;
    }

    /// <summary>
    /// 获取实体的显示名称
    /// </summary>
    /// <param name="source">指定实体</param>
    public static string? GetDisplayName(this object? source)
    {
        if (source == null) return null;
        // Uses the runtime type of the object, so a derived instance reports the derived type's
        // attribute.
        return source.GetType().GetDisplayName();
    }

    /// <summary>
    /// 获取实体属性的显示名称
    /// </summary>
    /// <param name="source">指定实体</param>
    /// <param name="propteryName">属性名</param>
    public static string? GetDisplayName(this object? source, string propteryName)
    {
        if (source == null) return null;
        return source.GetType().GetDisplayName(propteryName);
    }

    /// <summary>
    /// 获取实体属性的显示名称
    /// </summary>
    /// <typeparam name="TSource">实体类型</typeparam>
    /// <typeparam name="TProperty">属性类型</typeparam>
    /// <param name="source">指定实体</param>
    /// <param name="predicate">属性路径</param>
    public static string? GetDisplayName<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> predicate)
    {
        // The runtime type is used here too, so the walk starts from the object's actual class.
        var type = source?.GetType() ?? throw new ArgumentNullException(nameof(source));
        // Relies on the expression's text, e.g. x => x.Order.Customer.Name gives
        // "x.Order.Customer.Name" and the parts x, Order, Customer, Name; method calls, indexers
        // and boxing conversions, which print as Convert(...), contain brackets and are rejected.
        var expressionInfo = predicate.Body.ToString();
        var propertyNames = expressionInfo.Split('.').ToList();
        if (propertyNames.Any(x => x.Contains('(') || x.Contains(')') || x.Contains('[') || x.Contains(']')))
            throw new InvalidOperationException($"The display name get method does not support the expression '{expressionInfo}'");

        // A path of just the parameter, such as x => x, asks for the display name of the entity
        // type itself.
        if (propertyNames.Count == 1)
        {
            return type.GetDisplayName();
        }

        // Drops the parameter name so that only property names remain.
        propertyNames.RemoveAt(0);

        return RecurseGetDisplayName(type, propertyNames);
    }

    /// <summary>
    /// Consumes the list while it walks. For Order with Customer, Name: Customer is found and
    /// removed, the walk moves to its declared type, Name is found, the list empties and Name's
    /// DisplayAttribute is read. Any missing segment yields null.
    /// </summary>
    private static string? RecurseGetDisplayName(Type type, List<string> propertyNames)
    {
        var prop = type.GetProperty(propertyNames[0]);
        if (prop == null) return null;

        propertyNames.RemoveAt(0);
        if (propertyNames.Count > 0)
        {
            return RecurseGetDisplayName(prop.PropertyType, propertyNames);
        }

        return prop.GetCustomAttribute<DisplayAttribute>()?.Name;
    }

    /// <summary>
    /// 获取类型继承祖先类型集合
    /// </summary>
    /// <param name="type">类型</param>
    public static List<Type> GetBaseTypes(this Type type)
    {
        // Ordered from nearest ancestor outward, excluding the type itself and object, e.g. C : B
        // : A gives [B, A], a struct gives [ValueType], and interfaces give an empty list.
        return RecurseGetBaseTypes(type, new List<Type>());
    }

    private static List<Type> RecurseGetBaseTypes(Type type, List<Type> collection)
    {
        if (type.BaseType != null && type.BaseType != typeof(object))
        {
            collection.Add(type.BaseType);
            RecurseGetBaseTypes(type.BaseType, collection);
        }

        return collection;
    }

    /// <summary>
    /// 判断是不是数字类型(包括可空数字类型)
    /// </summary>
    /// <param name="type">类型</param>
    /// <param name="nullable">是否包含可空数字类型</param>
    public static bool IsNumeric(this Type type, bool nullable = false)
    {
        // Without the flag, int? has TypeCode.Object and is not numeric. The SByte-to-Decimal
        // range covers the eleven integer and floating types and excludes Char, Boolean and
        // DateTime; enums report their underlying code and count as numeric.
        var targetType = nullable ? Nullable.GetUnderlyingType(type) ?? type : type;
        var typeCode = Type.GetTypeCode(targetType);
        return typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal;
    }

    /// <summary>
    /// 是否是可空类型
    /// </summary>
    /// <param name="type">类型</param>
    public static bool IsNullable(this Type type)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
    }

    /// <summary>
    /// 是否是可空类型
    /// </summary>
    /// <param name="type">类型</param>
    /// <param name="predicate">断言</param>
    public static bool IsNullable(this Type type, Func<Type, bool> predicate)
    {
        var underlyingType = Nullable.GetUnderlyingType(type);
        // The predicate runs only for Nullable types, e.g. IsNullable(t => t.IsEnum) is true for
        // DayOfWeek? and false for DayOfWeek.
        return underlyingType != null && predicate(underlyingType);
    }

    /// <summary>
    /// 是否是可空类型
    /// </summary>
    /// <param name="type">类型</param>
    /// <param name="argumentType">泛型类型型</param>
    public static bool IsNullable(this Type type, Type argumentType)
    {
        // Requires an exact underlying type: int? with typeof(int) is true, with typeof(long)
        // false.
        return Nullable.GetUnderlyingType(type) == argumentType;
    }

    /// <summary>
    /// 是否已实现泛型类型
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="genericType">泛型类型</param>
    public static bool IsImplementedRawGeneric([NotNullWhen(true)] this Type? sourceType, [NotNullWhen(true)] Type? genericType)
    {
        return sourceType.GetImplementedRawGenericType(genericType) != null;
    }

    /// <summary>
    /// 获取实现的泛型类型参数
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="genericType">泛型类型</param>
    public static Type[] GetImplementedRawGenericArguments(this Type sourceType, Type? genericType)
    {
        // Empty array, never null, when no matching implementation exists.
        return sourceType.GetImplementedRawGenericType(genericType)?.GetGenericArguments() ?? Array.Empty<Type>();
    }

    /// <summary>
    /// 获取实现的泛型类型
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="genericType">泛型类型</param>
    public static Type? GetImplementedRawGenericType(this Type? sourceType, Type? genericType)
    {
        if (sourceType != null && genericType != null)
        {
            // The type itself matches when it is a construction of the open type of the same kind,
            // e.g. List<int> against List<> or IEnumerable<int> against IEnumerable<>.
            if ((sourceType.IsGenericType && sourceType.IsInterface == genericType.IsInterface) &&
                sourceType.GetGenericTypeDefinition() == genericType)
                return sourceType;

            if (genericType.IsInterface)
            {
                // Returns the first match in GetInterfaces order, so a type implementing
                // IEnumerable<A> and IEnumerable<B> yields whichever comes first there.
                foreach (var interfaceType in sourceType.GetInterfaces())
                {
                    if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == genericType)
                    {
                        return interfaceType;
                    }
                }
            }
            else
            {
                // Walks base classes up to object, e.g. a class deriving from List<string>
                // searched for List<> returns List<string>.
                var currentType = sourceType.BaseType;

                while (currentType != null && currentType != typeof(object))
                {
                    if (currentType.IsGenericType && currentType.GetGenericTypeDefinition() == genericType)
                    {
                        return currentType;
                    }

                    currentType = currentType.BaseType;
                }
            }
        }

        // Also reached when either argument is null.
        return null;
    }

    /// <summary>
    /// 获取继承的迭代类型
    /// </summary>
    /// <param name="type">类型</param>
    public static Type? GetEnumerableElementType(this Type type)
    {
        // String implements IEnumerable<char> but is excluded so that it is treated as a single
        // value.
        if (type == typeof(string)) return null;

        // Arrays answer directly, e.g. int[] and int[,] both give int.
        if (type.IsArray)
            return type.GetElementType();

        // Otherwise the IEnumerable<T> argument is used, e.g. Dictionary<string,int> gives
        // KeyValuePair<string,int>; a type that implements only non-generic IEnumerable gives
        // null.
        return type.GetImplementedRawGenericArguments(typeof(IEnumerable<>))
                   .FirstOrDefault();
    }
}
