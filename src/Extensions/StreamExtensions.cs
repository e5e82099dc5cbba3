using System.IO;
using System.Text;

namespace Quill.Foundation.Common.Extensions;

/// <summary>
/// 流对象扩展
/// </summary>
public static class StreamExtensions
{
    /// <summary>
    /// 根据文字代码获取字符串
    /// </summary>
    /// <param name="value"></param>
    /// <param name="charset"></param>
    /// <returns></returns>
    public static string GetString(this Stream value, string charset)
    {
        var bytes = value.ToBytes();
        var encoding = Encoding.GetEncoding(charset);
        return encoding.GetString(bytes);
    }


    /// <summary>
    /// 根据文字代码获取字符串
    /// </summary>
    /// <param name="value"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string GetString(this Stream value, Encoding encoding)
    {
        var bytes = value.ToBytes();
        return encoding.GetString(bytes);
    }

    /// <summary>
    /// 转字节数组
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static byte[] ToBytes(this Stream value)
    {
        // Requires a seekable stream with a known length. Reads until the array is full, however
        // few bytes each Read returns.
        var bytes = new byte[value.Length];
        value.Seek(0, SeekOrigin.Begin);
        value.ReadExactly(bytes, 0, bytes.Length);
        // Rewinds again so the caller can reuse the stream from the start.
        value.Seek(0, SeekOrigin.Begin);
        return bytes;
    }
}
