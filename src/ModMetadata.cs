/*
 * Extracts a display name, version and id from a mod archive. Read tries fabric.mod.json,
 * quilt.mod.json and mcmod.info, then neoforge.mods.toml and mods.toml, then META-INF/MANIFEST.MF,
 * and returns at the first source that yields a name; the manifest also accepts a version alone.
 * Every value passes through Clean or CleanId, which strip unwanted characters and cap lengths.
 * Archive, access, size and JSON failures end in three nulls.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace IxmeTia;

/// <summary>
/// 从本地 Mod 文件中读取元数据，覆盖常见加载器：
/// Fabric（fabric.mod.json）、Forge（mcmod.info / META-INF/mods.toml）、
/// NeoForge（META-INF/neoforge.mods.toml）、Quilt（quilt.mod.json）、
/// 以及 META-INF/MANIFEST.MF 兜底。
/// </summary>
internal static class ModMetadata
{
    // 按顺序尝试的元数据文件
    private static readonly string[] JsonModEntries = ["fabric.mod.json", "quilt.mod.json", "mcmod.info"];
    /// <summary>
    /// The NeoForge file comes first, so a jar with both TOML files reports the NeoForge one.
    /// </summary>
    private static readonly string[] TomlModEntries = ["META-INF/neoforge.mods.toml", "META-INF/mods.toml"];
    /// <summary>
    /// An oversized entry throws from ReadEntry and, through the catch in Read, ends the whole
    /// lookup with nulls rather than moving on to the next source.
    /// </summary>
    private const int MaxEntryBytes = 64 * 1024;
    private const int MaxNameLength = 64;
    private const int MaxVersionLength = 32;

    /// <summary>尽量读取 Mod 的名称、版本与 Id。</summary>
    public static (string? Name, string? Version, string? Id) Read(string jarPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(jarPath);

            foreach (var entryName in JsonModEntries)
            {
                var entry = FindEntry(archive, entryName);
                if (entry is null) continue;

                // A malformed file is skipped, so the next file, the TOML and the manifest are still tried.
                using var document = ParseOrNull(ReadEntry(entry));
                if (document is null) continue;
                // In mcmod.info, the first mod object with a non-empty string name wins. If none
                // qualifies, the loop moves on to the next file.
                if (entryName == "mcmod.info")
                    foreach (var mod in EnumerateInfoMods(document.RootElement))
                    {
                        if (mod.TryGetProperty("name", out var modName)
                            && Text(modName) is { Length: > 0 })
                            return (
                                Clean(modName.GetString(), MaxNameLength),
                                CleanVersion(mod),
                                CleanId(mod.TryGetProperty("modid", out var modId)
                                    ? Text(modId)
                                    : null)
                            );
                    }
                else
                {
                    var root = document.RootElement;
                    // quilt.mod.json keeps the id and version under quilt_loader, the name under its metadata.
                    var names = root;
                    if (root.TryGetProperty("quilt_loader", out var loader))
                        (root, names) = (loader, loader.TryGetProperty("metadata", out var metadata) ? metadata : loader);
                    if (names.TryGetProperty("name", out var name)
                        && Text(name) is { Length: > 0 })
                        return (
                            Clean(name.GetString(), MaxNameLength),
                            CleanVersion(root),
                            CleanId(root.TryGetProperty("id", out var id) ? Text(id) : null)
                        );
                    // With no name, the id serves as the name too: id "examplemod" returns
                    // ("examplemod", its version, "examplemod"). With neither name nor id, the
                    // next file is tried.
                    if (root.TryGetProperty("id", out var plainId)
                        && Text(plainId) is { Length: > 0 })
                        return (
                            Clean(plainId.GetString(), MaxNameLength),
                            CleanVersion(root),
                            CleanId(plainId.GetString())
                        );
                }
            }

            foreach (var entryName in TomlModEntries)
            {
                var entry = FindEntry(archive, entryName);
                if (entry is null) continue;

                var mod = ReadTomlMod(ReadEntry(entry));
                // A TOML result with only a version has a null Name and is passed over, so the
                // next TOML file or the manifest is tried.
                if (mod is { Name: not null } value) return value;
            }

            var manifest = FindEntry(archive, "META-INF/MANIFEST.MF");
            if (manifest is not null)
            {
                // Implementation-* keys take priority over Bundle-* keys, and the manifest
                // supplies no id.
                var values = ReadManifest(ReadEntry(manifest));
                var name = values.GetValueOrDefault("Implementation-Title")
                           ?? values.GetValueOrDefault("Bundle-Name");
                var version = values.GetValueOrDefault("Implementation-Version")
                              ?? values.GetValueOrDefault("Bundle-Version");
                if (name is not null || version is not null)
                    return (Clean(name, MaxNameLength), Clean(version, MaxVersionLength), null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or JsonException or NotSupportedException)
        {
            // 损坏或不受支持的 jar/zip 等格式一律视为没有可用元数据。
        }

        return (null, null, null);
    }

    /// <summary>
    /// Tries the exact entry name first, then scans every entry without regard to case.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string name)
        => archive.GetEntry(name)
           ?? archive.Entries.FirstOrDefault(entry =>
                entry.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string ReadEntry(ZipArchiveEntry entry)
    {
        if (entry.Length > MaxEntryBytes) throw new InvalidDataException("元数据文件过大。");
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Only a JSON syntax error becomes null here.
    /// </summary>
    private static JsonDocument? ParseOrNull(string text)
    {
        try { return JsonDocument.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// mcmod.info may be a single object or an array of them, and both are enumerated as a sequence
    /// of mod objects.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateInfoMods(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
            foreach (var child in root.EnumerateArray()) yield return child;
        else
            yield return root;
    }

    /// <summary>
    /// 读取 TOML mod 的 displayName / name / version。
    /// 只解析 [[mods]] 段落中的简单字符串键值，不需要完整 TOML 解析器。
    /// </summary>
    // 从 neoforge.mods.toml / mods.toml 的 [[mods]] 段落中提取字段
    private static (string? Name, string? Version, string? Id)? ReadTomlMod(string text)
    {
        // Keys are read from the top of the file up to the first header other than [[mods]], so
        // keys above the first header count too. displayName, name and modId keep the last value
        // seen, and version keeps the first. The result is null when no name source and no version
        // were found.
        string? displayName = null, name = null, id = null, version = null;
        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var trimmed = line.Trim();
            // 碰到下一个 [section] 时结束
            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                // Spaces inside the brackets are ignored, so [[ mods ]] also keeps reading.
                if (trimmed.Replace(" ", "", StringComparison.Ordinal) != "[[mods]]")
                    break; // 不是 [[mods]] 段落
            }
            if (trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.Length == 0) continue;

            var eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;

            var key = trimmed[..eq].Trim();
            var val = Unquote(trimmed[(eq + 1)..].Trim());
            if (val.Length == 0) continue;

            switch (key)
            {
                case "displayName": displayName = val; break;
                case "name": name = val; break;
                case "modId": id = val; break;
                case "version": version ??= val; break;
            }
        }

        var modName = displayName ?? name ?? id;
        return modName is null && version is null
            ? null
            : (Clean(modName, MaxNameLength), Clean(version, MaxVersionLength), CleanId(id));
    }

    /// <summary>
    /// Reads the "Key: Value" lines of a JAR manifest. Lines starting with whitespace continue a
    /// wrapped value and are dropped, so a long value keeps only its first line. TryAdd keeps the
    /// first occurrence, so main-section attributes at the top outrank repeats in later per-entry
    /// sections.
    /// </summary>
    private static Dictionary<string, string> ReadManifest(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0 || char.IsWhiteSpace(line[0])) continue;
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            result.TryAdd(key, value);
        }
        return result;
    }

    /// <summary>去掉 TOML 字符串两边的可选引号和行尾注释。</summary>
    private static string Unquote(string value)
    {
        // A quoted value first loses a trailing " #" comment after its closing quote.
        if (value.Length > 0 && value[0] is '"' or '\'' && value.IndexOf(value[0], 1) is > 0 and var end
            && value.IndexOf(" #", end, StringComparison.Ordinal) is >= 0 and var cut)
            value = value[..cut].TrimEnd();
        // For example, '1.0' # x is first cut to '1.0' and then returned as 1.0.
        if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
            return value[1..^1];
        // An unquoted value is cut at " #", so abc # x becomes abc.
        var comment = value.IndexOf(" #", StringComparison.Ordinal);
        return comment >= 0 ? value[..comment] : value;
    }

    /// <summary>
    /// A missing, non-string or empty version gives null; any other version is cleaned and cut to
    /// 32 characters.
    /// </summary>
    private static string? CleanVersion(JsonElement mod)
        => mod.TryGetProperty("version", out var version) && Text(version) is { Length: > 0 } text
            ? Clean(text, MaxVersionLength) : null;

    /// <summary>非字符串的字段（如 "version": 1.2）视为没有该字段。</summary>
    private static string? Text(JsonElement value)
        => value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Keeps only ASCII letters, digits, '_', '-' and '.', up to 64 characters, so " my-mod!" gives
    /// "my-mod". It returns null when nothing is left.
    /// </summary>
    private static string? CleanId(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var builder = new StringBuilder(Math.Min(text.Length, MaxNameLength));
        var trimmed = text.Trim();
        foreach (var ch in trimmed)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '_' or '-' or '.')
            {
                builder.Append(ch);
                if (builder.Length >= MaxNameLength) break;
            }
        }
        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// Drops control characters such as line breaks from the trimmed text and stops at maxLength,
    /// so a 100-character name becomes its first 64. Null, blank or all-control input gives null.
    /// </summary>
    private static string? Clean(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var builder = new StringBuilder(Math.Min(text.Length, maxLength));
        var trimmed = text.Trim();
        foreach (var ch in trimmed)
        {
            if (char.IsControl(ch)) continue;
            builder.Append(ch);
            if (builder.Length >= maxLength) break;
        }
        return builder.Length == 0 ? null : builder.ToString();
    }
}
