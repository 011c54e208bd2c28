/*
 * Wraps the Modrinth v2 API through one shared HttpClient: searching projects, listing versions,
 * looking up versions by SHA1, expanding dependencies and downloading files. Version listings keep
 * only versions that have a primary file with a URL. The same rule decides which file CollectAsync
 * adds to a download list. GetInstalledProjectsAsync hashes local mod files and feeds them in
 * chunks of 100 to GetVersionsByHashesAsync, whose cap is also 100. DownloadAsync accepts a
 * ModrinthDownload from the dependency expansion. It checks the host before and after redirects,
 * writes to a staging file, verifies SHA1 when one is known and then moves the file into place.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Linq;

namespace IxmeTia;

// Modrinth v2 托管的依赖：url + 文件名 + sha1，与 library 同构；展开依赖时带上所属项目。
public sealed record ModrinthDownload(string Url, string Filename, string Sha1, string ProjectId = "");

static class ModrinthApi
{
    /// <summary>
    /// BaseAddress lets every relative path below resolve under /v2/. Redirects are followed
    /// automatically, which is why DownloadAsync checks the final URI again after the response
    /// arrives.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = true })
    {
        BaseAddress = new Uri("https://api.modrinth.com/v2/"),
        Timeout = TimeSpan.FromSeconds(25),
        DefaultRequestHeaders = { { "User-Agent", "IxmeTia/" + AppFeed.Version + " (minecraft launcher)" } },
    };

    /// <summary>
    /// Returns null for any other loader kind, so callers leave out the loader filter instead of
    /// sending an unknown value.
    /// </summary>
    public static string? LoaderFacet(LoaderKind loader) => loader switch
    {
        LoaderKind.Fabric => "fabric",
        LoaderKind.Forge => "forge",
        LoaderKind.NeoForge => "neoforge",
        _ => null,
    };

    // MC 实例下的模组搜索：预装 Mod 加载器分面 + 实例版本分面。
    public static async Task<ModrinthSearch> SearchAsync(string query, string gameVersion,
        LoaderKind loader, int offset = 0, CancellationToken cancellationToken = default)
    {
        // Each inner array is one facet group. For 1.20.1 with Fabric this serializes to
        // [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]].
        var facets = new List<object> { new[] { "project_type:mod" }, new[] { "versions:" + gameVersion } };
        var facet = LoaderFacet(loader);
        if (facet is not null) facets.Add(new[] { "categories:" + facet });
        var facetsJson = JsonSerializer.Serialize(facets);
        // The offset maps to the API's offset parameter (index is the sort order) and pages by 24 results.
        var url = $"search?query={Uri.EscapeDataString(query)}&facets={Uri.EscapeDataString(facetsJson)}&offset={offset}&limit=24";
        // A null body throws. A missing hit list becomes an empty array, so callers can enumerate
        // Hits without a null check.
        var result = await JsonHttp.GetAsync<ModrinthSearch>(Http, url, cancellationToken)
                     ?? throw new InvalidDataException("Modrinth 返回了空结果。");
        return result with { Hits = result.Hits ?? Array.Empty<ModrinthHit>() };
    }

    /// <summary>
    /// The project type comes from the caller. An empty game version drops the version facet. There
    /// is no offset, so only the first 8 hits are ever returned.
    /// </summary>
    public static async Task<ModrinthSearch> SearchContentAsync(string query, string projectType,
        string gameVersion, CancellationToken cancellationToken = default)
    {
        var facets = new List<object> { new[] { "project_type:" + projectType } };
        if (gameVersion.Length > 0) facets.Add(new[] { "versions:" + gameVersion });
        var url = $"search?query={Uri.EscapeDataString(query)}&facets={Uri.EscapeDataString(JsonSerializer.Serialize(facets))}&limit=8";
        var result = await JsonHttp.GetAsync<ModrinthSearch>(Http, url, cancellationToken)
                     ?? throw new InvalidDataException("Modrinth 返回了空结果。");
        return result with { Hits = result.Hits ?? Array.Empty<ModrinthHit>() };
    }

    public static async Task<ModrinthVersion[]> GetContentVersionsAsync(
        string projectId, string gameVersion, CancellationToken cancellationToken)
    {
        // The version filter is a JSON array that is then escaped. For example, "1.20.1" becomes
        // ["1.20.1"] before escaping. The filter is left out entirely when gameVersion is empty.
        var url = "project/" + Uri.EscapeDataString(projectId) + "/version?include_changelog=false";
        if (gameVersion.Length > 0)
            url += "&game_versions=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { gameVersion }));
        var versions = await JsonHttp.GetAsync<ModrinthVersion[]>(Http, url, cancellationToken)
                       ?? Array.Empty<ModrinthVersion>();
        // Drops versions with no downloadable primary file and sorts the rest newest first, so
        // index 0 is the latest published version.
        return versions.Where(version => version.Files.Any(file => file.Primary && file.Url.Length > 0))
                       .OrderByDescending(version => version.DatePublished).ToArray();
    }

    /// <summary>
    /// Looks up each optional dependency that names a project, one request at a time, for the same
    /// game version and loader. It keeps the first version returned. Dependencies that give only a
    /// version ID are skipped, and so are projects with no matching version.
    /// </summary>
    public static async Task<List<(ModrinthVersion Version, string ProjectId)>> GetOptionalDependenciesAsync(
        ModrinthVersion version, string gameVersion, LoaderKind loader, CancellationToken cancellationToken)
    {
        var result = new List<(ModrinthVersion Version, string ProjectId)>();
        foreach (var dependency in version.Dependencies.Where(item =>
                 item.DependencyType == "optional" && !string.IsNullOrEmpty(item.ProjectId)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // GetVersionsAsync does not sort, so versions[0] is simply the first entry in the
            // API's own order.
            var versions = await GetVersionsAsync(dependency.ProjectId!, gameVersion, loader, cancellationToken);
            if (versions.Length > 0) result.Add((versions[0], dependency.ProjectId!));
        }
        return result;
    }

    /// <summary>
    /// Returns null when the request fails, is cancelled, has bad data or JSON, or when the
    /// response is not an object with a title. Cancellation here therefore yields null and does not
    /// throw.
    /// </summary>
    public static async Task<string?> GetProjectTitleAsync(string projectId, CancellationToken cancellationToken)
    {
        try
        {
            var project = await JsonHttp.GetAsync<JsonElement>(Http,
                "project/" + Uri.EscapeDataString(projectId), cancellationToken);
            return project.ValueKind == JsonValueKind.Object
                   && project.TryGetProperty("title", out var title)
                ? title.GetString() : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
                                          or InvalidDataException or JsonException)
        {
            return null;
        }
    }

    // Modrinth 批量按 SHA1 查询当前版本；Curse 等来源没有这个指纹会在这里自然跳过。
    // 校验和走 POST 正文，不放进 query。
    public static async Task<Dictionary<string, ModrinthVersion>> GetVersionsByHashesAsync(
        IEnumerable<string> hashes, CancellationToken cancellationToken)
    {
        // Only 40-character strings, the length of a hex SHA1, pass the filter. Duplicates are
        // removed ignoring case, and only the first 100 are kept. Empty input returns an empty
        // dictionary without sending a request.
        var values = hashes.Where(hash => hash.Length == 40).Distinct(StringComparer.OrdinalIgnoreCase)
                           .Take(100).ToArray();
        if (values.Length == 0) return new();
        // The body is {"hashes":[...],"algorithm":"sha1"}. A non-success status throws
        // HttpRequestException. Hashes that Modrinth does not recognise are simply missing from
        // the result.
        using var response = await Http.PostAsJsonAsync("version_files",
            new { hashes = values, algorithm = "sha1" }, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await JsonHttp.ReadAsync<Dictionary<string, ModrinthVersion>>(response.Content, cancellationToken)
               ?? new();
    }

    // 已装 Mod（含已禁用）按 SHA1 对应的 Modrinth 项目，补装时据此跳过已装的 Mod。
    public static async Task<HashSet<string>> GetInstalledProjectsAsync(IEnumerable<LocalMod> mods, CancellationToken cancellationToken)
    {
        // Every file is read in full. Lowercase hex output always passes the 40-character filter.
        // A file that cannot be opened throws and ends the whole lookup.
        var hashes = new List<string>();
        foreach (var mod in mods)
        {
            await using var stream = File.OpenRead(mod.Path);
            hashes.Add(Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, cancellationToken)));
        }
        var projects = new HashSet<string>();
        // Chunks of 100 match the cap in GetVersionsByHashesAsync, so no hash is dropped. Each
        // chunk is one POST, and the set merges project IDs that are shared across files.
        foreach (var chunk in hashes.Chunk(100))
            foreach (var version in (await GetVersionsByHashesAsync(chunk, cancellationToken)).Values)
                if (version.ProjectId is { Length: > 0 }) projects.Add(version.ProjectId);
        return projects;
    }

    // 实例模组搜索的版本列表：预装加载器分面 + 实例 MC 版本。
    public static async Task<ModrinthVersion[]> GetVersionsAsync(string projectId, string gameVersion,
        LoaderKind loader, CancellationToken cancellationToken)
    {
        var facet = LoaderFacet(loader);
        // For Fabric this gives the escaped form of ["fabric"]. An unknown loader sends a literal
        // [] instead.
        var loaders = facet is null ? "[]" : Uri.EscapeDataString(JsonSerializer.Serialize(new[] { facet })) ?? "";
        // Unlike GetContentVersionsAsync, the game version filter is always sent, even when the
        // version is empty.
        var url = "project/" + Uri.EscapeDataString(projectId)
                + "/version?game_versions=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { gameVersion }))
                + "&loaders=" + loaders + "&include_changelog=false";
        var versions = await JsonHttp.GetAsync<ModrinthVersion[]>(Http, url, cancellationToken)
                       ?? Array.Empty<ModrinthVersion>();
        // The result is filtered but not sorted. FirstOrDefault and [0] in callers therefore pick
        // the API's first entry.
        return versions.Where(v => v.Files.Any(f => f.Primary && f.Url.Length > 0)).ToArray();
    }

    // 把一个版本的必需依赖展开成下载清单（递归、按 SHA1 或 URL 去重、最多展开 3 层依赖）。
    public static async Task<List<ModrinthDownload>> ExpandDependenciesAsync(
        ModrinthVersion version, string gameVersion, LoaderKind loader,
        CancellationToken cancellationToken, int depth = 0)
    {
        // One visited set serves the whole recursion, so a file reached through several dependency
        // paths is added only once. This also stops dependency cycles. A non-zero starting depth
        // leaves fewer levels to expand.
        var downloads = new List<ModrinthDownload>();
        var visited = new HashSet<string>();
        await CollectAsync(version, gameVersion, loader, downloads, visited, cancellationToken, depth);
        return downloads;
    }

    static async Task CollectAsync(ModrinthVersion version, string gameVersion, LoaderKind loader,
        List<ModrinthDownload> downloads, HashSet<string> visited, CancellationToken cancellationToken, int depth)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A version with no downloadable primary file adds nothing, and its dependencies are not
        // followed either.
        var file = version.Files.FirstOrDefault(f => f.Primary && f.Url.Length > 0);
        if (file is null) return;
        // The key is the SHA1 when the file has one, otherwise the URL.
        if (!visited.Add(file.Hashes?.Sha1 ?? file.Url)) return;   // 去重
        // Entries are added in pre-order: the root version comes first, and each parent comes
        // before its dependencies. A missing SHA1 is stored as "", which makes DownloadAsync skip
        // verification.
        downloads.Add(new ModrinthDownload(file.Url, file.Filename, file.Hashes?.Sha1 ?? "", version.ProjectId));
        // The root is at depth 0 and its dependencies are at 1, 2 and 3. A version at depth 3 is
        // added but its dependencies are not followed, so at most four levels of files are
        // collected.
        if (depth >= 3) return;
        // Only required dependencies are followed. Optional ones are handled by
        // GetOptionalDependenciesAsync.
        foreach (var dependency in version.Dependencies.Where(d => d.DependencyType == "required"))
        {
            ModrinthVersion? resolved = null;
            // A pinned version is fetched as is, without filtering by game version or loader.
            if (!string.IsNullOrEmpty(dependency.VersionId))   // 固定版本
                resolved = await JsonHttp.GetAsync<ModrinthVersion>(Http,
                    "version/" + Uri.EscapeDataString(dependency.VersionId!), cancellationToken);
            else if (!string.IsNullOrEmpty(dependency.ProjectId))   // 只给项目 ID，按所选 MC 版本取首个
                resolved = (await GetVersionsAsync(dependency.ProjectId!, gameVersion, loader, cancellationToken)).FirstOrDefault();
            // A dependency that cannot be resolved is skipped silently.
            if (resolved is not null)
                await CollectAsync(resolved, gameVersion, loader, downloads, visited, cancellationToken, depth + 1);
        }
    }

    public static async Task DownloadAsync(ModrinthDownload item, string destination,
        CancellationToken cancellationToken, bool overwrite = true)
    {
        if (!Uri.TryCreate(item.Url, UriKind.Absolute, out var uri) || !IsDownloadUri(uri))
            throw new InvalidDataException("下载地址无效：" + item.Url);
        // A GUID in "N" format makes the staging name unique for each call. With CreateNew, an
        // existing file of that name throws instead of being overwritten.
        var staging = destination + "." + Guid.NewGuid().ToString("N") + ".cvd-tmp";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("modrinth-download-meta", "{\"reason\":\"standalone\"}");
            // ResponseHeadersRead streams the body straight to disk instead of buffering it in
            // memory.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // After redirects, RequestMessage.RequestUri holds the final address. A redirect to a
            // host outside the allowed list fails before any bytes are written.
            var final = response.RequestMessage?.RequestUri;
            if (final is null || !IsDownloadUri(final))
                throw new InvalidDataException("Modrinth 下载重定向到了未知地址。");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The inner using block closes the output before the hash check reopens the file and
            // before File.Move runs. Both would fail while the exclusive write handle is still
            // open.
            await using (var output = new FileStream(
                staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            // The hash is checked only when a 40-character SHA1 is known. A mismatch throws, and
            // the finally block then deletes the staged file.
            if (item.Sha1 is { Length: 40 })
            {
                await using var verification = File.OpenRead(staging);
                var hash = Convert.ToHexStringLower(await SHA1.HashDataAsync(verification, cancellationToken));
                if (!hash.Equals(item.Sha1, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("文件 " + item.Filename + " 校验失败。");
            }
            // With overwrite set to false, an existing destination makes Move throw, and the
            // staged file is removed in the finally block.
            File.Move(staging, destination, overwrite);
        }
        finally
        {
            // After a successful move the staging file is gone, and File.Delete on a missing path
            // does not throw. I/O errors here are swallowed so they cannot hide the original
            // exception.
            try { File.Delete(staging); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    // 下载只允许 HTTPS 的 Modrinth CDN 域名。
    static bool IsDownloadUri(Uri uri) => uri.Scheme == Uri.UriSchemeHttps
        && uri.UserInfo.Length == 0 && uri.IsDefaultPort
        && (uri.Host.Equals("cdn.modrinth.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("modrinth.net", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".modrinth.net", StringComparison.OrdinalIgnoreCase));
}
