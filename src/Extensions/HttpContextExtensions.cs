using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System.Text;

namespace Quill.Foundation.Common.Extensions;

/// <summary>
///     HttpContext を操作するエクステンションメソッド
/// </summary>
public static class HttpContextExtensions
{
    /// <summary>
    ///     リクエストフォームかどうか
    /// </summary>
    /// <param name="request">HTTPリクエスト</param>
    /// <returns></returns>
    public static bool IsFormRequest(this HttpRequest request)
    {
        // This matches by substring, ignoring case, so parameters such as "; boundary=..." or ";
        // charset=utf-8" after the media type still count as a form.
        return request.ContentType?.Contains("multipart/form-data", StringComparison.CurrentCultureIgnoreCase) == true
               || request.ContentType?.Contains("application/x-www-form-urlencoded", StringComparison.CurrentCultureIgnoreCase) == true;
    }

    /// <summary>
    ///     リクエストフォームを取得する
    /// </summary>
    /// <param name="request">HTTPリクエスト</param>
    public static string GetForm(this HttpRequest request)
    {
        // Values are written as they stand, without URL encoding, and a key with several values
        // gives the comma-joined StringValues text, e.g. "a=1,2".
        var queryStrings = request.Form.Keys.Select(x => $"{x}={request.Form[x]}").ToList();
        // Only file metadata is recorded here, never file contents, so the result stays small
        // whatever the size of the upload.
        var files = request.Form.Files.Select(x => new { x.Name, x.FileName, x.ContentType, x.Length });
        if (files.Any())
        {
            queryStrings.Add("files=" + JsonConvert.SerializeObject(files));
        }

        return queryStrings.Join('&');
    }

    /// <summary>
    ///     リクエストボディを取得する
    /// </summary>
    /// <param name="request">HTTPリクエスト</param>
    public static async Task<string?> GetBodyAsync(this HttpRequest request)
    {
        // This reads from the stream's current position to the end, and the stream is not
        // disposed, so the body remains usable later.
        var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        // Rewinding lets later readers see the body again; setting Position throws unless the body
        // stream can seek, for example after buffering has been enabled.
        request.Body.Position = 0;
        return body;
    }

    /// <summary>
    ///     リクエストヘッダーの一覧を取得する
    /// </summary>
    /// <param name="request"></param>
    /// <param name="includeKeys">該当するヘッダー</param>
    /// <returns></returns>
    public static Dictionary<string, string>? GetHeaders(this HttpRequest request, List<string>? includeKeys = null)
    {
        return request.Headers.ToDictionary(includeKeys);
    }

    /// <summary>
    ///     リクエストヘッダーの一覧を取得する
    /// </summary>
    /// <param name="request"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public static Dictionary<string, string>? GetHeaders(this HttpRequest request, Func<string, bool> filter)
    {
        return request.Headers.ToDictionary(filter);
    }

    /// <summary>
    ///     レスポンスヘッダーの一覧を取得する
    /// </summary>
    /// <param name="response"></param>
    /// <param name="includeKeys">該当するヘッダー</param>
    /// <returns></returns>
    public static Dictionary<string, string> GetHeaders(this HttpResponse response, List<string>? includeKeys = null)
    {
        return response.Headers.ToDictionary(includeKeys);
    }

    /// <summary>
    ///     レスポンスヘッダーの一覧を取得する
    /// </summary>
    /// <param name="response"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public static Dictionary<string, string>? GetHeaders(this HttpResponse response, Func<string, bool> filter)
    {
        return response.Headers.ToDictionary(filter);
    }

    /// <summary>
    ///     HTTPレスポンスビデを取得する
    /// </summary>
    /// <param name="response"></param>
    public static async Task<string> GetBodyAsync(this HttpResponse response)
    {
        // The response body may already have been written and left at its end, so it is rewound
        // before reading; this needs a seekable stream that replaced the original response body.
        response.Body.Seek(0, SeekOrigin.Begin);
        var body = await new StreamReader(response.Body, Encoding.UTF8).ReadToEndAsync();
        // The stream is rewound again so it can be copied on to the client after being read.
        response.Body.Seek(0, SeekOrigin.Begin);
        return body;
    }

    /// <summary>
    ///    成功？
    /// </summary>
    /// <param name="response"></param>
    /// <returns></returns>
    public static bool IsSuccessStatusCode(this HttpResponse response)
    {
        // This counts only 200 through 299 as success; 3xx redirects and anything higher return
        // false.
        return (int)HttpStatusCode.OK <= response.StatusCode && response.StatusCode < (int)HttpStatusCode.MultipleChoices;
    }

    /// <summary>
    ///     リクエストヘッダーを Dictionary に変換する
    /// </summary>
    /// <param name="headers"></param>
    /// <param name="includeKeys">該当するヘッダー</param>
    /// <returns></returns>
    public static Dictionary<string, string> ToDictionary(this IHeaderDictionary headers, List<string>? includeKeys = null)
    {
        // A null or empty includeKeys keeps every header. Key matching uses List.Contains, which
        // is case-sensitive, even though the header names themselves are not.
        return headers
            .Where(kv => includeKeys.IsEmpty() || includeKeys!.Contains(kv.Key))
            .ToDictionary(
                kv => kv.Key,
                kv => kv.Value.ToString()
            );
    }

