/*
 * Converts between Unix timestamps and DateTime, compares dates and tests whether two ranges
 * overlap, computes ages, and renders weekdays and durations as Chinese text. Both Unix
 * conversions measure from the one shared epoch field. No other state is shared, so each method
 * can be called on its own.
 */
namespace Quill.Foundation.Common.Extensions;

public static class DateTimeExtensions
{
    #region Unix Timestamp

    /// <summary>
    /// The epoch in UTC. Times are converted to UTC by their Kind (an unspecified Kind counts as
    /// local), and timestamps come back as local times.
    /// </summary>
    private static readonly DateTime _baseDateTime = DateTime.UnixEpoch;

    /// <summary>
    /// Negative timestamps are clamped to 0 and so give the epoch. Any unit other than Seconds
    /// counts as milliseconds. For example, 90 seconds adds 900,000,000 ticks and gives the local
    /// time 1 minute 30 seconds after the epoch.
    /// </summary>
    public static DateTime ToWindowsDateTime(this long unixTimestamp, UnixTimestampUnit unit = UnixTimestampUnit.Seconds)
    {
        long unitTick = unit == UnixTimestampUnit.Seconds ? TimeSpan.TicksPerSecond : TimeSpan.TicksPerMillisecond;
        return _baseDateTime.AddTicks(Math.Max(unixTimestamp, 0) * unitTick).ToLocalTime();
    }

    public static long ToUnixTimestamp(this DateTime windowsTime, UnixTimestampUnit unit = UnixTimestampUnit.Seconds)
    {
        long unitTick = unit == UnixTimestampUnit.Seconds ? TimeSpan.TicksPerSecond : TimeSpan.TicksPerMillisecond;
        // Integer division truncates toward zero, so a time 1500 ms after the epoch gives 1 in
        // seconds. Times before the epoch give negative values.
        return (windowsTime.ToUniversalTime().Ticks - _baseDateTime.Ticks) / unitTick;
    }

    #endregion

    #region DateTime

    public static DateTime Max(DateTime time1, DateTime time2) => time1 > time2 ? time1 : time2;

    public static DateTime Min(DateTime time1, DateTime time2) => time1 < time2 ? time1 : time2;

    /// <summary>
    /// With edges included, ranges that only touch count as overlapping: [1,3] and [3,5] give true,
    /// and give false when edgeExcluded is set. Nothing checks that each from precedes its to.
    /// </summary>
    public static bool IsIntersected(DateTime timeFrom1, DateTime timeTo1, DateTime timeFrom2, DateTime timeTo2, bool edgeExcluded = false)
    {
        return edgeExcluded
            ? (timeTo1 > timeFrom2) && (timeFrom1 < timeTo2)
            : (timeTo1 >= timeFrom2) && (timeFrom1 <= timeTo2);
    }

    public static int ToAge(this DateTime birthday, DateTime timeTo)
    {
        // Month and day are compared as MMdd numbers. A birthday of 0815 against a timeTo of 0301
        // gives 815 > 301, so one year is taken off the difference in years.
        return timeTo.Year - birthday.Year - (int.Parse(birthday.ToString("MMdd")) > int.Parse(timeTo.ToString("MMdd")) ? 1 : 0);
    }

    #endregion

    #region DateOnly

    public static DateOnly Max(DateOnly date1, DateOnly date2) => date1 > date2 ? date1 : date2;

    public static DateOnly Min(DateOnly date1, DateOnly date2) => date1 < date2 ? date1 : date2;

    public static bool IsIntersected(DateOnly dateFrom1, DateOnly dateTo1, DateOnly dateFrom2, DateOnly dateTo2, bool edgeExcluded = false)
    {
        return edgeExcluded
            ? (dateTo1 > dateFrom2) && (dateFrom1 < dateTo2)
            : (dateTo1 >= dateFrom2) && (dateFrom1 <= dateTo2);
    }

    public static int ToAge(this DateOnly birthday, DateTime timeTo)
    {
        // Uses the same MMdd comparison as the DateTime overload, but with a DateOnly birthday and
        // a DateTime end.
        return timeTo.Year - birthday.Year - (int.Parse(birthday.ToString("MMdd")) > int.Parse(timeTo.ToString("MMdd")) ? 1 : 0);
    }
    #endregion

    #region Common Extensions

    /// <summary>
    /// Values outside the seven DayOfWeek members throw NotImplementedException.
    /// </summary>
    public static string ToChinese(this DayOfWeek week)
    {
        return week switch
        {
            DayOfWeek.Monday => "星期一",
            DayOfWeek.Tuesday => "星期二",
            DayOfWeek.Wednesday => "星期三",
            DayOfWeek.Thursday => "星期四",
            DayOfWeek.Friday => "星期五",
            DayOfWeek.Saturday => "星期六",
            DayOfWeek.Sunday => "星期日",
            _ => throw new NotImplementedException(),
        };
    }

    /// <summary>
    /// Only the days, hours, minutes and seconds parts are used, so milliseconds are dropped: 500
    /// ms gives "0秒".
    /// </summary>
    public static string ToChinese(this TimeSpan timespan)
    {
        if (timespan.TotalSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(timespan), "The value of 'timespan' must not less than 0");
        Dictionary<string, int> map = new Dictionary<string, int>
        {
            ["天"] = timespan.Days,
            ["小时"] = timespan.Hours,
            ["分"] = timespan.Minutes,
            ["秒"] = timespan.Seconds
        };
        // Zero units are removed from the day end and then from the second end, while zeros in
        // between stay. So 0d 2h 0m 5s gives "2小时0分5秒". The cap of 10 is never reached, because
        // the map holds only four entries.
        for (int i = 0; i++ < 10 && map.Count > 0 && map.First().Value == 0;)
            map.Remove(map.First().Key);
        for (int i = 0; i++ < 10 && map.Count > 0 && map.Last().Value == 0;)
            map.Remove(map.Last().Key);
        string result = string.Join("", from x in map select $"{x.Value}{x.Key}");
        // A span with every unit zero empties the map, so the result falls back to zero seconds.
        if (result.Length == 0)
            result = "0秒";
        // A result that ends with minutes gets 钟 appended, so 30 minutes gives "30分钟".
        if (result.EndsWith('分'))
            result += "钟";
        return result;
    }
    #endregion
}
