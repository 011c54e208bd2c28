/*
 * Pushes, lists and fetches sync snapshots on the v1/sync endpoint, keyed by a code. Push and
 * fetch go through AppFeed.Transfer, listing through AppFeed.Http, and failures surface as
 * InvalidDataException.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxmeTia;

/// <summary>上传同步快照后服务端返回的结果。</summary>
public sealed record AppSyncPushed(string Id, string Label, DateTimeOffset At, int Bytes);

/// <summary>
/// 云端同步。
/// </summary>
internal static class CloudSyncApi
{
    public static async Task<AppSyncPushed> PushAsync(
        string code, string label, string payloadJson, CancellationToken cancellationToken)
    {
        // Parsing first sends the payload as embedded JSON rather than a quoted string, and
        // malformed text throws before any request is made.
        using var document = JsonDocument.Parse(payloadJson);
        using var response = await AppFeed.Transfer.PostAsJsonAsync(
            "v1/sync", new { code, label, payload = document.RootElement }, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The numeric status code is kept and the body is trimmed by Shorten.
            throw new InvalidDataException($"同步上传失败（{(int)response.StatusCode}）：{Shorten(body)}");
        }

        return await JsonHttp.ReadAsync<AppSyncPushed>(response.Content, cancellationToken);
    }

    public static Task<AppSyncList> ListAsync(string code, CancellationToken cancellationToken) =>
        JsonHttp.GetAsync<AppSyncList>(
            AppFeed.Http, $"v1/sync?code={Uri.EscapeDataString(code)}", cancellationToken);

    /// <summary>取某一版快照的原始 JSON 文本。</summary>
    public static async Task<string> FetchAsync(
        string code, string id, CancellationToken cancellationToken)
    {
        var snapshot = await JsonHttp.GetAsync<AppSyncSnapshot>(
            AppFeed.Transfer,
            $"v1/sync/{Uri.EscapeDataString(id)}?code={Uri.EscapeDataString(code)}",
            cancellationToken);
        // A null snapshot becomes an exception instead of a null result.
        return snapshot?.Payload.GetRawText()
            ?? throw new InvalidDataException("云端没有该版本的同步数据。");
    }

    /// <summary>
    /// A 200-character body becomes its first 160 characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string value) =>
        value.Length <= 160 ? value : value[..160] + "…";
}
