/*
 * Reads HTTP response bodies as typed JSON. GetAsync fetches a path and throws on a non-success
 * status, then hands the body to ReadAsync. ReadAsync buffers the body, strips a leading UTF-8 BOM
 * and deserializes it with case-insensitive web defaults. Parse failures are rethrown as
 * InvalidDataException, with the received Content-Type and length in the message.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxmeTia;

/// <summary>
/// 统一的 JSON 响应读取：跳过 UTF-8 BOM，解析失败时给出带 Content-Type 的错误信息。
/// </summary>
internal static class JsonHttp
{
    public static async Task<T?> ReadAsync<T>(HttpContent content, CancellationToken cancellationToken)
    {
        var bytes = await content.ReadAsByteArrayAsync(cancellationToken);
        // An empty body yields default (null for reference types) instead of a parse error.
        if (bytes.Length == 0)
        {
            return default;
        }

        var payload = (ReadOnlyMemory<byte>)bytes;
        // Slice off the UTF-8 byte order mark EF BB BF so the parser starts at the first JSON
        // token.
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
        {
            payload = payload[3..];
        }

        try
        {
            return JsonSerializer.Deserialize<T>(payload.Span, Options);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"云端返回了无法解析的响应（{Describe(content)}），请稍后重试。", error);
        }
    }

    public static async Task<T?> GetAsync<T>(HttpClient client, string path, CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(path, cancellationToken);
        // The status is checked before reading, so an error page never reaches the parser.
        response.EnsureSuccessStatusCode();
        return await ReadAsync<T>(response.Content, cancellationToken);
    }

    /// <summary>Content-Type 是 JSON（而不是 HTML 错误页、图片之类）。</summary>
    public static bool IsJson(HttpContent content)
        => content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>错误信息里带上实际收到的 Content-Type 和长度。</summary>
    private static string Describe(HttpContent content)
    {
        var type = content.Headers.ContentType?.ToString() ?? "无 Content-Type";
        return content.Headers.ContentLength is { } length ? $"{type}，{length} 字节" : type;
    }

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };
}
