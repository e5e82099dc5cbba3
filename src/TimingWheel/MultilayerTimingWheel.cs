/*
 * Runs a static hierarchical timer. Tasks are first bucketed by the year of their ExpectedTime. On
 * every 100 ms tick a background loop moves the slots matching the current time down through the
 * month, day, hour, minute and second wheels into ten 100 ms slots, and collects what sits in the
 * current finest slot. Due tasks run outside the lock in batches of 500, and a task whose
 * ExecuteAsync returns true is added again. All wheels and the next tick time are static state
 * shared under one lock, and the static constructor starts the loop.
 */
using System.Collections.Generic;
using Quill.Foundation.Common.Extensions;

namespace Quill.Foundation.Common.TimingWheel;

/// <summary>
/// Multilayer wheel time manages multi-layer wheel 
/// to allow expiration time tasks to overflow from the lower layer to the upper layer at most.
/// </summary>
public class MultilayerTimingWheel
{
    /// <summary>
    /// Slot counts per layer. The finest layer has 10 slots, and with the 100 ms interval one full
    /// turn of it lasts exactly one second.
    /// </summary>
    private const int _years = 20;
    private const int _months = 12;
    private const int _days = 31;
    private const int _hours = 24;
    private const int _minutes = 60;
    private const int _seconds = 60;
    private const int _milliseconds = 10;

    /// <summary>
    /// Tick length in milliseconds, added to _expectedHandleTime after each processed tick.
    /// </summary>
    private static readonly int _interval = 100;
    private static readonly object _locker;
    private static readonly Dictionary<int, LinkedList<TimingWheelTask>> _yearWheel;
    private static readonly Dictionary<int, LinkedList<TimingWheelTask>> _monthWheel;
    private static readonly Dictionary<int, LinkedList<TimingWheelTask>> _dayWheel;
    private static readonly Dictionary<int, LinkedList<TimingWheelTask>> _hourWheel;
    private static readonly Dictionary<int, LinkedList<TimingWheelTask>> _minuteWheel;
    private static readonly Dictionary<int, LinkedList<TimingWheelTask>> _secondWheel;
    private static readonly Dictionary<int, LinkedList<TimingWheelTask>> _millisecondWheel;

    /// <summary>
    /// Time of the next tick to process. AddTaskWithoutLock also uses it as the cutoff between
    /// scheduling a task and running it at once.
    /// </summary>
    private static DateTime _expectedHandleTime;

    static MultilayerTimingWheel()
    {
        _locker = new();
        // Subtracts the millisecond part, so the first tick falls near the start of a whole second
        // and later ticks land on multiples of 100 ms.
        _expectedHandleTime = DateTime.Now.AddMilliseconds(-1 * DateTime.Now.Millisecond);
        // Year keys run from the current year to nineteen years later, so ExpectedTime.Year must
        // lie in that range. Month and day keys start at 1 to match DateTime.Month and Day, and
        // the others start at 0.
        _yearWheel = Enumerable.Range(DateTime.Now.Year, _years).ToDictionary(x => x, x => new LinkedList<TimingWheelTask>());
        _monthWheel = Enumerable.Range(1, _months).ToDictionary(x => x, x => new LinkedList<TimingWheelTask>());
        _dayWheel = Enumerable.Range(1, _days).ToDictionary(x => x, x => new LinkedList<TimingWheelTask>());
        _hourWheel = Enumerable.Range(0, _hours).ToDictionary(x => x, x => new LinkedList<TimingWheelTask>());
        _minuteWheel = Enumerable.Range(0, _minutes).ToDictionary(x => x, x => new LinkedList<TimingWheelTask>());
        _secondWheel = Enumerable.Range(0, _seconds).ToDictionary(x => x, x => new LinkedList<TimingWheelTask>());
        _millisecondWheel = Enumerable.Range(0, _milliseconds).ToDictionary(x => x, x => new LinkedList<TimingWheelTask>());
        Initialize();
    }

