// Stand-in for the TimeCrontab package, which the package registry does not serve: only the
// members that this library calls, handing the schedule work on to NCrontab.
using NCrontab;

namespace TimeCrontab;

/// <summary>
/// A standard five-field cron schedule (minute, hour, day of month, month, day of week).
/// </summary>
public class Crontab
{
    private readonly CrontabSchedule _schedule;

    private Crontab(CrontabSchedule schedule)
    {
        _schedule = schedule;
    }

    public static Crontab Parse(string expression)
    {
        return new Crontab(CrontabSchedule.Parse(expression));
    }

    /// <summary>
    /// The first occurrence strictly after baseTime.
    /// </summary>
    public DateTime GetNextOccurrence(DateTime baseTime)
    {
        return _schedule.GetNextOccurrence(baseTime);
    }
}
