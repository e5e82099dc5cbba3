using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Quill.Foundation.Common.Extensions;

namespace System.ComponentModel.DataAnnotations;

/// <summary>
/// Collection enum validate attribute.
/// For collection data typed <see cref="object"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class CollectionEnumDataTypeAttribute : DataTypeAttribute
{
    /// <summary>
    /// "Enumeration" is passed to DataTypeAttribute as the custom data type name.
    /// </summary>
    public CollectionEnumDataTypeAttribute(Type enumType) : base("Enumeration")
    {
        EnumType = enumType;
    }
    
    /// <summary>Gets the enumeration type.</summary>
    public Type EnumType { get; }

    /// <summary>Determines whether the specified object is valid.</summary>
    /// <param name="value">The object to validate.</param>
    /// <returns><c>true</c> if the specified value is valid; otherwise, <c>false</c>.</returns>
    /// <exception cref="T:System.InvalidOperationException">If the <see cref="P:System.ComponentModel.DataAnnotations.CollectionEnumDataTypeAttribute.EnumType"/> is not a valid enumeration type or is null.</exception>
    public override bool IsValid(object? value)
    {
        // A null or non-enum EnumType is a setup error, so it throws instead of reporting the
        // value as invalid.
        if (EnumType == null)
            throw new InvalidOperationException("The type provided for " + GetType().Name + " cannot be null.");
        if (!EnumType.IsEnum)
            throw new InvalidOperationException("The type '" + EnumType.FullName + "' needs to represent an enumeration type.");
        // A null collection counts as valid; use RequiredAttribute to reject it.
        if (value == null)
            return true;
        var enumerableElementType = value.GetType().GetEnumerableElementType();
        // A value that is not an enumerable with a known element type is invalid.
        if (enumerableElementType == null)
            return false;
        // Element type is enum, but not target enum type.
        if (enumerableElementType.IsEnum && enumerableElementType != EnumType)
        {
            return false;
        }
        // Element type is not valid value type.
        if (!enumerableElementType.IsValueType && enumerableElementType != typeof(string))
        {
            // Reference element types other than string are rejected, because they cannot be
            // parsed as the enum.
            return false;
        }
        // Enumerable element value type is bool float double decimal char is not valid.
        if (enumerableElementType == typeof(bool) || enumerableElementType == typeof(float) ||
            enumerableElementType == typeof(double) || enumerableElementType == typeof(decimal) ||
            enumerableElementType == typeof(char))
        {
            // These value types are rejected even though Enum.ToObject might accept some of their
            // values.
            return false;
        }
        // All elements must be valid; an empty collection is valid.
        return 
            !value.GetEnumerableElementValues().Any(x => !IsValidElement(enumerableElementType, x));
    }

    /// <summary>
    /// An empty string element is accepted here, so required checks belong elsewhere.
    /// </summary>
    private bool IsValidElement(Type elementType,
        object elementValue)
    {
        // Empty => valid value
        if (elementValue is string { Length: 0 })
        {
            return true;
        }

        object? value;
        if (elementType.IsEnum)
        {
            // Elements of the enum type itself skip conversion but still go through the
            // defined-value check below.
            value = elementValue;
        }
        else
        {
            // It could be a string or a number.
            try
            {
                // It could be a number
                value = elementValue is string s
                                   ? Enum.Parse(EnumType, s, false)
                                   : Enum.ToObject(EnumType, elementValue);
            }
            catch (Exception ex) when (ex is ArgumentException or OverflowException)
            {
                // Type of value has to be an Enum or the type's underlying type, within its range
                return false;
            }
        }

        // For a flags enum, ToString gives names such as "A, B" for combinations of defined bits,
        // and gives the bare number only when some bit has no name, so a value that prints as its
        // number is rejected.
        if (IsEnumTypeInFlagsMode(EnumType))
        {
            var underlyingTypeValueString = GetUnderlyingTypeValueString(EnumType, value);
            var valueString = value.ToString();
            return !underlyingTypeValueString.Equals(valueString);
        }

        // Enum.ToObject accepts any number, so without this check an undefined value like 99 would
        // pass.
        return Enum.IsDefined(EnumType, value);
    }

    private static bool IsEnumTypeInFlagsMode(
        Type enumType)
    {
        return enumType.IsDefined(typeof(FlagsAttribute), false);
    }

    private static string GetUnderlyingTypeValueString(Type enumType, object enumValue)
    {
        return Convert.ChangeType(enumValue, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture)
                      .ToString()!;
    }
}