    /// <summary>
    ///     リクエストヘッダーを Dictionary に変換する
    /// </summary>
    /// <param name="headers"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public static Dictionary<string, string> ToDictionary(this IHeaderDictionary headers, Func<string, bool> filter)
    {
        return headers
            .Where(kv => filter(kv.Key))
            .ToDictionary(
                kv => kv.Key,
                kv => kv.Value.ToString()
            );
    }

    /// <summary>
    ///     リクエストのIP4タイプのリモートIPアドレスを取得する
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public static string GetSourceIPv4(this HttpContext context) => context.GetSourceIPv4s()?.FirstOrDefault() ?? string.Empty;

    /// <summary>
    ///     リクエストのリモートIPアドレスを取得する
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public static List<string> GetSourceIPv4s(this HttpContext context)
    {
        // When X-Forwarded-For is present it is preferred over the socket address; several header
        // values are joined first so the split below handles them all alike.
        var ips = context.Request.Headers["X-Forwarded-For"];
        var sourceIP = ips.Count > 0 ? string.Join(',', ips.Select(x => x)) : context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? string.Empty;
        // Both ',' and ';' are accepted as separators; empty pieces are dropped, and anything that
        // is not IPv4 (IPv6, "unknown") is filtered out, so the list may be empty.
        return sourceIP.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.IsIPv4())
            .ToList();
    }

    /// <summary>
    ///     サーバーホスト名を取得する
    /// </summary>
    /// <param name="connection"></param>
    /// <returns></returns>
    public static string GetServerHost(this ConnectionInfo connection) => $"{connection?.LocalIpAddress?.MapToIPv4().ToString()}:{connection?.LocalPort}";

    /// <summary>
    ///     HTTPヘッダーを Dictionary に変換する
    /// </summary>
    /// <param name="headers">HTTPヘッダー</param>
    /// <param name="includeKeys">該当するヘッダー（nullの場合、全件取得する）</param>
    /// <param name="separator">値の区切り文字</param>
    /// <returns></returns>
    public static Dictionary<string, string> ToDictionary(this IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers,
        List<string>? includeKeys = null, char separator = ';')
    {
        // Multiple values under one header name are joined with separator, ';' by default, e.g.
        // "a;b".
        return headers
            .Where(kv => includeKeys.IsEmpty() || includeKeys!.Contains(kv.Key))
            .ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Join(separator)
            );
    }

    /// <summary>
    ///     Http Header の Add Or Replace
    /// </summary>
    /// <param name="headers">HTTPヘッダー</param>
    /// <param name="name">Name（キー）</param>
    /// <param name="value">Value（内容）</param>
    /// <returns></returns>
    public static void AddOrReplace(this HttpHeaders headers, string name, string value)
    {
        // Remove is done first because Add appends to any existing values instead of replacing
        // them.
        headers.Remove(name);
        headers.Add(name, value);
    }

    /// <summary>
    ///     Http Header の Add Or Replace
    /// </summary>
    /// <param name="headers">HTTPヘッダー</param>
    /// <param name="name">Name</param>
    /// <param name="values">Values</param>
    /// <returns></returns>
    public static void AddOrReplace(this HttpHeaders headers, string name, IEnumerable<string> values)
    {
        headers.Remove(name);
        headers.Add(name, values);
    }

    /// <summary>
    ///     HttpRequestMessage から HTTP Headerを取得する
    /// </summary>
    /// <param name="message">HTTPリクエストメッセージ</param>
    /// <param name="includeKeys">取得するHTTPヘッダー一覧（nullの場合、全件取得する）</param>
    /// <returns></returns>
    public static Dictionary<string, string> GetHeaders(this HttpRequestMessage message,
        List<string>? includeKeys = null)
    {
        // Content headers such as Content-Type live in a separate collection, so they are merged
        // here. A name found in both collections would make ToDictionary throw on the duplicate
        // key.
        var headers = message.Content?.Headers != null
            ? message.Headers.Union(message.Content.Headers)
            : message.Headers;
        return headers.ToDictionary(includeKeys);
    }

    /// <summary>
    ///     HttpResponseMessage から HTTP Headerを取得する
    /// </summary>
    /// <param name="message">HTTPレスポンスメッセージ</param>
    /// <param name="includeKeys">取得するHTTPヘッダー一覧（nullの場合、全件取得する）</param>
    /// <returns></returns>
    public static Dictionary<string, string> GetHeaders(this HttpResponseMessage message,
        List<string>? includeKeys = null)
    {
        var headers = message.Content?.Headers != null
            ? message.Headers.Union(message.Content.Headers)
            : message.Headers;
        return headers.ToDictionary(includeKeys);
    }

    /// <summary>
    ///     HTTPレスポンスコンテンツを文字列とする
    /// </summary>
    /// <param name="content"></param>
    /// <returns></returns>
    public static async Task<string?> ReadToStringAsync(this HttpContent content)
    {
        var bytes = await content.ReadAsByteArrayAsync();
        if (bytes == null)
            return null;
        // If the Content-Type has no charset, UTF-8 is assumed. An unknown charset name makes
        // GetEncoding throw.
        var charSet = content.Headers.ContentType?.CharSet ?? "UTF-8";
        return Encoding.GetEncoding(charSet).GetString(bytes);
    }
}
