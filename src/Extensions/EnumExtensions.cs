/*
 * Provides enum metadata lookups and flag arithmetic as extension methods. GetEnumProperties
 * reflects over an enum type once and caches a list of dynamic records holding each member's name,
 * integer value, Description text (falling back to the name) and alias; every lookup method
 * searches that cached list. The bit helpers convert values to int, combine or mask them, and
 * parse the integer back into the enum type.
 */
using Quill.Foundation.Common.Infrastructures;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;

namespace Quill.Foundation.Common.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// Shared by all callers and threads; GetOrAdd keeps one list per enum type, though its factory
    /// may run more than once under contention.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, List<dynamic>> _enumProperties = new ConcurrentDictionary<Type, List<dynamic>>();

    public static List<dynamic> GetEnumProperties(this Type enumType)
    {
        if (!enumType.IsEnum)
            throw new ArgumentException($"\"{enumType.FullName}\" is not a type of enum");

        return _enumProperties.GetOrAdd(enumType, _ =>
        {
            var list = new List<dynamic>();
            // The filter drops the instance field that holds an enum's underlying value, whose
            // type is not the enum type, leaving only the declared members.
            foreach (var field in enumType.GetFields().Where(t => t.FieldType == enumType))
            {
                dynamic current = new ExpandoObject();
                current.Name = field.Name;
                // The raw constant is unboxed straight to int, so the enum's underlying type must
                // be int.
                current.Value = (int)field.GetRawConstantValue()!;

                current.Description = field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? field.Name;

                current.Alias = field.GetCustomAttribute<AliasAttribute>()?.Name;

                list.Add(current);
            }
            return list;
        });
    }

    public static Dictionary<int, string> GetValueDescriptionPairs(this Type enumType)
    {
        // Two members sharing one value make ToDictionary throw.
        return GetEnumProperties(enumType).ToDictionary(t => (int)t.Value, t => (string)t.Description);
    }

    public static Dictionary<string, string> GetNameDescriptionPairs(this Type enumType)
    {
        return GetEnumProperties(enumType).ToDictionary(t => (string)t.Name, t => (string)t.Description);
    }


    public static TEnum? GetItemByDescription<TEnum>(string description)
        where TEnum : struct, Enum
    {
        // Matches the description exactly and returns the first hit, or null when no member
        // matches.
        var result = GetEnumProperties(typeof(TEnum)).FirstOrDefault(t => t.Description == description);
        return result == null ? null : (TEnum)result.Value;
    }
    public static string? GetDescription(this Type enumType, int? value)
    {
        if (!value.HasValue)
            return null;

        var item = GetEnumProperties(enumType).FirstOrDefault(t => t.Value == value);
        return item?.Description;
    }

    public static string? GetDescription(this Enum enumValue)
    {
        // Matching goes through ToString, so a combined or undefined value such as 5 renders as a
        // list of names or as digits, finds no record, and yields null.
        var item = GetEnumProperties(enumValue.GetType()).FirstOrDefault(t => t.Name == enumValue.ToString());
        return item?.Description;
    }

    public static string? GetAlias(this Enum enumValue)
    {
        var item = GetEnumProperties(enumValue.GetType()).FirstOrDefault(t => t.Name == enumValue.ToString());
        return item?.Alias;
    }

    public static TEnum BitMerge<TEnum>(this IEnumerable<TEnum> enumValues)
        where TEnum : struct, Enum
    {
        int resultValue = 0;
        if (enumValues != null)
        {
            enumValues.ForEach(x =>
            {
                resultValue |= Convert.ToInt32(x);
            });
        }
        // For values 1 and 4 the result is 5; a null or empty sequence yields the member for 0.
        return Enum.Parse<TEnum>(resultValue.ToString());
    }

    public static List<TEnum> BitSpread<TEnum>(this TEnum enumValue, bool includeDefault = false)
        where TEnum : struct, Enum
    {
        var intValue = Convert.ToInt32(enumValue);
        // Each member whose bits are all set in the input is returned once, so a combined member
        // counts only when all its bits are set, and bits with no member are dropped.
        return Enum.GetValues<TEnum>()
            .Select(x => Convert.ToInt32(x))
            .Where(x => (x & intValue) == x)
            .WhereIf(!includeDefault, x => x != 0)
            .Select(x => Enum.Parse<TEnum>(x.ToString())).ToList();
    }

    public static TEnum BitRemove<TEnum>(this TEnum enumValue, TEnum removeValue)
        where TEnum : struct, Enum
    {
        var intValue = Convert.ToInt32(enumValue);
        var intRemove = Convert.ToInt32(removeValue);
        // With value 7 and removeValue 2, ~2 & 7 gives 5, so only the removed bits are cleared.
        var intResult = ~intRemove & intValue;
        return Enum.Parse<TEnum>(intResult.ToString());
    }

    [Obsolete("已弃用，请替换为HasFlag")]
    public static bool BitInclude<TEnum>(this TEnum enumValue, TEnum specifiedValue)
        where TEnum : struct, Enum
    {
        var intValue = Convert.ToInt32(enumValue);
        var intSpecified = Convert.ToInt32(specifiedValue);
        // For value 5 and specifiedValue 4 this is true; specifiedValue 0 is always included.
        return (intValue & intSpecified) == intSpecified;
    }
}
