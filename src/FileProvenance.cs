using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxmeTia;

/// <summary>"避免流氓文件" · provenance checker.
///
/// Mojang and Modrinth both publish SHA-1 hashes, so for every jar the launcher installed we can
/// tell, without trusting anything we do not control:
///   - MODRINTH — the hash matches a Modrinth version; the page shows the real project and links
///                straight to its official project page.
///   - MOJANG   — the base client jar matches Mojang's own version manifest.
///   - UNKNOWN  — in neither index and not Mojang's: hand-copied, repacked or backdoored. The page
///                explains exactly where to go and get a clean copy.
///
/// Examined are the .jar, .zip and .jar.disabled files in mods/, resourcepacks/, shaderpacks/ and
/// datapacks/, plus every jar anywhere under versions/.</summary>
internal static class FileProvenance
{
    /// <summary>
    /// Process-wide cache of Mojang client-jar SHA-1s keyed by version id. It is shared by every
    /// analysis and is never cleared; only _mojangFetchedAt ages it.
    /// </summary>
    private static readonly Dictionary<string, string> MojangCache = new(StringComparer.OrdinalIgnoreCase);
    private static DateTimeOffset _mojangFetchedAt = DateTimeOffset.MinValue;

    public static async Task<ProvenanceReport> AnalyzeAsync(string gameDirectory, CancellationToken cancellationToken)
    {
        // 1. Gather the auditable files.
        var rows = new List<FileProvenanceRow>();
        var targets = new List<(string Path, string Folder)>();
        foreach (var folder in new[] { "mods", "resourcepacks", "shaderpacks", "datapacks" })
        {
            var directory = Path.Combine(gameDirectory, folder);
            if (!Directory.Exists(directory)) continue;
            foreach (var file in Directory.EnumerateFiles(directory)
                         .Where(path => path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                                     || path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                                     || path.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase)))
                targets.Add((file, folder));
        }
        var versionsFolder = Path.Combine(gameDirectory, "versions");
        string? versionNote = null;
        if (Directory.Exists(versionsFolder))
        {
            foreach (var file in Directory.EnumerateFiles(versionsFolder, "*.jar", SearchOption.AllDirectories))
                targets.Add((file, "versions"));
        }

