/*
 * Tests the multilayer timing wheel: one-shot tasks fire once and not early, removed tasks never
 * fire, looping tasks stop after their end time, and cron tasks advance one occurrence per run.
 * Tasks go onto the shared static wheel, and the tests poll queues filled by their callbacks.
 */
using System.Collections.Concurrent;
using Quill.Foundation.Common.TimingWheel;
using TimeCrontab;

namespace Quill.Foundation.Common.Tests;

public class TimingWheelTests
{
    // (when it fired, when it was due); the wait is bounded, since a busy test host may run the wheel late
    private static Func<TimingWheelTask, Task> Record(ConcurrentQueue<(DateTime, DateTime)> fired) =>
        t => { fired.Enqueue((DateTime.Now, t.ExpectedTime)); return Task.CompletedTask; };

    /// <summary>
    /// Polls every 50 ms for at most 80 rounds, about four seconds, and returns silently either
    /// way, so the asserts that follow catch a timeout.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 80 && !condition(); i++)
            await Task.Delay(50);
    }

    [Fact]
    public async Task OneShotTask_FiresOnceNotBeforeItsTime_AndRemovedTaskNeverFires()
    {
        var fired = new ConcurrentQueue<(DateTime, DateTime)>();
        var removedFired = new ConcurrentQueue<(DateTime, DateTime)>();
        var removed = new TimingWheelTask(TimeSpan.FromMilliseconds(300), Record(removedFired));
        var task = new TimingWheelTask(TimeSpan.FromMilliseconds(400), Record(fired));
        var lateInSecondFired = new ConcurrentQueue<(DateTime, DateTime)>();
        var now = DateTime.Now;
        // Due at millisecond 950 two seconds ahead; at 12:00:00.300 this gives 12:00:02.950.
        var lateInSecond = new TimingWheelTask(now.AddMilliseconds(950 - now.Millisecond).AddSeconds(2), Record(lateInSecondFired));

        MultilayerTimingWheel.AddTask([task, removed, lateInSecond]);
        // Removed before its 300 ms delay elapses, so its queue must stay empty.
        MultilayerTimingWheel.RemoveTask(removed);
        await WaitUntil(() => !fired.IsEmpty);
        // The extra wait lets any duplicate firing land before Assert.Single checks for exactly
        // one.
        await Task.Delay(500);

        var (firedAt, dueAt) = Assert.Single(fired);
        Assert.True(firedAt >= dueAt.AddMilliseconds(-20), $"fired at {firedAt:O}, due at {dueAt:O}");
        Assert.Empty(removedFired);
        await WaitUntil(() => !lateInSecondFired.IsEmpty);
        (firedAt, dueAt) = Assert.Single(lateInSecondFired);
        Assert.True(firedAt >= dueAt.AddMilliseconds(-20), $"fired at {firedAt:O}, due at {dueAt:O}");
    }

    [Fact]
    public async Task LoopTask_FiresEveryIntervalAndStopsAfterItsEndTime()
    {
        var fired = new ConcurrentQueue<(DateTime, DateTime)>();
        var endTime = DateTime.Now.AddSeconds(1);
        MultilayerTimingWheel.AddTask(new TimingWheelTask(TimeSpan.FromMilliseconds(200), false, endTime, Record(fired)));

        // Waits for the firing whose due time equals endTime, showing the last run lands exactly
        // on it; 1 s at 200 ms intervals gives about five runs.
        await WaitUntil(() => fired.Any(x => x.Item2 == endTime));
        var count = fired.Count;
        // An unchanged count after a further 600 ms shows the loop has stopped.
        await Task.Delay(600);

        Assert.InRange(count, 4, 6);
        Assert.Equal(count, fired.Count);
        Assert.All(fired, x => Assert.True(x.Item2 <= endTime));
    }

    [Fact]
    public async Task CronTask_IsDueAtTheNextOccurrenceAndMovesOnAfterEachRun()
    {
        var before = DateTime.Now;
        var task = new TimingWheelTask(Crontab.Parse("* * * * *"), false, _ => Task.CompletedTask);
        var first = task.ExpectedTime;

        // The every-minute expression puts the first due time on a whole minute within the next
        // minute.
        Assert.Equal(0, first.Second + first.Millisecond);
        Assert.InRange(first, before, DateTime.Now.AddMinutes(1));
        Assert.True(await task.ExecuteAsync());
        Assert.Equal(first.AddMinutes(1), task.ExpectedTime);
    }
}
