/*
 * Reads a MultiMC-style instance zip. FindRoot locates the folder holding the instance files, and
 * ReadConfig turns instance.cfg into key-value pairs. ReadPack then combines them: the name and a
 * first game version come from the config, and mmc-pack.json components replace the version and
 * set the loader.
 */
using System.IO.Compression;
using System.Text.Json;

namespace IxmeTia;

/// <summary>MultiMC / Prism 整合包里读出的实例信息。</summary>
internal sealed record MultiMcPack(string Name, string Version, LoaderKind Loader, string LoaderVersion);

/// <summary>
/// 读取 MultiMC 导出的 .zip：mmc-pack.json 的组件给出游戏与加载器版本，instance.cfg 给出名称。
/// 两者在压缩包根目录，或在以实例命名的一层文件夹里。
/// </summary>
internal static class MultiMcImport
{
    public static MultiMcPack ReadPack(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var root = FindRoot(archive) ?? throw new InvalidDataException("不是 MultiMC 整合包（缺少 mmc-pack.json / instance.cfg）。");
        // A missing instance.cfg gives an empty dictionary, so the name is empty and the version
        // must come from mmc-pack.json.
        var config = ReadConfig(archive.GetEntry(root + "instance.cfg"));
        // IntendedVersion is only a fallback, because a net.minecraft component below replaces it.
        string version = config.GetValueOrDefault("IntendedVersion", "");
        LoaderKind loader = LoaderKind.None;
        string loaderVersion = "";
        if (archive.GetEntry(root + "mmc-pack.json") is { } packEntry)
        {
            try
            {
                using var stream = packEntry.Open();
                using var document = JsonDocument.Parse(stream);
                // A missing or non-array components value keeps the config version and leaves no
                // loader.
                if (document.RootElement.TryGetProperty("components", out var components) && components.ValueKind == JsonValueKind.Array)
                    foreach (var component in components.EnumerateArray())
                    {
                        string uid = component.TryGetProperty("uid", out var uidElement) ? uidElement.GetString() ?? "" : "";
                        string value = component.TryGetProperty("version", out var versionElement) ? versionElement.GetString() ?? "" : "";
                        // Unknown uids fall through untouched. If several loader components
                        // appear, the last one wins.
                        switch (uid)
                        {
                            case "net.minecraft": version = value; break;
                            case "net.fabricmc.fabric-loader": (loader, loaderVersion) = (LoaderKind.Fabric, value); break;
                            case "net.minecraftforge": (loader, loaderVersion) = (LoaderKind.Forge, value); break;
                            case "net.neoforged": (loader, loaderVersion) = (LoaderKind.NeoForge, value); break;
                            // This throws InvalidDataException directly, which the JsonException
                            // catch below does not intercept.
                            case "org.quiltmc.quilt-loader": throw new InvalidDataException("暂不支持 Quilt 整合包。");
                        }
                    }
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("mmc-pack.json 无法解析。", exception);
            }
        }
        // This is empty when neither file names a version, or when the net.minecraft component has
        // an empty version string.
        if (version.Length == 0) throw new InvalidDataException("整合包没有标明 Minecraft 版本。");
        return new MultiMcPack(config.GetValueOrDefault("name", ""), version, loader, loaderVersion);
    }

    /// <summary>Returns "" or "folder/" for the folder holding mmc-pack.json or instance.cfg, or null.</summary>
    internal static string? FindRoot(ZipArchive archive)
    {
        // The method returns on the first match in archive order. If instance files sit both at
        // the root and one folder deep, whichever entry is listed first decides.
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            // For a root entry slash is -1, so file is the whole name and the returned root is
            // empty. For pack/instance.cfg the returned root is pack/.
            var slash = name.LastIndexOf('/');
            var file = name[(slash + 1)..];
            // Only the root or one folder deep counts, so a stray file inside .minecraft is not taken.
            if ((file == "mmc-pack.json" || file == "instance.cfg") && name.Count(ch => ch == '/') <= 1)
                return name[..(slash + 1)];
        }
        return null;
    }

    static Dictionary<string, string> ReadConfig(ZipArchiveEntry? entry)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (entry is null) return values;
        using var reader = new StreamReader(entry.Open());
        while (reader.ReadLine() is { } line)
        {
            // Lines with no = or starting with one are skipped. For name=My Pack the key name maps
            // to My Pack, both parts trimmed.
            var separator = line.IndexOf('=');
            // TryAdd keeps the first occurrence of a repeated key.
            if (separator > 0) values.TryAdd(line[..separator].Trim(), line[(separator + 1)..].Trim());
        }
        return values;
    }
}
