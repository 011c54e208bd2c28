// Part of the stand-in for CmlLib.Core: small JSON helpers for the version files and web services it reads.
using System.Text.Json.Nodes;

namespace CmlLib.Core;

internal static class Json
{
    public static string? Str(JsonNode? node, string key)
        => node is JsonObject obj && obj[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    public static long Long(JsonNode? node, string key)
        => node is JsonObject obj && obj[key] is JsonValue value && value.TryGetValue(out long number) ? number : 0;

    public static bool Bool(JsonNode? node, string key)
        => node is JsonObject obj && obj[key] is JsonValue value && value.TryGetValue(out bool flag) && flag;

    public static async Task<JsonNode> GetAsync(HttpClient http, string url, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))
            ?? throw new InvalidDataException("服务返回了空内容：" + url);
    }

    public static JsonObject ReadFile(string path)
        => JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException("不是有效的 JSON 对象：" + path);

    public static void WriteFile(string path, JsonNode json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json.ToJsonString(new() { WriteIndented = true }));
    }
}
