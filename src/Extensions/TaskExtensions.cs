using System;
using System.Threading.Tasks;

namespace Quill.Foundation.Common.Extensions;

/// <summary>
/// 任务扩展
/// </summary>
public static class TaskExtensions
{
    /// <summary>
    /// 异常捕获
    /// </summary>
    /// <param name="task">任务</param>
    public static async Task<Exception?> IgnoreExceptionAsync(this Task task)
    {
        // Awaiting rethrows only the first inner exception of a faulted task. Cancellation comes
        // back as an OperationCanceledException value rather than being thrown.
        try
        {
            await task;
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    /// <summary>
    /// 异常捕获
    /// </summary>
    /// <typeparam name="T">泛型</typeparam>
    /// <param name="task">任务</param>
    public static async Task<(T?, Exception?)> IgnoreExceptionAsync<T>(this Task<T?> task)
    {
        try
        {
            var t = await task;
            return (t, null);
        }
        catch (Exception ex)
        {
            // On failure the value slot is default, so a null in it does not say whether an
            // exception occurred; check the second item.
            return (default, ex);
        }
    }

    /// <summary>
    /// 异常捕获后执行指定委托
    /// </summary>
    /// <param name="task">任务</param>
    /// <param name="action">异常捕获后执行委托</param>
    public static async Task WhenExceptionAsync(this Task task, Action<Exception> action)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            action(ex);
        }
    }

    /// <summary>
    /// 异常捕获后执行指定委托
    /// </summary>
    /// <typeparam name="T">泛型</typeparam>
    /// <param name="task">任务</param>
    /// <param name="action">异常捕获后执行委托</param>
    public static async Task<T?> WhenExceptionAsync<T>(this Task<T?> task, Action<Exception> action)
    {
        // After the handler runs, default is returned instead of rethrowing, so callers cannot
        // tell a failure from a real default result.
        try
        {
            return await task;
        }
        catch (Exception ex)
        {
            action(ex);
        }

        return default;
    }

    /// <summary>
    /// 异常捕获后执行指定委托
    /// </summary>
    /// <param name="task">任务</param>
    /// <param name="func">异常捕获后执行委托</param>
    public static async Task WhenExceptionAsync(this Task task, Func<Exception, Task> func)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            // If the handler itself throws, that exception propagates out of the returned task.
            await func(ex);
        }
    }

    /// <summary>
    /// 异常捕获后执行指定委托
    /// </summary>
    /// <typeparam name="T">泛型</typeparam>
    /// <param name="task">任务</param>
    /// <param name="func">异常捕获后执行委托</param>
    public static async Task<T?> WhenExceptionAsync<T>(this Task<T?> task, Func<Exception, Task> func)
    {
        try
        {
            return await task;
        }
        catch (Exception ex)
        {
            await func(ex);
        }

        return default;
    }

    /// <summary>
    /// 执行指定操作后返回
    /// </summary>
    /// <typeparam name="T">泛型</typeparam>
    /// <param name="task">任务</param>
    /// <param name="returnValue">返回值</param>
    public static async Task<T> ThenReturnAsync<T>(this Task task, T returnValue)
    {
        // If task fails, its exception propagates and returnValue is never returned.
        await task;
        return returnValue;
    }

    /// <summary>
    /// 执行指定操作后返回
    /// </summary>
    /// <typeparam name="T">泛型</typeparam>
    /// <param name="task">任务</param>
    /// <param name="func">指定操作</param>
    public static async Task<T?> ThenReturnAsync<T>(this Task task, Func<T?> func)
    {
        await task;
        return func();
    }

    /// <summary>
    /// 执行指定异步操作后返回
    /// </summary>
    /// <typeparam name="T">泛型</typeparam>
    /// <param name="task">任务</param>
    /// <param name="func">指定操作</param>
    public static async Task<T> ThenReturnAsync<T>(this Task task, Func<Task<T>> func)
    {
        await task;
        return await func();
    }
}
