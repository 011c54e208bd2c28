/*
 * Fetches the Chinese language resource pack from GitHub Releases, installs it into the game's
 * resourcepacks folder, locates an already installed one and measures which enabled mods it
 * covers. ListReleasesAsync turns the release feed into a newest-first list of zip assets.
 * DownloadAsync streams one to a .part file, validates it and only then moves it into place.
 * Install validates again, copies the pack and enables it through PackOptions, while Remove
 * disables it before deleting. All requests share one static HttpClient carrying the GitHub
 * headers.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>
/// 「汉化插件」：CFPA 官方维护的《简体中文语言包》。
/// 这里负责从 GitHub Releases 拉取这个包并装进 resourcepacks；也能扫描游戏里已有的汉化资源包，
/// 并分析它对已装模组的覆盖情况。
/// 注意：这是一个资源包压缩文件，放进 resourcepacks 而不是装进 mods。
/// </summary>
static class I18nManager
{
    /// <summary>
    /// The query asks for fifteen releases per page.
    /// </summary>
    const string ReleasesApi = "https://api.github.com/repos/CFPAOrg/Minecraft-Mod-Language-Package/releases?per_page=15";
    static readonly HttpClient Http;

    static I18nManager()
    {
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        // GitHub's API rejects requests that carry no User-Agent.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("IxmeTia/" + AppFeed.Version + " (minecraft launcher)");
        Http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
    }

    public static async Task<I18nAsset[]> ListReleasesAsync(CancellationToken cancellationToken)
    {
        // A null body becomes an empty array, so an empty feed yields an empty list rather than an
        // exception.
        var releases = await JsonHttp.GetAsync<Release[]>(Http, ReleasesApi, cancellationToken) ?? [];
        var list = new List<I18nAsset>();
        foreach (var release in releases)
            foreach (var asset in release.Assets ?? [])
            {
                // The extension check ignores case, so ".ZIP" assets are kept too.
                if (!asset.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                // The version label falls back to the release name when the tag is blank.
                list.Add(new I18nAsset(asset.Name, asset.DownloadUrl, asset.Size,
                    string.IsNullOrWhiteSpace(release.TagName) ? release.Name : release.TagName, release.PublishedAt));
            }
        // Assets from the same release share its PublishedAt, so they tie in this order; at most
        // 60 are returned.
        return list.OrderByDescending(item => item.PublishedAt).Take(60).ToArray();
    }

    /// <summary>下载资源包到 destinationDirectory；文件校验通过后才算完成。</summary>
    public static async Task<string> DownloadAsync(I18nAsset asset, string destinationDirectory, Action<string> report, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destinationDirectory);
        var destination = Path.Combine(destinationDirectory, asset.Name);
        // Writing to a .part file keeps a half-finished download from ever sitting under the real
        // pack name.
        var staging = destination + ".part";
        try
        {
            report($"正在下载 {asset.Name}…");
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using var response = await Http.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                await input.CopyToAsync(output, cancellationToken);

            ValidatePack(staging);
            // An existing pack with the same file name is replaced.
            File.Move(staging, destination, overwrite: true);
            return destination;
        }
        finally
        {
            // After a successful move the .part file is gone, so this only cleans up after a
            // failure or cancellation; delete errors are swallowed so they don't hide the original
            // exception.
            if (File.Exists(staging)) { try { File.Delete(staging); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }

    static void ValidatePack(string path)
    {
        using var zip = ZipFile.OpenRead(path);     // 损坏的下载会在这里抛 InvalidDataException
        // For example, "assets/create/lang/zh_cn.json" matches, while a pack holding only
        // en_us.json fails.
        bool any = zip.Entries.Any(entry => entry.FullName.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)
                                         && entry.FullName.EndsWith("/lang/zh_cn.json", StringComparison.OrdinalIgnoreCase));
        if (!any) throw new InvalidDataException("这个文件里没有找到 assets/*/lang/zh_cn.json，可能不是汉化资源包。");
    }

    /// <summary>装到 resourcepacks 并启用，返回装好的资源包。</summary>
    public static LocalPack Install(string gameDirectory, string packZipPath)
    {
        ValidatePack(packZipPath);
        string directory = Path.Combine(gameDirectory, "resourcepacks");
        Directory.CreateDirectory(directory);
        string name = Path.GetFileName(packZipPath);
        string destination = Path.Combine(directory, name);
        File.Copy(packZipPath, destination, overwrite: true);

        // The record starts disabled, and the enabled copy is returned only after
        // SetResourcePackEnabled has succeeded.
        var pack = new LocalPack(destination, name, IsFolder: false, Enabled: false, new FileInfo(destination).Length, Removed: false);
        PackOptions.SetResourcePackEnabled(gameDirectory, pack, true);
        return pack with { Enabled = true };
    }

    public static void Remove(string gameDirectory, string fileName)
    {
        string path = Path.Combine(gameDirectory, "resourcepacks", fileName);
        var pack = new LocalPack(path, fileName, IsFolder: false, Enabled: true, Bytes: 0L, Removed: false);
        // Option-file errors are ignored so the pack file is still deleted.
        try { PackOptions.SetResourcePackEnabled(gameDirectory, pack, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>游戏文件夹里已有的汉化资源包（文件名里带「语言／漢化／汉化」等字样的那些）。</summary>
    public static string? FindInstalled(string gameDirectory)
    {
        string directory = Path.Combine(gameDirectory, "resourcepacks");
        if (!Directory.Exists(directory)) return null;
        string[] hints = ["语言", "漢化", "汉化", "language", "i18n", "translation", "中文"];
        // When several file names match, the most recently written one wins; with no match the
        // result is null.
        return Directory.EnumerateFiles(directory, "*.zip").Select(path => new FileInfo(path))
                        .Where(file => file.Exists && hints.Any(hint => file.Name.Contains(hint, StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(file => file.LastWriteTime).Select(file => file.Name).FirstOrDefault();
    }

    /// <summary>这个资源包覆盖了装着的模组里的哪些，哪些还漏着。</summary>
    public static I18nAnalysis Analyze(string gameDirectory, string packPath)
    {
        var namespaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var zip = ZipFile.OpenRead(packPath))
        {
            foreach (var entry in zip.Entries)
            {
                var parts = entry.FullName.Split('/');
                // assets/<namespace>/lang/zh_cn.json
                if (parts.Length < 4 || !parts[0].Equals("assets", StringComparison.OrdinalIgnoreCase)) continue;
                // The namespace is the third segment from the end: "assets/create/lang/zh_cn.json"
                // splits into four parts, so index is 1 and "create" is recorded.
                int index = parts.Length - 3;
                if (index < 1 || !parts[index + 1].Equals("lang", StringComparison.OrdinalIgnoreCase)) continue;
                if (parts[index + 2].Equals("zh_cn.json", StringComparison.OrdinalIgnoreCase)) namespaces.Add(parts[index]);
            }
        }
        var mods = new LocalMods(gameDirectory).Read(false).Where(mod => mod.Enabled).ToArray();
        // A mod with a blank id always counts as missing; id matching ignores case through the
        // set's comparer.
        var missing = mods.Where(mod => string.IsNullOrWhiteSpace(mod.Id) || !namespaces.Contains(mod.Id)).Select(mod => mod.FileName).ToArray();
        // Covered is total minus missing: ten enabled mods with three missing gives seven.
        return new I18nAnalysis(mods.Length, mods.Length - missing.Length, missing, namespaces.Count, packPath);
    }

    /// <summary>
    /// JsonPropertyName maps GitHub's snake_case fields onto these properties.
    /// </summary>
    private sealed record Release([property: JsonPropertyName("tag_name")] string TagName, string Name,
        [property: JsonPropertyName("published_at")] DateTimeOffset PublishedAt, Asset[]? Assets);

    private sealed record Asset(
        string Name,
        long Size,
        [property: JsonPropertyName("browser_download_url")] string DownloadUrl);
}