    private static void Initialize()
    {
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await UpdateAsync(_expectedHandleTime);
                    _expectedHandleTime = _expectedHandleTime.AddMilliseconds(_interval);
                    // TimeSpan.Milliseconds is the millisecond component. For example, expected
                    // .300 and now .180 gives a delay of 120. If the loop has fallen behind, the
                    // value is not positive, so the next tick runs at once and missed ticks are
                    // processed in order.
                    var delay = Math.Max(0, (_expectedHandleTime - DateTime.Now).Milliseconds);
                    if (delay > 0)
                    {
                        await Task.Delay(delay);
                    }
                }
                catch (Exception)
                {
                    await Task.Delay(2000);
                }
            }
        });
    }

    /// <summary>
    /// Each layer's slot for the current time is emptied into the next finer layer, keyed by the
    /// task's own ExpectedTime part. A task for 13:42:07.250 therefore drops one layer only on
    /// ticks whose hour, then minute, then second match. When every part matches, it can fall
    /// through several layers in one tick.
    /// </summary>
    private static async Task UpdateAsync(DateTime occurredTime)
    {
        var dueTasks = new List<TimingWheelTask>();
        var nextSecondList = new List<TimingWheelTask>();
        lock (_locker)
        {
            var yearSlot = _yearWheel[occurredTime.Year];
            while (yearSlot.Count > 0)
            {
                var yearTask = yearSlot.First();
                yearSlot.RemoveFirst();
                _monthWheel[yearTask.ExpectedTime.Month].AddLast(yearTask);
            }

            var monthSlot = _monthWheel[occurredTime.Month];
            while (monthSlot.Count > 0)
            {
                var monthTask = monthSlot.First();
                monthSlot.RemoveFirst();
                _dayWheel[monthTask.ExpectedTime.Day].AddLast(monthTask);
            }

            var daySlot = _dayWheel[occurredTime.Day];
            while (daySlot.Count > 0)
            {
                var dayTask = daySlot.First();
                daySlot.RemoveFirst();
                _hourWheel[dayTask.ExpectedTime.Hour].AddLast(dayTask);
            }

            var hourSlot = _hourWheel[occurredTime.Hour];
            while (hourSlot.Count > 0)
            {
                var hourTask = hourSlot.First();
                hourSlot.RemoveFirst();
                _minuteWheel[hourTask.ExpectedTime.Minute].AddLast(hourTask);
            }

            var minuteSlot = _minuteWheel[occurredTime.Minute];
            while (minuteSlot.Count > 0)
            {
                var minuteTask = minuteSlot.First();
                minuteSlot.RemoveFirst();
                _secondWheel[minuteTask.ExpectedTime.Second].AddLast(minuteTask);
            }

            var secondSlot = _secondWheel[occurredTime.Second];
            while (secondSlot.Count > 0)
            {
                var secondTask = secondSlot.First();
                secondSlot.RemoveFirst();
                // The slot is rounded up; for example, 250 ms gives 2.5, which rounds to 3. Over
                // 900 ms rounds up to 10, the 0 ms tick of the next second, so such a task goes to
                // slot 0 only after this tick's slot has been taken.
                var slot = ((decimal)secondTask.ExpectedTime.Millisecond / _interval).RoundPositive(0);
                if (slot < _milliseconds)
                    _millisecondWheel[(int)slot].AddLast(secondTask);
                else
                    nextSecondList.Add(secondTask);
            }

            // Rounded down, so a tick at .300 reads slot 3. The modulo keeps the index within 0 to
            // 9.
            var currentSlot = ((decimal)occurredTime.Millisecond / _interval).RoundNegative(0) % _milliseconds;
            var millisecondSlot = _millisecondWheel[(int)currentSlot];
            while (millisecondSlot.Count > 0)
            {
                var millisecondTask = millisecondSlot.First();
                millisecondSlot.RemoveFirst();
                dueTasks.Add(millisecondTask);
            }

            // Tasks that rounded to 10 are added only after the current slot has been drained.
            // Slot 0 is next drained on the tick at the following second.
            foreach (var task in nextSecondList)
            {
                _millisecondWheel[0].AddLast(task);
            }
        }

        // Execution happens after the lock is released because await cannot appear inside a lock
        // block, and re-adding takes the same lock. Each batch runs concurrently and is awaited
        // before the next starts.
        foreach (var batch in dueTasks.Chunk(500))
        {
            await Task.WhenAll(batch.Select(x => ExecuteTaskAsync(x)));
        }
    }

    private static async Task ExecuteTaskAsync(TimingWheelTask task)
    {
        // A true result reschedules the task under whatever ExpectedTime it holds after running.
        if (await task.ExecuteAsync())
        {
            AddTask(task);
        }
    }

    /// <summary>
    /// Add a <see cref="TimingWheelTask"/> to <see cref="MultilayerTimingWheel"/>.
    /// </summary>
    /// <param name="task"></param>
    public static void AddTask(TimingWheelTask task)
    {
        lock (_locker)
        {
            AddTaskWithoutLock(task);
        }
    }

    /// <summary>
    /// Add a Range of <see cref="TimingWheelTask"/> to <see cref="MultilayerTimingWheel"/>.
    /// </summary>
    /// <param name="tasks"></param>
    public static void AddTask(IEnumerable<TimingWheelTask> tasks)
    {
        lock (_locker)
        {
            foreach (var task in tasks)
            {
                AddTaskWithoutLock(task);
            }
        }
    }

    private static void AddTaskWithoutLock(TimingWheelTask task)
    {
        // A task due before the next tick would never be reached by the wheel, so it is started at
        // once without being awaited.
        if (task.ExpectedTime >= _expectedHandleTime)
        {
            _yearWheel[task.ExpectedTime.Year].AddLast(task);
        }
        else
        {
            ExecuteTaskAsync(task);
        }
    }

    /// <summary>
    /// Remove a <see cref="TimingWheelTask"/> from <see cref="MultilayerTimingWheel"/>.
    /// </summary>
    /// <param name="task"></param>
    public static void RemoveTask(TimingWheelTask task)
    {
        lock (_locker)
        {
            // Layers are searched from coarsest to finest, stopping at the first wheel where a
            // removal succeeds.
            if (RemoveTask(_yearWheel, task))
            {
                return; // year
            }

            if (RemoveTask(_monthWheel, task))
            {
                return; // month
            }

            if (RemoveTask(_dayWheel, task))
            {
                return; // day
            }

            if (RemoveTask(_hourWheel, task))
            {
                return; // hour
            }

            if (RemoveTask(_minuteWheel, task))
            {
                return; // minute
            }

            if (RemoveTask(_secondWheel, task))
            {
                return; // second
            }

            RemoveTask(_millisecondWheel, task);
        }
    }

    /// <summary>
    /// Scans every slot of one wheel. LinkedList.Remove drops only the first node equal to the
    /// task.
    /// </summary>
    private static bool RemoveTask(Dictionary<int, LinkedList<TimingWheelTask>> wheel, TimingWheelTask task)
    {
        foreach (var list in wheel.Values)
        {
            if (list.Remove(task))
            {
                return true;
            }
        }

        return false;
    }
}
