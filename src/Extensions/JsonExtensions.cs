using System.Text.Json.Nodes;
using System.Web;

namespace Quill.Foundation.Common.Extensions;

/// <summary>
///     JSON を操作するエクステンションメソッド
/// </summary>
public static class JsonExtensions
{
    /// <summary>
    ///     json 文字列を Http リクエスト引数に変換する
    /// </summary>
    /// <param name="source">json 文字列</param>
    /// <param name="encode">エンコード（default: false）</param>
    /// <returns></returns>
    public static string? ToHttpArgs(this string? source, bool encode = false)
    {
        if (source == null)
        {
            return null;
        }

        // The input must be a JSON object, otherwise AsObject throws. Nested objects and arrays
        // become their JSON text, and JSON null becomes a null value.
        var json = JsonNode.Parse(source)!.AsObject();
        return json.ToDictionary(
                x => x.Key,
                x => encode ? HttpUtility.UrlEncode(x.Value?.ToString()) : x.Value?.ToString()
            )
            .Join('&', SortOptions.Aes);
    }
}
