/*
 * Turns the pack section of a pack.mcmeta JSON text into a short label naming the game versions
 * the pack fits. ReadPackDescription parses the text, reads three number fields and picks one by
 * precedence. Describe then looks the chosen number up in a fixed table of known format numbers.
 * Malformed JSON, a missing pack object or no usable number all give null.
 */
namespace IxmeTia;

/// <summary>
/// 把 pack.mcmeta 里的格式编号换算成游戏版本说明。
/// 依次看 max_format、min_format、pack_format。
/// </summary>
internal static class PackFormatMap
{
    /// <summary>
    /// 读取 pack 节，给出适配版本的说明文字；读不出时返回 null。
    /// </summary>
    public static string? ReadPackDescription(string json)
    {
        try
        {
            // Parse throws JsonException on malformed text, which the catch below turns into null.
            // The using statement disposes the document's pooled buffers.
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("pack", out System.Text.Json.JsonElement pack))
            {
                return null;
            }

            int? format = ReadNumber(pack, "pack_format");
            int? minimum = ReadFormatValue(pack, "min_format");
            int? maximum = ReadFormatValue(pack, "max_format");

            // Precedence is max_format, then min_format, then pack_format. With pack_format 15 and
            // min_format 18, the label is built from 18 with the 'and above' suffix, and
            // pack_format is ignored.
            if (maximum is int top)
            {
                return $"适配 {Describe(top)}";
            }

            if (minimum is int low)
            {
                return $"适配 {Describe(low)} 及以上";
            }

            if (format is int single)
            {
                return $"适配 {Describe(single)}";
            }

            return null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 官方 pack_format 编号对照版本号。未录入的编号显示为更新或更早版本。
    /// </summary>
    private static readonly (int Format, string Versions)[] Table =
    [
        (1, "1.6.1–1.8.9"),
        (2, "1.9–1.10.2"),
        (3, "1.11–1.12.2"),
        (4, "1.13–1.14.4"),
        (5, "1.15–1.16.1"),
        (6, "1.16.2–1.16.5"),
        (7, "1.17–1.17.1"),
        (8, "1.18–1.18.2"),
        (9, "1.19–1.19.2"),
        (12, "1.19.3"),
        (13, "1.19.4"),
        (15, "1.20–1.20.1"),
        (18, "1.20.2"),
        (22, "1.20.3–1.20.4"),
        (32, "1.20.5–1.20.6"),
        (34, "1.21–1.21.1"),
        (42, "1.21.2–1.21.3"),
        (46, "1.21.4"),
        (55, "1.21.5"),
        (63, "1.21.6"),
        (64, "1.21.7–1.21.8"),
        (69, "1.21.9–1.21.10"),
        (75, "1.21.11"),
        (84, "26.1–26.1.2"),
        (88, "26.2"),
        (97, "26.3")
    ];

    /// <summary>
    /// Only an exact match returns a table row. A number between rows, such as 10, or beyond the
    /// last row gets the newer-version label. Only numbers below the first row's 1, such as 0 or
    /// negatives, get the older-version label.
    /// </summary>
    public static string Describe(int major)
    {
        foreach ((int format, string versions) in Table)
        {
            if (format == major)
            {
                return versions;
            }
        }

        return major >= Table[0].Format ? "更新版本" : "更早版本";
    }

    /// <summary>
    /// Accepts only a JSON number that fits in an int. A string, a fraction such as 1.5, or an
    /// array yields null.
    /// </summary>
    private static int? ReadNumber(System.Text.Json.JsonElement parent, string name)
    {
        if (parent.TryGetProperty(name, out System.Text.Json.JsonElement element) &&
            element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetInt32(out int value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Works like ReadNumber but also accepts the array form and uses its first element, so [15, 3]
    /// reads as 15. An empty array or a non-numeric first element yields null.
    /// </summary>
    private static int? ReadFormatValue(System.Text.Json.JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out System.Text.Json.JsonElement element))
        {
            return null;
        }

        if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetInt32(out int value))
        {
            return value;
        }

        if (element.ValueKind == System.Text.Json.JsonValueKind.Array && element.GetArrayLength() > 0
            && element[0].ValueKind == System.Text.Json.JsonValueKind.Number && element[0].TryGetInt32(out int first))
        {
            return first;
        }

        return null;
    }
}
