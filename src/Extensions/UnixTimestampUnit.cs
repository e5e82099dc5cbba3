namespace Quill.Foundation.Common.Extensions;

/// <summary>
/// Unix 时间戳单位
/// </summary>
public enum UnixTimestampUnit
{
    Seconds,
    Milliseconds
}
