namespace Quill.Foundation.Common.Extensions;

/// <summary>
/// 排序方式
/// </summary>
public enum SortOptions
{
    /// <summary>
    /// 不排序
    /// </summary>
    None,
    /// <summary>
    /// 升序
    /// </summary>
    Aes,
    /// <summary>
    /// 降序
    /// </summary>
    Desc
}
