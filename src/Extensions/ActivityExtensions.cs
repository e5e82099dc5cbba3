/*
 * Builds a trace identifier by joining an activity's root id and its span id with a dash; an unset
 * span id becomes an empty part, so the result ends with the dash.
 */
using System.Diagnostics;

namespace Quill.Foundation.Common.Extensions;

public static class ActivityExtensions
{
    public static string GetTraceId(this Activity activity)
    {
        var rootTraceId = activity.RootId;
        var currentTraceSpanId = activity.SpanId.ToString();
        return string.Join('-', rootTraceId, currentTraceSpanId == default(ActivitySpanId).ToString() ? null : currentTraceSpanId);
    }
}
