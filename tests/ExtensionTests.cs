/*
 * Checks the library's extension methods with xUnit: date and time helpers, retry and exception
 * capture, dictionary joining and query strings, enum attributes and bit flags, HTTP request and
 * message helpers, decimal rounding, type conversion and reflection-based property access,
 * streams, string checks and slicing, and Activity trace ids. Permission, Person, Address and
 * PersonDto are fixtures. Their Description, Alias and Display attributes, and the property names
 * and types on which Person and PersonDto differ, supply the cases the attribute, conversion and
 * copy tests read. Each test builds its own objects, so tests share no state.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Quill.Foundation.Common.Extensions;
using Quill.Foundation.Common.Infrastructures;

namespace Quill.Foundation.Common.Tests;

/// <summary>
/// Flags with power-of-two values so members combine by OR; None is zero, the default that
/// BitSpread includes only on request. Execute has no attributes, so tests see the fallbacks for
/// description and alias.
/// </summary>
[Flags]
public enum Permission
{
    [Description("无")] None = 0,
    [Description("读取"), Alias("R")] Read = 1,
    [Description("写入"), Alias("W")] Write = 2,
    Execute = 4
}

/// <summary>
/// Read by GetDisplayName when no member is named.
/// </summary>
[Display(Name = "人员")]
public class Person
{
    public int Id { get; set; }
    /// <summary>
    /// Carries different Description and Display texts, so tests can tell which attribute each
    /// method reads.
    /// </summary>
    [Description("姓名"), Display(Name = "名字")] public string? Name { get; set; }
    public int Age { get; set; }
    public int? Score { get; set; }
    public Permission Permission { get; set; }
    /// <summary>
    /// Nested object used for forced conversion from a dictionary and for a member-path display
    /// name.
    /// </summary>
    public Address? Address { get; set; }
}

public class Address
{
    [Display(Name = "城市")] public string? City { get; set; }
}

/// <summary>
/// Compared with Person, name differs only in case, Score is int where Person has int?, and Age is
/// string where Person has int. CopyFrom copies the first two and skips Age.
/// </summary>
public class PersonDto
{
    public int Id { get; set; }
    public string? name { get; set; }
    public int Score { get; set; }
    public string? Age { get; set; }
}

public class ExtensionTests
{
    /// <summary>
    /// The null-forgiving operator does not check; a misspelled name hands null to the method under
    /// test.
    /// </summary>
    private static System.Reflection.PropertyInfo Property(string name) => typeof(Person).GetProperty(name)!;

    [Fact]
    public void DateTime_ConvertsUnixTimestampsBothWays()
    {
        var time = new DateTime(2024, 5, 6, 7, 8, 9, 500);

        // Seconds are the default unit and drop the 500 ms, so a round trip through seconds comes
        // back 500 ms early, while milliseconds round-trip exactly.
        Assert.Equal(new DateTimeOffset(time).ToUnixTimeSeconds(), time.ToUnixTimestamp());
        Assert.Equal(time.AddMilliseconds(-500), time.ToUnixTimestamp().ToWindowsDateTime());
        Assert.Equal(time, time.ToUnixTimestamp(UnixTimestampUnit.Milliseconds).ToWindowsDateTime(UnixTimestampUnit.Milliseconds));
        // A negative timestamp gives the same result as zero.
        Assert.Equal(0L.ToWindowsDateTime(), (-5L).ToWindowsDateTime());
        var utc = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        Assert.Equal(new DateTimeOffset(utc).ToUnixTimeSeconds(), utc.ToUnixTimestamp());
        // The converted value is local time, and ToUniversalTime recovers the original UTC
        // instant.
        Assert.Equal(utc, new DateTimeOffset(utc).ToUnixTimeSeconds().ToWindowsDateTime().ToUniversalTime());
    }

    [Fact]
    public void DateTime_IsIntersected_CountsTouchingEdgesUnlessExcluded()
    {
        DateTime Day(int day) => new(2024, 1, day);

        // Ranges from day 1 to 3 and from day 3 to 5 share only the day-3 edge. That counts by
        // default but not with edgeExcluded, while 1 to 4 against 3 to 5 overlaps fully and
        // intersects either way.
        Assert.True(DateTimeExtensions.IsIntersected(Day(1), Day(3), Day(3), Day(5)));
        Assert.False(DateTimeExtensions.IsIntersected(Day(1), Day(3), Day(3), Day(5), edgeExcluded: true));
        Assert.True(DateTimeExtensions.IsIntersected(Day(1), Day(4), Day(3), Day(5), edgeExcluded: true));
        // Consecutive days with a one-day gap between ranges do not intersect.
        Assert.False(DateTimeExtensions.IsIntersected(new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 2), new DateOnly(2024, 1, 3), new DateOnly(2024, 1, 5)));
    }

    [Fact]
    public void DateTime_GivesAgeAndChineseWeekdayAndDuration()
    {
        // One day before the birthday gives 29; on the birthday itself, the DateOnly overload
        // gives 30.
        Assert.Equal(29, new DateTime(1990, 6, 15).ToAge(new DateTime(2020, 6, 14)));
        Assert.Equal(30, new DateOnly(1990, 6, 15).ToAge(new DateTime(2020, 6, 15)));
        Assert.Equal("星期日", DayOfWeek.Sunday.ToChinese());
        // A zero unit between non-zero ones is kept (0 hours), trailing zero units are dropped, an
        // all-zero span gives 0 seconds, and a negative span throws.
        Assert.Equal("1天0小时3分钟", new TimeSpan(1, 0, 3, 0).ToChinese());
        Assert.Equal("5小时", TimeSpan.FromHours(5).ToChinese());
        Assert.Equal("0秒", TimeSpan.Zero.ToChinese());
        Assert.Throws<ArgumentOutOfRangeException>(() => TimeSpan.FromSeconds(-1).ToChinese());
    }

    [Fact]
    public async Task InvokeRepeatedlyAsync_RetriesUntilSuccessAndGivesUpAfterMaxTimes()
    {
        var calls = 0;
        // Pre-increments a shared counter and reports success only on the third call, so the count
        // shows how many attempts ran.
        Func<Task<bool>> succeedsThird = () => Task.FromResult(++calls == 3);
        Func<Task<bool>> fails = async () => { calls++; await Task.Yield(); throw new InvalidOperationException(); };

        // Stops at the first success: three calls, not the maximum of five.
        Assert.True(await succeedsThird.InvokeRepeatedlyAsync(5, 5000, 1));
        Assert.Equal(3, calls);
        calls = 0;
        // Each throw counts as a failed attempt; after the maximum of three, the result is false
        // and no exception escapes.
        Assert.False(await fails.InvokeRepeatedlyAsync(3, 5000, 1));
        Assert.Equal(3, calls);
    }

    [Fact]
    public async Task ExceptionCapture_ReturnsOrHandsOnTheExceptionOfDelegatesAndTasks()
    {
        Exception? seen = null;
        Action fails = () => throw new InvalidOperationException();
        Func<int> throws = () => throw new TimeoutException();

        // On an Action the exception itself is returned; on a Func it is a value-and-exception
        // tuple, which here is (42, null). WhenException returns default(int), 0, and hands the
        // exception to the callback.
        Assert.IsType<InvalidOperationException>(fails.IgnoreException());
        Assert.Equal((42, null), ((Func<int>)(() => 42)).IgnoreException());
        Assert.Equal(0, throws.WhenException(e => seen = e));
        Assert.IsType<TimeoutException>(seen);
        Assert.IsType<TimeoutException>((await Task.FromException<string?>(new TimeoutException()).IgnoreExceptionAsync()).Item2);
        await Task.FromException(new ArgumentException()).WhenExceptionAsync(e => seen = e);
        Assert.IsType<ArgumentException>(seen);
        // Awaits the task, then yields the supplied value.
        Assert.Equal(7, await Task.CompletedTask.ThenReturnAsync(7));
    }

    [Fact]
    public void Dictionary_OrdersByAsciiAndJoinsAscendingDescendingOrUnsorted()
    {
        var pairs = new Dictionary<string, int> { ["b"] = 2, ["a"] = 1, ["c"] = 3 };

        // Keys sort by ordinal character code: B (66) before a (97) before b (98), so case is not
        // ignored.
        Assert.Equal(new[] { "B", "a", "b" }, new[] { ("b", 1), ("a", 2), ("B", 3) }.ToAsciiDictionary(x => x.Item1, x => x.Item2).Keys);
        // By default pairs are sorted ascending and joined as key=value with &.
        Assert.Equal("a=1&b=2&c=3", pairs.Join());
        Assert.Equal("c=3;b=2;a=1", pairs.Join(";", SortOptions.Desc));
        // SortOptions.None keeps the dictionary's own order b, a, c.
        Assert.Equal("b=2|a=1|c=3", pairs.Join('|', SortOptions.None));
    }

    [Fact]
    public void Json_BecomesHttpArguments()
    {
        // Keys come out ascending, a space encodes as + when encode is set, and a JSON null
        // becomes an empty value.
        Assert.Equal("a=1&b=x+y&c=", """{"b":"x y","a":1,"c":null}""".ToHttpArgs(encode: true));
        Assert.Equal("b=x y", """{"b":"x y"}""".ToHttpArgs());
        // Null input gives null rather than an empty string.
        Assert.Null(((string?)null).ToHttpArgs());
    }

    [Fact]
    public void Enum_ReadsDescriptionAndAliasAndFindsByDescription()
    {
        Assert.Equal("读取", Permission.Read.GetDescription());
        // Without a Description the member name is returned; without an Alias the result is null.
        Assert.Equal("Execute", Permission.Execute.GetDescription());
        Assert.Equal("R", Permission.Read.GetAlias());
        Assert.Null(Permission.Execute.GetAlias());
        // The Type overload looks up the member by numeric value, and 2 is Write.
        Assert.Equal("写入", typeof(Permission).GetDescription(2));
        Assert.Equal(Permission.Write, EnumExtensions.GetItemByDescription<Permission>("写入"));
        // An unmatched description gives null instead of throwing.
        Assert.Null(EnumExtensions.GetItemByDescription<Permission>("删除"));
        // Person is not an enum type, and the call throws ArgumentException.
        Assert.Throws<ArgumentException>(() => typeof(Person).GetEnumProperties());
    }

    [Fact]
    public void Enum_MergesSpreadsAndRemovesBits()
    {
        // ORs all items: 1 | 2 | 4 = 7.
        var all = new[] { Permission.Read, Permission.Write, Permission.Execute }.BitMerge();

        Assert.Equal((Permission)7, all);
        // Only set flags come back, in ascending value order; None appears only with
        // includeDefault.
        Assert.Equal(new[] { Permission.Read, Permission.Execute }, (Permission.Read | Permission.Execute).BitSpread());
        Assert.Equal(new[] { Permission.None, Permission.Read }, Permission.Read.BitSpread(includeDefault: true));
        // Works on a framework flags enum as well as on the test's own.
        Assert.Equal(new[] { FileAccess.Read }, FileAccess.Read.BitSpread());
        // Clears the given bits: 7 with bits 1 and 4 removed leaves 2, which is Write.
        Assert.Equal(Permission.Write, all.BitRemove(Permission.Read | Permission.Execute));
    }

    [Fact]
    public void Exception_ChainsMessagesAndStackTraces()
    {
        Action fails = () => throw new InvalidOperationException("outer", new ArgumentException("inner"));
        var exception = Assert.Throws<InvalidOperationException>(fails);

        // The outer and inner messages are joined with " | ", outermost first.
        Assert.Equal("outer | inner", exception.GetMessages());
        Assert.Contains(nameof(Exception_ChainsMessagesAndStackTraces), exception.GetStackTraces());
        // The trace text ends with a newline.
        Assert.EndsWith(Environment.NewLine, exception.GetStackTraces());
    }

    [Fact]
    public async Task HttpRequest_ReadsFormBodyHeadersAndStatus()
    {
        var context = new DefaultHttpContext();
        // A charset suffix after the media type still counts as a form request.
        context.Request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
        // The multi-valued key yields 1,3 joined by a comma, and keys keep their order b then a
        // instead of being sorted.
        context.Request.Form = new FormCollection(new() { ["b"] = "2", ["a"] = new StringValues(["1", "3"]) });
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"id\":1}"));
        context.Request.Headers["X-Trace"] = "t1";
        context.Response.StatusCode = 204;

        Assert.True(context.Request.IsFormRequest());
        Assert.Equal("b=2&a=1,3", context.Request.GetForm());
        Assert.Equal("{\"id\":1}", await context.Request.GetBodyAsync());
        // GetBodyAsync leaves the body rewound to 0, so later readers still see the whole body.
        Assert.Equal(0, context.Request.Body.Position);
        // Headers can be picked by a list of names or by a predicate on the name.
        Assert.Equal(new Dictionary<string, string> { ["X-Trace"] = "t1" }, context.Request.GetHeaders(["X-Trace"]));
        Assert.Equal(new Dictionary<string, string> { ["X-Trace"] = "t1" }, context.Request.GetHeaders(x => x.StartsWith("X-")));
        // 204 counts as success and 302 does not, so only 2xx codes pass.
        Assert.True(context.Response.IsSuccessStatusCode());
        context.Response.StatusCode = 302;
        Assert.False(context.Response.IsSuccessStatusCode());
    }

    [Fact]
    public void HttpContext_SourceIPv4_PrefersXForwardedForOverTheSocketAddress()
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Loopback;

        // Without a forwarded header the socket address is used.
        Assert.Equal("127.0.0.1", context.GetSourceIPv4());
        // The forwarded value mixes comma and semicolon separators with a non-address entry. That
        // entry is dropped, and the first real address then wins over the socket address.
        context.Request.Headers["X-Forwarded-For"] = "unknown, 203.0.113.7; 198.51.100.2";
        Assert.Equal(["203.0.113.7", "198.51.100.2"], context.GetSourceIPv4s());
        Assert.Equal("203.0.113.7", context.GetSourceIPv4());
    }

    [Fact]
    public async Task HttpMessages_AddOrReplaceHeadersAndReadContentAsText()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost/") { Content = new StringContent("数据", Encoding.UTF8, "text/plain") };
        request.Headers.Add("X-Id", "1");
        // AddOrReplace swaps the existing value 1 for 2 instead of adding a second value.
        request.Headers.AddOrReplace("X-Id", "2");
        request.Headers.AddOrReplace("X-Tags", ["a", "b"]);
        // The body is UTF-16 bytes with a matching charset, so ReadToStringAsync has to decode by
        // the declared charset to get the text back.
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.Unicode.GetBytes("你好")) };
        response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-16" };

        var headers = request.GetHeaders();
        Assert.Equal("2", headers["X-Id"]);
        // Multiple values are joined with a semicolon, and the request's content headers such as
        // Content-Type are included.
        Assert.Equal("a;b", headers["X-Tags"]);
        Assert.Equal("text/plain; charset=utf-8", headers["Content-Type"]);
        // Filtering by names keeps only the listed headers.
        Assert.Equal(["X-Id"], request.GetHeaders(["X-Id"]).Keys);
        Assert.Equal("text/plain; charset=utf-16", response.GetHeaders()["Content-Type"]);
        Assert.Equal("你好", await response.Content.ReadToStringAsync());
        Assert.Equal("数据", await request.Content.ReadToStringAsync());
    }

    [Fact]
    public void Numeric_RoundsTrimsAndComparesSigns()
    {
        // RoundPositive sends halves toward positive infinity (2.5 → 3, −2.5 → −2), RoundNegative
        // toward negative infinity (2.5 → 2, −2.5 → −3), and RoundNormal away from zero (−2.5 →
        // −3, and 1.235 → 1.24 at two places).
        Assert.Equal([3m, -2m, 2m, -3m, -3m], [2.5m.RoundPositive(), (-2.5m).RoundPositive(), 2.5m.RoundNegative(), (-2.5m).RoundNegative(), (-2.5m).RoundNormal()]);
        Assert.Equal(1.24m, 1.235m.RoundNormal(2));
        // Drops trailing zeros from the decimal's scale: 1.500 prints as 1.5 and 2.00 as 2.
        Assert.Equal("1.5", 1.500m.TrimZeroTail().ToString());
        Assert.Equal("2", 2.00m.TrimZeroTail().ToString());
        Assert.True((-1m).IsSameMathSign(-2m));
        // Zero has no sign, so it matches neither the same-sign nor the different-sign test.
        Assert.False(0m.IsSameMathSign(0m));
        Assert.True(1m.IsDifferentMathSign(-1m));
        Assert.False(0m.IsDifferentMathSign(-1m));
    }

    [Fact]
    public void ConvertType_HandlesNullableEnumNumericAndAssignableTargets()
    {
        var list = new List<int>();

        // A Nullable target is unwrapped, "5" becomes 5, and null stays null.
        Assert.Equal(5, "5".ConvertType(typeof(int?)));
        Assert.Null(((string?)null).ConvertType(typeof(int?)));
        // Enum targets accept a name in any case or a number, also when the target is a nullable
        // enum.
        Assert.Equal(Permission.Write, "write".ConvertType(typeof(Permission)));
        Assert.Equal(Permission.Write, 2L.ConvertType(typeof(Permission?)));
        // The decimal 2.5 becomes the int 2.
        Assert.Equal(2, 2.5m.ConvertType(typeof(int)));
        // A value already assignable to the target is returned as the same instance.
        Assert.Same(list, list.ConvertType(typeof(IEnumerable<int>)));
    }

    [Fact]
    public void Properties_AreSetThroughCachedSettersWithConversionAndForcedConversion()
    {
        var person = new Person();
        var city = new Dictionary<string, string> { ["City"] = "上海" };

        person.SetPropertyValue(Property("Age"), "12");
        // Null on the non-nullable int is ignored: Age stays 12, as checked below.
        person.SetPropertyValue(Property("Age"), (object?)null);
        person.SetPropertyValue(Property("Score"), "7");
        person.SetPropertyValue(Property("Permission"), "read");
        Assert.Equal((12, 7, Permission.Read), (person.GetPropertyValue(Property("Age")), person.Score, person.Permission));

        // A dictionary cannot become an Address without forcing, which throws
        // InvalidCastException; with conversionForced, City is filled from the dictionary's key.
        Assert.Throws<InvalidCastException>(() => person.SetPropertyValue(Property("Address"), city));
        person.SetPropertyValue(Property("Address"), city, conversionForced: true);
        Assert.Equal("上海", person.Address!.City);
        // An unconvertible value gives false instead of an exception.
        Assert.False(person.SetPropertyValueIgnoreException(Property("Age"), "abc", conversionForced: true));
    }

    [Fact]
    public void CopyFrom_CopiesSameOrNullableTypedPropertiesButNotId()
    {
        var person = new Person { Id = 1, Age = 3 };

        person.CopyFrom(new PersonDto { Id = 9, name = "Ann", Score = 5, Age = "x" });

        // Id stays 1, Name comes from the lowercase name, Score 5 goes into the nullable int, and
        // Age stays 3 because the DTO's Age is a string.
        Assert.Equal((1, "Ann", 5, 3), (person.Id, person.Name, person.Score, person.Age));
    }

    [Fact]
    public void Enumerables_AreDetectedAndWalked()
    {
        Assert.True(new[] { 1 }.AnyEnumerableElements());
        Assert.False(new List<string>().AnyEnumerableElements());
        // A string counts as not enumerable here and gives null rather than true or false.
        Assert.Null("text".AnyEnumerableElements());
        // A two-dimensional array is flattened in row order: 1, 2, 3, 4.
        Assert.Equal([1, 2, 3, 4], new[,] { { 1, 2 }, { 3, 4 } }.GetEnumerableElementValues());
    }

    [Fact]
    public void Stream_BecomesBytesAndTextFromTheStart()
    {
        var bytes = Encoding.UTF8.GetBytes("流数据");
        var stream = new MemoryStream(bytes) { Position = 2 };

        // Reads from the start though Position was 2, then leaves Position at 0.
        Assert.Equal(bytes, stream.ToBytes());
        Assert.Equal(0, stream.Position);
        Assert.Equal("流数据", stream.GetString("utf-8"));
        Assert.Equal("流数据", stream.GetString(Encoding.UTF8));
        // This stream returns at most two bytes per Read, so ToBytes must loop until the end to
        // get all nine bytes.
        Assert.Equal(bytes, new TwoBytesAtATimeStream(bytes).ToBytes());
    }

    /// <summary>
    /// Caps both Read overloads at two bytes, to test readers that assume one Read returns
    /// everything.
    /// </summary>
    private sealed class TwoBytesAtATimeStream(byte[] bytes) : MemoryStream(bytes)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 2));

        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 2)]);
    }

    [Fact]
    public void String_ChecksFormats()
    {
        Assert.True("007".IsNumber());
        // IsNumber takes plain digits only, so a sign or null fails. IsDigit allows a sign and a
        // fraction but not a leading zero before other digits, and IsInteger accepts a leading
        // plus.
        Assert.False("-1".IsNumber());
        Assert.False(((string?)null).IsNumber());
        Assert.True("-0.5".IsDigit());
        Assert.False("01.5".IsDigit());
        Assert.True("+12".IsInteger());
        Assert.True("a.b_c@example.com".IsEmail());
        // A domain without a dot is rejected.
        Assert.False("a@b".IsEmail());
        Assert.True("192.168.1.255".IsIPv4());
        // An octet above 255 is rejected.
        Assert.False("256.1.1.1".IsIPv4());
        Assert.True("2001:db8:0:0:0:0:0:1".IsIPv6());
        // Only the full eight-group form passes; the compressed double-colon form fails.
        Assert.False("::1".IsIPv6());
        Assert.True("https://example.com/a?b=1".IsUrl());
        // A URL needs its scheme.
        Assert.False("example.com".IsUrl());
        // Needs a time with milliseconds and either Z or an offset. A leap day passes only in a
        // leap year, and a date alone fails.
        Assert.True("2024-02-29T12:30:45.123Z".IsDateTimeOfISO8601());
        Assert.True("2023-01-31T08:00:00.000+08:00".IsDateTimeOfISO8601());
        Assert.False("2023-02-29T12:30:45.123Z".IsDateTimeOfISO8601());
        Assert.False("2023-01-31".IsDateTimeOfISO8601());
    }

    [Fact]
    public void String_CutsConvertsAndSplits()
    {
        // Left and Right clamp to the string length, while LeftOrDefault returns the default when
        // the count is 3 on a 3-character string.
        Assert.Equal(("ab", "abc", "bc"), ("abc".Left(2), "abc".Left(5), "abc".Right(2)));
        Assert.Equal(("-", "c"), ("abc".LeftOrDefault(3, "-"), "abc".RightOrDefault(1, "-")));
        Assert.Equal((12, 12345678901L, 1.5m), ("12".ToInt32(), "12345678901".ToInt64(), "1.5".ToDecimal()));
        // Underscores and spaces split words, and only each word's first letter changes:
        // UserID_code becomes userIDCode.
        Assert.Equal(["userName", "userName", "userIDCode"], new[] { "user_name", "User Name", "UserID_code" }.Select(x => x.ToCamelCase()));
        // Empty items are skipped, the default separator is a comma, nullable targets work, and an
        // empty string gives an empty list.
        Assert.Equal([1, 2], "1,,2".SplitTo<int>());
        Assert.Equal([1, 2], "1;2".SplitTo<int?>(";"));
        Assert.Empty("".SplitTo<int>());
    }

    [Fact]
    public void String_RegexHelpersMatchSplitAndReplace()
    {
        Assert.Equal(["1", "22", "333"], "a1b22c333".RegexMatch("\\d+"));
        Assert.Equal(["a", "b", "c"], "a,b;c".RegexSplit("[,;]"));
        Assert.Equal("a#b#", "a1b22".RegexReplace("\\d+", "#"));
        // Both helpers compare without case: he matches Hello, and ABC matches abc.
        Assert.True("Hello".StartsWithAny("x", "he"));
        Assert.True("ABC".InIgnoreCase("x", "abc"));
    }

    [Fact]
    public void Type_ReadsDescriptionAndDisplayNames()
    {
        var person = new Person();

        // The same property has Description and Display texts, and each method returns only its
        // own attribute's text.
        Assert.Equal("姓名", typeof(Person).GetDescription("Name"));
        Assert.Equal("人员", person.GetDisplayName());
        Assert.Equal("名字", person.GetDisplayName("Name"));
        // The member path runs through Address to City. The identity expression gives the class's
        // name, a property without Display gives null, and a method call in the expression throws.
        Assert.Equal("城市", person.GetDisplayName(x => x.Address!.City));
        Assert.Equal("人员", person.GetDisplayName(x => x));
        Assert.Null(person.GetDisplayName(x => x.Age));
        Assert.Throws<InvalidOperationException>(() => person.GetDisplayName(x => x.Name!.ToUpper()));
    }

    [Fact]
    public void Type_FindsBaseTypesNullablesGenericsAndElementTypes()
    {
        // Base types come nearest first and stop before object.
        Assert.Equal([typeof(ArgumentException), typeof(SystemException), typeof(Exception)], typeof(ArgumentNullException).GetBaseTypes());
        Assert.True(typeof(int?).IsNullable());
        Assert.True(typeof(Permission?).IsNullable(x => x.IsEnum));
        Assert.False(typeof(int?).IsNumeric());
        // Nullable numerics count only with nullable set to true.
        Assert.True(typeof(int?).IsNumeric(nullable: true));
        Assert.True(typeof(List<int>).IsImplementedRawGeneric(typeof(IEnumerable<>)));
        // A class deriving from the closed List<int> counts as implementing the open List<>.
        Assert.True(typeof(SortedList).IsImplementedRawGeneric(typeof(List<>)));
        // Returns the type arguments of the matching open interface, in declaration order.
        Assert.Equal([typeof(string), typeof(int)], typeof(Dictionary<string, int>).GetImplementedRawGenericArguments(typeof(IDictionary<,>)));
        Assert.Equal(typeof(int), typeof(int[]).GetEnumerableElementType());
        Assert.Equal(typeof(string), typeof(List<string>).GetEnumerableElementType());
        // String gives null even though it enumerates characters.
        Assert.Null(typeof(string).GetEnumerableElementType());
    }

    private class SortedList : List<int>;

    [Fact]
    public void Activity_TraceIdJoinsRootIdAndSpanId()
    {
        // W3C format gives the activity a RootId and SpanId, and GetTraceId joins them with a
        // hyphen.
        using var activity = new Activity("work").SetIdFormat(ActivityIdFormat.W3C).Start();

        Assert.Equal($"{activity.RootId}-{activity.SpanId}", activity.GetTraceId());
    }
}
