/*
 * Flattens an exception chain into one string by walking InnerException from the outermost
 * exception inward, collecting either the messages or the stack traces in that order.
 */
namespace Quill.Foundation.Common.Extensions;

/// <summary>
///     例外を操作するエクステンションメソッド
/// </summary>
public static class ExceptionExtensions
{
    /// <summary>
    /// エラーメッセージを全て取得する
    /// </summary>
    /// <param name="exception">例外</param>
    /// <returns></returns>
    public static string GetMessages(this Exception exception)
    {
        var messages = new List<string> { exception.Message };
        for (var e = exception.InnerException; e != null; e = e.InnerException)
        {
            messages.Add(e.Message);
        }

        // For an outer message "A" wrapping an inner message "B", the result is "A | B".
        return string.Join(" | ", messages);
    }

    /// <summary>
    /// スタックトレースを全て取得する
    /// </summary>
    /// <param name="exception">例外</param>
    /// <returns></returns>
    public static string GetStackTraces(this Exception exception)
    {
        // A null StackTrace, as on an exception that was never thrown, is still kept; string.Join
        // renders it as empty, leaving a blank line.
        var stackTraces = new List<string?> { exception.StackTrace };
        for (var e = exception.InnerException; e != null; e = e.InnerException)
        {
            stackTraces.Add(e.StackTrace);
        }

        return string.Join(Environment.NewLine, stackTraces);
    }
}
