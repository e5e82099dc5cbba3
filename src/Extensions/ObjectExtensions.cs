/*
 * Reflection helpers for converting values between types, reading and writing properties, copying
 * like-named properties between objects, and mapping empty or default values to null. ConvertType
 * picks one conversion path in a fixed order: identical types, nullable non-enum targets, enums,
 * numeric pairs, assignable types, and finally Convert.ChangeType. Property reads and writes pass
 * through to GetCachedGetter and PropertyExpressionExtensions.SetInstanceValue, and the
 * exception-ignoring setter reports failure as false. Enumerable checks go through
 * GetEnumerableElementValues, which yields lazily.
 */
using System.Collections;
using System.Reflection;

namespace Quill.Foundation.Common.Extensions;

/// <summary>
///     Object型のエクステンションメソッド
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    ///     指定した型に変換する
    /// </summary>
    /// <param name="source">元の値</param>
    /// <param name="targetType">変換する型</param>
    /// <returns></returns>
    public static object? ConvertType<T>(this T source, Type targetType)
    {
        // typeof(T) is the compile-time type argument, not the runtime type of source, so a value
        // passed as object is handled on the object paths.
        var sourceType = typeof(T);
        if (sourceType == targetType)
        {
            return source;
        }

        var sourceConvertType = Nullable.GetUnderlyingType(sourceType);
        var targetConvertType = Nullable.GetUnderlyingType(targetType);

        // This path needs a nullable or reference source and a Nullable target whose underlying
        // type is not an enum. For example, int? 5 to long? converts to long 5, and a null source
        // stays null. A plain int source skips this path and reaches the numeric path instead.
        if ((sourceConvertType != null || !sourceType.IsValueType) && targetConvertType != null && !targetConvertType.IsEnum)
        {
            return source != null ? Convert.ChangeType(source, targetConvertType!) : null;
        }

        var sourceInternalType = sourceConvertType ?? sourceType;
        var targetInternalType = targetConvertType ?? targetType;

        // A string is parsed by member name, ignoring case. Any other value is first converted to
        // the enum's underlying type and then wrapped with Enum.ToObject, so a number not defined
        // in the enum is still accepted.
        if (targetInternalType.IsEnum)
        {
            if (source == null)
            {
                return null;
            }

            if (source is string stringValue)
            {
                return Enum.Parse(targetInternalType, stringValue, true); //ignoreCase
            }

            var underlyingType = targetInternalType.GetEnumUnderlyingType();
            return Enum.ToObject(targetInternalType, Convert.ChangeType(source, underlyingType));
        }

        var sourceTypeCode = Type.GetTypeCode(sourceInternalType);
        var targetTypeCode = Type.GetTypeCode(targetInternalType);

        // The TypeCode range SByte through Decimal covers the integer, floating-point and decimal
        // types. Convert.ChangeType rounds to the nearest even value, so double 2.5 becomes int 2,
        // and it throws OverflowException when a value is out of range.
        if (sourceTypeCode is >= TypeCode.SByte and <= TypeCode.Decimal &&
            targetTypeCode is >= TypeCode.SByte and <= TypeCode.Decimal) // 数値型同士の場合
        {
            return Convert.ChangeType(source, targetInternalType);
        }

        // This is reached only for non-Nullable targets. A base class or interface target, such as
        // string to object, returns the same instance without converting it.
        if (targetConvertType == null && targetType.IsAssignableFrom(sourceType))
        {
            return source;
        }

        // In this fallback, Convert.ChangeType throws InvalidCastException when the source does
        // not implement IConvertible.
        return Convert.ChangeType(source, targetInternalType);
    }

    /// <summary>
    ///     プロパティの値を取得する
    ///     公開用インスタンスプロパティが取得対象（インデクサ・静的プロパティ・読み取り専用プロパティ・書き込み専用プロパティ等は対象外）
    /// </summary>
    /// <param name="instance">プロパティの値を取得するインスタンス</param>
    /// <param name="property">プロパティ</param>
    public static object? GetPropertyValue(this object instance, PropertyInfo property)
    {
        return property.GetCachedGetter().Invoke(instance);
    }

    /// <summary>
    ///     プロパティに値を設定する
    ///     公開用インスタンスプロパティが設定対象（インデクサ・静的プロパティ・読み取り専用プロパティ・書き込み専用プロパティ等は対象外）
    /// </summary>
    /// <param name="instance">プロパティに値を設定するインスタンス</param>
    /// <param name="property">プロパティ</param>
    /// <param name="value">設定する値</param>
    /// <param name="conversionForced">型変換を強制するかどうか</param>
    public static void SetPropertyValue<TValue>(this object instance, PropertyInfo property, TValue value, bool conversionForced = false)
    {
        PropertyExpressionExtensions.SetInstanceValue(property, instance, value, conversionForced);
    }

    /// <summary>
    ///     プロパティに値を設定する（例外を無視する）
    ///     公開用インスタンスプロパティが設定対象（インデクサ・静的プロパティ・読み取り専用プロパティ・書き込み専用プロパティ等は対象外）
    /// </summary>
    /// <param name="instance">プロパティに値を設定するインスタンス</param>
    /// <param name="property">プロパティ</param>
    /// <param name="value">設定する値</param>
    /// <param name="conversionForced">型変換を強制するかどうか</param>
    public static bool SetPropertyValueIgnoreException<TValue>(this object instance, PropertyInfo property, TValue value, bool conversionForced = false)
    {
        // Any exception from the setter is swallowed and reported as false.
        try
        {
            instance.SetPropertyValue(property, value, conversionForced);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///     source のプロパティを target のプロパティから補完
    /// </summary>
    /// <param name="source">コピー先</param>
    /// <param name="target">コピー元</param>
    /// <param name="ignorePropertyNames">無視するプロパティ名一覧</param>
    public static void CopyFrom<TSource, TTarget>(this TSource source, TTarget target, params string[] ignorePropertyNames)
    {
        // Values flow from target into source, and nothing is copied when either one is null.
        if (source == null || target == null)
        {
            return;
        }

        // 無視するプロパティ名一覧が指定されていない場合
        ignorePropertyNames ??= Array.Empty<string>();

        // 読み込み可能なプロパティ名一覧情報
        var canReadProperties = typeof(TTarget).GetProperties()
            .Where(x => !ignorePropertyNames.Contains(x.Name) && x.CanRead)
            .ToList();

        // 変更可ただし ID を除く
        var canWriteProperties = typeof(TSource).GetProperties()
            .Where(x => !ignorePropertyNames.Contains(x.Name) &&
                        !x.Name.Equals("id", StringComparison.CurrentCultureIgnoreCase) && x.CanWrite)
            .ToList();

        foreach (var sourceProperty in canWriteProperties)
        {
            // Names are matched without regard to case, and the first readable match wins.
            var targetProperty = canReadProperties.FirstOrDefault(x => x.Name.Equals(sourceProperty.Name, StringComparison.CurrentCultureIgnoreCase));
            if (targetProperty == null)
            {
                continue;
            }

            // Mismatched types are skipped unless IsNullable accepts the pair in either direction,
            // so a property pair such as int and string is left untouched.
            if (targetProperty.PropertyType != sourceProperty.PropertyType &&
                !sourceProperty.PropertyType.IsNullable(targetProperty.PropertyType) &&
                !targetProperty.PropertyType.IsNullable(sourceProperty.PropertyType))
            {
                continue;
            }

            sourceProperty.SetValue(source, targetProperty.GetValue(target));
        }
    }

    /// <summary>
    ///     Enumerable の要素に値が含まれているか判定し、返還不可能なオブジェクトは null
    /// </summary>
    /// <returns></returns>
    public static bool? AnyEnumerableElements(this object? source)
    {
        if (source == null)
        {
            return null;
        }

        // Returns null for types with no enumerable element type. Otherwise Any stops at the first
        // element, so at most one element is read.
        return source.GetType().GetEnumerableElementType() != null ? source.GetEnumerableElementValues().Any() : null;
    }

    /// <summary>
    ///     Enumerable の値を列挙する
    /// </summary>
    /// <returns></returns>
    public static IEnumerable<object?> GetEnumerableElementValues(this object source)
    {
        // Casting to Array also covers multi-dimensional arrays, which are walked element by
        // element.
        if (source.GetType().IsArray)
        {
            foreach (var element in (Array)source)
            {
                yield return element;
            }
        }
        else
        {
            // A non-array that is not IEnumerable throws InvalidCastException here, and only when
            // enumeration starts, because this is an iterator.
            var enumerator = ((IEnumerable)source).GetEnumerator();
            // Disposing the enumerator runs both on normal completion and when the caller stops
            // early, for example after Any finds one element.
            using var disposable = enumerator as IDisposable;
            while (enumerator.MoveNext())
            {
                yield return enumerator.Current;
            }
        }
    }

    /// <summary>
    ///     値型のデフォルト値は null を返す
    /// </summary>
    /// <returns></returns>
    public static T? DefaultAsNull<T>(this T source) where T : struct => default(T).Equals(source) ? null : source;

    /// <summary>
    ///     コレクションの空は null を返す
    /// </summary>
    /// <returns></returns>
    public static T? EmptyAsNull<T>(this T source) where T : class, System.Collections.IEnumerable
        => !source.GetEnumerator().MoveNext() ? null : source;

    /// <summary>
    ///     文字列の空は null を返す
    /// </summary>
    public static string? EmptyAsNull(this string? source)
        => string.IsNullOrEmpty(source) ? null : source;
}
