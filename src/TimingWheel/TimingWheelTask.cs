/*
 * Holds one callback and its next due time. It supports a one-shot time, a fixed interval up to an
 * end time, or a cron schedule. The caller runs ExecuteAsync when the task is due, and the result
 * tells whether the task should be scheduled again at the updated ExpectedTime. Exceptions from
 * the callback are swallowed.
 */
using Quill.Foundation.Common.Extensions;
using TimeCrontab;

namespace Quill.Foundation.Common.TimingWheel;

public class TimingWheelTask
{
    public TimingWheelTask(DateTime expectedTime, Func<TimingWheelTask, Task> triggerFunc)
    {
        ExpectedTime = expectedTime;
        TriggerFunc = triggerFunc;
    }

    public TimingWheelTask(TimeSpan delayTimeSpan, Func<TimingWheelTask, Task> triggerFunc)
        : this(DateTime.Now.Add(delayTimeSpan), triggerFunc)
    {
    }

    /// <summary>
    /// The interval must be positive. Without an endTime the loop runs until DateTime.MaxValue.
    /// LoopInterval stores the interval as Key and the end time as Value.
    /// </summary>
    public TimingWheelTask(TimeSpan loopInterval, bool doImmediately, DateTime? endTime, Func<TimingWheelTask, Task> triggerFunc)
    {
        if (loopInterval.TotalMilliseconds <= 0)
            throw new ArgumentException($"Invalid parameter '{nameof(loopInterval)}'");

        LoopInterval = new KeyValuePair<TimeSpan, DateTime>(loopInterval, endTime ?? DateTime.MaxValue);
        ExpectedTime = doImmediately ? DateTime.Now : DateTime.Now.Add(loopInterval);
        TriggerFunc = triggerFunc;
    }

    public TimingWheelTask(Crontab cronScheduler, bool doImmediately, Func<TimingWheelTask, Task> triggerFunc)
    {
        CronScheduler = cronScheduler;
        // When doImmediately is set, later occurrences are counted from this first, immediate run.
        ExpectedTime = doImmediately ? DateTime.Now : cronScheduler.GetNextOccurrence(DateTime.Now);
        TriggerFunc = triggerFunc;
    }

    public DateTime ExpectedTime { get; private set; }

    public Func<TimingWheelTask, Task> TriggerFunc { get; }

    public DateTime? ExecutedTime { get; private set; }

    public KeyValuePair<TimeSpan, DateTime>? LoopInterval { get; }

    public Crontab? CronScheduler { get; }

    public async Task<bool> ExecuteAsync()
    {
        // Records when the latest run started, before the callback is awaited.
        ExecutedTime = DateTime.Now;
        await TriggerFunc.Invoke(this).IgnoreExceptionAsync();
        // Take an interval of 10 with an end of 25, starting at 0. The task runs at 0, 10 and 20.
        // The next step of 30 is pinned to 25, and the run at 25 returns false.
        if (LoopInterval != null)
        {
            // The run at the end time is the last one, so false stops the loop.
            if (ExpectedTime >= LoopInterval.Value.Value)
                return false;
            (ExpectedTime, var lastTime) = (ExpectedTime.Add(LoopInterval.Value.Key), LoopInterval.Value.Value);
            // Once past the end time, ExpectedTime is pinned to the end time for that last run.
            ExpectedTime = ExpectedTime > lastTime ? lastTime : ExpectedTime;
            return true;
        }
        if (CronScheduler != null)
        {
            // The next occurrence is counted from the previous due time, not from the time the run
            // actually happened.
            ExpectedTime = CronScheduler.GetNextOccurrence(ExpectedTime);
            return true;
        }
        // One-shot tasks return false after their single run.
        return false;
    }
}