        // 2. SHA-1 every one (cheap I/O, but bounded — modpacks reach a GB in truly absurd cases).
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, _) in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(path);
                // Missing files and files over 512 MiB (536,870,912 bytes) get no hash. Step 6
                // still lists them, always as UNKNOWN with an empty hash.
                if (!info.Exists || info.Length > 512L * 1024 * 1024) continue;
                await using var stream = File.OpenRead(path);
                var digest = await SHA1.HashDataAsync(stream, cancellationToken);
                // Lower-case hex gives a 40-character key, the length step 6 and the Mojang check
                // test for. Lookups are case-insensitive anyway.
                hashes[path] = Convert.ToHexStringLower(digest);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        // 3. Ask Modrinth who knows these hashes (100 per call).
        var lookup = new Dictionary<string, ModrinthVersion>(StringComparer.OrdinalIgnoreCase);
        // Identical copies share one hash, so Distinct keeps a 250-file instance with 40
        // duplicates to 210 hashes, sent as calls of 100, 100 and 10.
        foreach (var batch in hashes.Values.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(100))
        {
            try
            {
                // A failed batch is swallowed and the loop goes on, so one bad call leaves only
                // that batch's files UNKNOWN. Cancellation is swallowed here too.
                foreach (var pair in await ModrinthApi.GetVersionsByHashesAsync(batch, cancellationToken))
                    lookup[pair.Key] = pair.Value;
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
                                              or InvalidDataException or JsonException)
            {
                // Offline is normal — leave the rest UNKNOWN.
            }
        }

        // 4. Resolve those versions' project titles, one lookup per distinct project id.
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Versions with an empty project id are skipped. Step 6 also refuses to mark those files
        // MODRINTH.
        foreach (var id in lookup.Values.Select(version => version.ProjectId).Where(id => id.Length > 0).Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var title = await ModrinthApi.GetProjectTitleAsync(id, cancellationToken);
            // A missing title is not stored, and the row falls back to the raw project id.
            if (!string.IsNullOrEmpty(title)) titles[id] = title;
        }

        // 5. Mojang: the version ids the launcher installed, cross-checked in one manifest fetch.
        var versionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Same enumeration as step 1, so a jar's file name without ".jar" is taken as its Mojang
        // version id. For example, versions/1.20.1/1.20.1.jar gives "1.20.1".
        if (Directory.Exists(versionsFolder))
            foreach (var file in Directory.EnumerateFiles(versionsFolder, "*.jar", SearchOption.AllDirectories))
                versionIds.Add(Path.GetFileNameWithoutExtension(file));
        var mojang = await ReadMojangVersionsAsync(versionIds, cancellationToken);

        // 6. Stitch it together.
        foreach (var (path, folder) in targets)
        {
            var fileName = Path.GetFileName(path);
            var relative = Path.GetRelativePath(gameDirectory, path).Replace('\\', '/');
            hashes.TryGetValue(path, out var hash);
            // An unhashed file gets "". That misses the Modrinth lookup and fails the length-40
            // Mojang test, so it falls through to UNKNOWN.
            hash ??= "";
            long size = 0;
            try { size = new FileInfo(path).Length; } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

            // Modrinth is tried first, so a versions/ jar that Modrinth knows is reported as
            // MODRINTH, not MOJANG.
            if (lookup.TryGetValue(hash, out var match) && match.ProjectId is { Length: > 0 } projectId)
            {
                titles.TryGetValue(projectId, out var title);
                rows.Add(new FileProvenanceRow(ProvenanceKind.Modrinth, fileName, relative, folder, size, hash,
                    title ?? projectId,
                    "https://modrinth.com/project/" + projectId,
                    "可在 Modrinth 下载最新版本"));
                continue;
            }
            // Only versions/ jars are compared with Mojang, and only when the manifest produced at
            // least one hash. Otherwise every unmatched jar here is UNKNOWN.
            if (folder == "versions" && hash.Length == 40 && mojang.Count > 0)
            {
                var versionId = Path.GetFileNameWithoutExtension(fileName);
                if (mojang.TryGetValue(versionId, out var officialHash)
                    && officialHash.Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    rows.Add(new FileProvenanceRow(ProvenanceKind.Mojang, fileName, relative, folder, size, hash,
                        versionId + "（Mojang 官方）", "https://www.minecraft.net/",
                        "与 Mojang 官方版本文件一致"));
                    // Only the first matching version id goes into the note. The sort below does
                    // not change which one that is.
                    versionNote ??= $"版本 {versionId} 的客户端 jar 与 Mojang 官方哈希一致。";
                    continue;
                }
            }
            rows.Add(new FileProvenanceRow(ProvenanceKind.Unknown, fileName, relative, folder, size, hash, "", "",
                folder switch
                {
                    "mods" => "未知来源：可在 Modrinth / CurseForge 用文件名或哈希搜索，或用「可疑文件扫描」隔离",
                    "resourcepacks" => "未知来源：可在 Modrinth 资源包区搜索同名项目重新下载",
                    "shaderpacks" => "未知来源：可在 Modrinth 光影区搜索同名项目重新下载",
                    "datapacks" => "未知来源：可在 Modrinth 数据包区搜索同名项目重新下载",
                    _ => "未知来源：建议从 Mojang 官方启动器或版本目录重新安装该版本",
                }));
        }
        // Rows sort by the ProvenanceKind enum order, then by folder, then by file name, all
        // ignoring case.
        return new ProvenanceReport(rows.OrderBy(row => row.Kind).ThenBy(row => row.Folder, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.FileName, StringComparer.OrdinalIgnoreCase).ToArray(), versionNote ?? "");
    }

    /// Client jar hashes from Mojang's manifest, only for the ids we actually installed; found
    /// hashes are cached for 6 hours.
    private static async Task<Dictionary<string, string>> ReadMojangVersionsAsync(
        IReadOnlySet<string> versionIds, CancellationToken cancellationToken)
    {
        // Within six hours of a fetch, cached ids are reused; the manifest is fetched only for the
        // ids the cache lacks.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (MojangCache.Count > 0 && DateTimeOffset.Now - _mojangFetchedAt < TimeSpan.FromHours(6))
        {
            foreach (var id in versionIds)
                if (MojangCache.TryGetValue(id, out var hash)) result[id] = hash;
            if (result.Count == versionIds.Count) return result;
        }
        try
        {
            // The 25-second timeout covers each request separately: the manifest, then one details
            // file per installed id it lists.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            var manifest = await http.GetFromJsonAsync<JsonElement>(
                "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", cancellationToken);
            if (manifest.TryGetProperty("versions", out var versions) && versions.ValueKind == JsonValueKind.Array)
            {
                foreach (var version in versions.EnumerateArray())
                {
                    if (!version.TryGetProperty("id", out var idProperty)
                        || !version.TryGetProperty("url", out var urlProperty)) continue;
                    var id = idProperty.GetString();
                    var url = urlProperty.GetString();
                    // Ids that are not installed are skipped before any request, so each analysis
                    // makes one manifest fetch plus one fetch per matching id.
                    if (id is null || url is null || !versionIds.Contains(id) || result.ContainsKey(id)) continue;
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        using var detailsResponse = await http.GetAsync(url, cancellationToken);
                        detailsResponse.EnsureSuccessStatusCode();
                        using var details = JsonDocument.Parse(await detailsResponse.Content.ReadAsStringAsync(cancellationToken));
                        if (details.RootElement.TryGetProperty("downloads", out var downloads)
                            && downloads.TryGetProperty("client", out var clientProperty)
                            && clientProperty.TryGetProperty("sha1", out var hashProperty)
                            && hashProperty.GetString() is { Length: 40 } hash)
                        {
                            // Only a 40-character "sha1" is kept. Each details fetch fails on its
                            // own without dropping hashes already collected.
                            result[id] = hash;
                            MojangCache[id] = hash;
                        }
                    }
                    catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException) { }
                }
            }
            // The timestamp is set even when no hash was found. The cache is still bypassed then,
            // because Count stays 0.
            _mojangFetchedAt = DateTimeOffset.Now;
            return result;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException)
        {
            // On a failed manifest fetch, the caller gets only the cached ids.
            return result;
        }
    }

    /// Human-readable report for "复制体检报告".
    public static string Describe(ProvenanceReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"实例文件来源体检 · {DateTimeOffset.Now.LocalDateTime:yyyy-MM-dd HH:mm}");
        sb.AppendLine(report.Summary);
        if (report.VersionNote.Length > 0) sb.AppendLine(report.VersionNote);
        foreach (var row in report.Rows)
        {
            sb.AppendLine($"[{row.KindText}] {row.RelativePath}  {row.SizeText}");
            if (row.ProjectUrl.Length > 0) sb.AppendLine($"    官方渠道：{row.ProjectUrl}");
            if (row.Note.Length > 0) sb.AppendLine($"    {row.Note}");
        }
        return sb.ToString();
    }
}
