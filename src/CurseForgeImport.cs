/*
 * Opens a CurseForge pack zip and turns its manifest.json into a CurseManifest holding the game
 * version, a single loader kind with its build, and the referenced project and file ids. Every
 * problem found in the manifest's shape or content surfaces as InvalidDataException, so callers
 * handle one exception type.
 */
using System.IO.Compression;
using System.Text.Json;

namespace IxmeTia;

/// <summary>读取 CurseForge 整合包的 manifest.json；只读清单，不联网。</summary>
internal static class CurseForgeImport
{
    /// <summary>
    /// Throws InvalidDataException when manifest.json is absent, when no Minecraft version is
    /// given, or when the loader is not Forge, NeoForge or Fabric.
    /// </summary>
    public static CurseManifest ReadManifest(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry("manifest.json") ?? throw new InvalidDataException("不是 CurseForge 整合包（缺少 manifest.json）。");
        try
        {
            using var stream = entry.Open();
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            // The version must be a non-empty string; GetString on a non-string value throws
            // InvalidOperationException, which the catch below rewraps.
            if (!root.TryGetProperty("minecraft", out var minecraft)
                || !minecraft.TryGetProperty("version", out var versionElement)
                || versionElement.GetString() is not { Length: > 0 } version)
                throw new InvalidDataException("整合包没有标明 Minecraft 版本。");

            // The primary loader wins; without one marked primary the first listed is used.
            var loaders = minecraft.TryGetProperty("modLoaders", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().ToArray() : [];
            // An entry counts as primary only when its primary field is the JSON literal true.
            var chosen = loaders.FirstOrDefault(item => item.TryGetProperty("primary", out var primary) && primary.ValueKind == JsonValueKind.True);
            // Undefined means no primary entry was found; an empty list stays Undefined and the
            // loader becomes None.
            if (chosen.ValueKind == JsonValueKind.Undefined && loaders.Length > 0) chosen = loaders[0];
            string loaderId = chosen.ValueKind == JsonValueKind.Object && chosen.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
            // Loader ids read "forge-47.2.0", "neoforge-20.4.1", "fabric-0.15.0".
            var dash = loaderId.IndexOf('-');
            // Only the first dash splits, so everything after it, dashes included, is the loader
            // version; an id without a dash maps to LoaderKind.None.
            var (kind, loaderVersion) = dash < 0 ? ("", "") : (loaderId[..dash].ToLowerInvariant(), loaderId[(dash + 1)..]);
            var loader = kind switch
            {
                "" => LoaderKind.None,
                "forge" => LoaderKind.Forge,
                "neoforge" => LoaderKind.NeoForge,
                "fabric" => LoaderKind.Fabric,
                _ => throw new InvalidDataException("暂不支持此加载器：" + loaderId),
            };

            // projectID and fileID must be present, or KeyNotFoundException is rewrapped below; a
            // file counts as required unless required is the literal false.
            var files = root.TryGetProperty("files", out var fileList) && fileList.ValueKind == JsonValueKind.Array
                ? fileList.EnumerateArray().Select(file => new CurseFileRef(
                    file.GetProperty("projectID").GetInt64(), file.GetProperty("fileID").GetInt64(),
                    !file.TryGetProperty("required", out var required) || required.ValueKind != JsonValueKind.False)).ToArray()
                : [];
            // A missing name, or a JSON null, gives an empty pack name.
            string name = root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() ?? "" : "";
            return new CurseManifest(name, version, loader, loaderVersion, files);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("manifest.json 无法解析。", exception);
        }
    }
}
