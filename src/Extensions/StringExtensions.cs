using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quill.Foundation.Common.Extensions;

/// <summary>
/// 字符串扩展
/// </summary>
public static class StringExtensions
{
    private static readonly string[] _camelCaseSeparators = { "_", " " };

    /// <summary>
    /// 检查字符串是不是空的
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsEmpty([NotNullWhen(false)] this string? source)
    {
        // Whitespace counts as not empty, e.g. " " returns false.
        return source == null || source.Length == 0;
    }

    /// <summary>
    /// 检查字符串不是空的
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsNotEmpty([NotNullWhen(true)] this string? source)
    {
        return !source.IsEmpty();
    }

    /// <summary>
    /// 是否是数字
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <returns></returns>
    public static bool IsNumber([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        // Digits only, with no sign or decimal point. A leading zero such as "007" is accepted.
        return source.IsMatch("^\\d+$");
    }

    /// <summary>
    /// 是否是小数
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsDigit([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        // Optional sign and fraction, with no leading zeros on the integer part, e.g. "-0.5" and
        // "12" match but "01.5" and ".5" do not.
        return source.IsMatch("^[-+]?(0|[1-9][0-9]*)(\\.\\d+)?$");
    }

    /// <summary>
    /// 是否是整数
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsInteger([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        return source.IsMatch("^[-+]?(0|[1-9][0-9]*)$");
    }

    /// <summary>
    /// 是否是Url地址
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsUrl([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        return source.IsMatch("^(http|ftp|https):\\/\\/[\\w\\-_]+(\\.[\\w\\-_]+)+([\\w\\-\\.,@?^=%&:/~\\+#]*[\\w\\-\\@?^=%&/~\\+#])?$");
    }

    /// <summary>
    /// 是否是邮件地址
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsEmail([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        // The local part also allows CJK ideographs. The top-level domain is limited to 2 to 8
        // Latin letters.
        return source.IsMatch("^([A-Za-z0-9_\\-\\.\\u4E00-\\u9FA5])+\\@([A-Za-z0-9_\\-\\.])+\\.([A-Za-z]{2,8})$");
    }

    /// <summary>
    /// 是否是IP
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsIPv4([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        // Each octet is limited to 0 to 255 with no leading zeros, except that a 1 followed by one
        // or two digits is allowed, e.g. "10" and "199".
        return source.IsMatch("^(?=(\\b|\\D))(((\\d{1})|([1-9]\\d{1})|(1\\d{1,2})|(2[0-4]\\d)|(25[0-5]))\\.){3}((\\d{1})|([1-9]\\d{1})|(1\\d{1,2})|(2[0-4]\\d)|(25[0-5]))(?=(\\b|\\D))$");
    }

    /// <summary>
    /// 是否是IP
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsIPv6([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        // Only the full eight-group form matches, so compressed forms such as "::1" are rejected.
        return source.IsMatch("^([\\da-fA-F]{1,4}:){7}([\\da-fA-F]{1,4})$");
    }

    /// <summary>
    /// 是不是日期时间 (符合ISO8601)
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static bool IsDateTimeOfISO8601([NotNullWhen(true)] this string? source)
    {
        if (source.IsEmpty()) return false;
        // Requires the date, the T separator, the time and milliseconds, whichever date branch
        // matches. The "." before the milliseconds is unescaped, so it matches any character. The
        // leap-day branch checks divisibility by 4, and for century years by 400.
        return source.IsMatch("^(((\\d{3}[1-9]|\\d{2}[1-9]\\d|\\d[1-9]\\d{2}|[1-9]\\d{3})-(((0[13578]|1[02])-(0[1-9]|[12]\\d|3[01]))|((0[469]|11)-(0[1-9]|[12]\\d|30))|(02-(0[1-9]|[1]\\d|2[0-8]))))|(((\\d{2})(0[48]|[2468][048]|[13579][26])|((0[48]|[2468][048]|[3579][26])00))-02-29))T([0-1]?[0-9]|2[0-3]):([0-5][0-9]):([0-5][0-9]).([0-9]{3})(Z|([+-]((0[0-9])|(1[0-2]))(:?([0-5][0-9]))?))?$");
    }

    /// <summary>
    /// 正则表达式判断
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="pattern">正则匹配表达式</param>
    /// <param name="options">可选项</param>
    public static bool IsMatch(this string source,
                               [StringSyntax(StringSyntaxAttribute.Regex)] string pattern,
                               RegexOptions options = RegexOptions.None)
    {
        return Regex.IsMatch(source, pattern, options);
    }

    /// <summary>
    /// 是否以一组字符串匹配开始
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="args">字符串组</param>
    public static bool StartsWithAny(this string source, params string[] args)
    {
        return args.Any(x => source.StartsWith(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 判断俩字符串是否相等(忽略大小写)
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="comparer">比较的字符串</param>
    public static bool EqualsIgnoreCase(this string source, string comparer)
    {
        return source.Equals(comparer, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 判断字符串是否在数组(忽略大小写)
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="args">字符串组</param>
    public static bool InIgnoreCase(this string source, params string[] args)
    {
        return args.Any(x => x.EqualsIgnoreCase(source));
    }

    /// <summary>
    /// 从左边第一个位置开始截取length长度的字符串
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="length">截取长度</param>
    public static string Left(this string source, int length)
    {
        // A length at or over the source length, or a null or empty source, returns the source
        // unchanged. A negative length throws.
        if (string.IsNullOrEmpty(source) || source.Length <= length) return source;
        return source[..length];
    }

    /// <summary>
    /// 从左边第一个位置开始截取length长度的字符串
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="length">截取长度</param>
    /// <param name="defaultValue">默认值</param>
    public static string LeftOrDefault(this string source, int length, string defaultValue)
    {
        // Unlike Left, a source no longer than length gives defaultValue, even when the lengths
        // are equal.
        if (string.IsNullOrEmpty(source) || source.Length <= length) return defaultValue;
        return source[..length];
    }

    /// <summary>
    /// 从右边第一个位置开始截取length长度的字符串
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="length">截取长度</param>
    public static string Right(this string source, int length)
    {
        if (string.IsNullOrEmpty(source) || source.Length <= length) return source;
        return source.Substring(source.Length - length, length);
    }

    /// <summary>
    /// 从右边第一个位置开始截取length长度的字符串
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="length">截取长度</param>
    /// <param name="defaultValue">默认值</param>
    public static string RightOrDefault(this string source, int length, string defaultValue)
    {
        // When the lengths are equal, defaultValue is returned, not the whole string.
        if (string.IsNullOrEmpty(source) || source.Length <= length) return defaultValue;
        return source.Substring(source.Length - length, length);
    }

    /// <summary>
    /// 字符串转换为32位整数
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static int ToInt32(this string source)
    {
        //该方法调用Int32.Parse (value)
        return Convert.ToInt32(source);
    }

    /// <summary>
    /// 字符串转换为64位整数
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static long ToInt64(this string source)
    {
        //该方法调用Int64.Parse (value)
        return Convert.ToInt64(source);
    }

    /// <summary>
    /// 字符串转换为小数
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static decimal ToDecimal(this string source)
    {
        //该方法调用Decimal.Parse (value)
        return Convert.ToDecimal(source);
    }

    /// <summary>
    /// 将大写队则转换为驼峰格式
    /// </summary>
    /// <param name="source">原始字符串</param>
    public static string ToCamelCase(this string source)
    {
        // Removes "_" and spaces, lowercases the first letter of the first part and uppercases
        // the first letter of each later part, e.g. "user_name" and "User Name" become "userName".
        if (source.IsEmpty()) return source;
        var values = source.Split(_camelCaseSeparators, StringSplitOptions.RemoveEmptyEntries)
                           .Select((x, i) => (i == 0 ? char.ToLower(x[0]) : char.ToUpper(x[0])) + x[1..]);
        return string.Join(string.Empty, values);
    }

    /// <summary>
    /// 正则匹配
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="pattern">正则匹配表达式</param>
    /// <param name="options">可选项</param>
    public static List<string> RegexMatch(this string source,
                                          [StringSyntax(StringSyntaxAttribute.Regex)] string pattern,
                                          RegexOptions options = RegexOptions.None)
    {
        var list = new List<string>();
        // The loop runs while matches succeed, so a pattern that can match empty also returns its
        // empty matches.
        for (var match = Regex.Match(source, pattern, options); match.Success; match = match.NextMatch())
        {
            list.Add(match.ToString());
        }
        return list;
    }

    /// <summary>
    /// 正则进行切分字符串
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="pattern">正则匹配表达式</param>
    /// <param name="options">可选项</param>
    public static List<string> RegexSplit(this string source,
                                          [StringSyntax(StringSyntaxAttribute.Regex)] string pattern,
                                          RegexOptions options = RegexOptions.None)
    {
        return Regex.Split(source, pattern, options).ToList();
    }

    /// <summary>
    /// 字符串按照正则表达式匹配的结果进行替换
    /// </summary>
    /// <param name="source">原始字符串</param>
    /// <param name="pattern">正则匹配表达式</param>
    /// <param name="replacement">要替换匹配字符串的字符串</param>
    /// <param name="options">可选项</param>
    public static string RegexReplace(this string source,
                                      [StringSyntax(StringSyntaxAttribute.Regex)] string pattern, string replacement,
                                      RegexOptions options = RegexOptions.None)
    {
        return Regex.Replace(source, pattern, replacement, options);
    }

    /// <summary>
    /// 字符串分割
    /// </summary>
    /// <typeparam name="T">转换类型</typeparam>
    /// <param name="source">字符串</param>
    /// <param name="seperator">分割符</param>
    [return: NotNullIfNotNull("source")]
    public static List<T>? SplitTo<T>(this string? source, string seperator = ",")
    {
        // Returns null for null input and an empty list for empty input.
        if (source is null) return null;

        var targetType = typeof(T);
        var valueType = Nullable.GetUnderlyingType(targetType);
        valueType = valueType ?? targetType;

        // Empty entries are dropped, so "1,,2" gives [1, 2]. Each part is converted with the
        // current culture, and a part that cannot be converted throws.
        return source.Split(seperator, StringSplitOptions.RemoveEmptyEntries)
                     .Select(x => (T)Convert.ChangeType(x, valueType))
                     .ToList();
    }
}
