/*
 * Wraps delegate calls so that exceptions are returned or passed to a handler instead of thrown.
 * It also retries an async predicate until it succeeds or a budget of attempts or time runs out.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Quill.Foundation.Common.Extensions;

public static class DelegateExtensions
{
    /// <summary>
    /// If maxTimes or maxMilliseconds is 0 or less, func is never called and the method returns
    /// false.
    /// </summary>
    public static async Task<bool> InvokeRepeatedlyAsync([DisallowNull] this Func<Task<bool>> func, int maxTimes, int maxMilliseconds, int intervalMilliseconds)
    {
        maxTimes = Math.Max(maxTimes, 0);
        maxMilliseconds = Math.Max(maxMilliseconds, 0);
        int executedTimes = 0;
        int executedMilliseconds = 0;
        var watch = new Stopwatch();
        // Elapsed time is summed per attempt, delay included, and is checked only before each
        // attempt. So the time budget can be overrun by one attempt.
        while ((executedTimes++ < maxTimes) && (executedMilliseconds < maxMilliseconds))
        {
            watch.Restart();
            // The wait comes only before the second and later attempts, so the first call runs at
            // once.
            if (executedTimes > 1 && intervalMilliseconds > 0)
                await Task.Delay(intervalMilliseconds);
            // A thrown exception is swallowed, and success is decided by the first item of the
            // tuple from IgnoreExceptionAsync.
            if ((await func.Invoke().IgnoreExceptionAsync()).Item1)
                return true;
            watch.Stop();
            executedMilliseconds += (int)watch.ElapsedMilliseconds;
        }
        return false;
    }

    public static Exception? IgnoreException(this Action task)
    {
        try
        {
            task.Invoke();
            return null;
        }
        catch (Exception e)
        {
            return e;
        }
    }

    public static (T?, Exception?) IgnoreException<T>(this Func<T> task)
    {
        try
        {
            return (task.Invoke(), null);
        }
        catch (Exception e)
        {
            // On failure the caller gets default(T) together with the caught exception.
            return (default, e);
        }
    }

    public static void WhenException(this Action task, Action<Exception> action)
    {
        try
        {
            task.Invoke();
        }
        catch (Exception e)
        {
            action.Invoke(e);
        }
    }

    public static T? WhenException<T>(this Func<T> task, Action<Exception> action)
    {
        try
        {
            return task.Invoke();
        }
        catch (Exception e)
        {
            // Exceptions thrown by the handler itself propagate. Once the handler has run, the
            // method returns default(T).
            action.Invoke(e);
        }
        return default;
    }
}
