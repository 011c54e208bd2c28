/*
 * Checks the active mods in a game directory against Modrinth for a chosen game version, and can
 * replace one mod file with a newer build. GetTargetVersionsAsync supplies the version choices.
 * AnalyzeAsync hashes each mod with SHA-1, looks the digests up in batches to find each file's
 * project, then fetches that project's versions for the target version and loader, building one
 * RadarRow per mod. UpgradeAsync takes a row whose Download is set, downloads into a staging file
 * and moves the old file into a backup folder before putting the new one in place. Describe turns
 * a RadarReport into plain text.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxmeTia;

/// <summary>
/// One scan result for one mod file. LatestVersion and ProjectUrl are empty strings rather than
/// null when unknown, which the display properties below rely on.
/// </summary>
public sealed record RadarRow(
    string FileName,
    string ModName,
    string CurrentVersion,
    RadarStatus Status,
    string LatestVersion,
    string ProjectUrl,
    ModrinthDownload? Download,
    string Note)
{
    /// <summary>
    /// Any status not matched here, Unknown included, gets the last label.
    /// </summary>
    public string StatusText => Status switch
    {
        RadarStatus.Upgradeable => "可升级",
        RadarStatus.Compatible => "已兼容",
        RadarStatus.Unsupported => "不支持目标版本",
        _ => "未知来源"
    };

    /// <summary>
    /// A row can be Upgradeable yet have no Download when the newest version lists no primary file
    /// with a URL; such a row cannot be upgraded.
    /// </summary>
    public bool CanUpgrade => Status == RadarStatus.Upgradeable && Download != null;

    /// <summary>
    /// An empty CurrentVersion means the file's details could not be read or held no version.
    /// </summary>
    public string VersionText => CurrentVersion.Length == 0
        ? "版本未知"
        : $"当前 {CurrentVersion}";

    public string TargetText => LatestVersion.Length == 0 ? "" : $"最新兼容 {LatestVersion}";
}

/// <summary>
/// NetworkUnavailable is set only when every hash lookup batch failed, so Summary can show a
/// network message instead of counts.
/// </summary>
public sealed record RadarReport(
    RadarRow[] Rows,
    string TargetVersion,
    bool NetworkUnavailable = false)
{
    /// <summary>
    /// Each count rescans Rows on every read, so callers reading it in a loop pay that cost each
    /// time.
    /// </summary>
    public int UpgradeableCount => Rows.Count(row => row.Status == RadarStatus.Upgradeable);
    public int CompatibleCount => Rows.Count(row => row.Status == RadarStatus.Compatible);
    public int UnsupportedCount => Rows.Count(row => row.Status == RadarStatus.Unsupported);
    public int UnknownCount => Rows.Count(row => row.Status == RadarStatus.Unknown);

    /// <summary>
    /// The network message wins over the empty-list message, which wins over the counts.
    /// </summary>
    public string Summary => NetworkUnavailable
        ? "网络不可用，请联网后重试"
        : Rows.Length == 0
            ? "没有找到可扫描的 Mod。"
            : $"目标 {TargetVersion}：可升级 {UpgradeableCount}，已兼容 {CompatibleCount}，" +
              $"不支持 {UnsupportedCount}，未知来源 {UnknownCount}。";
}

internal static class UpgradeRadar
{
    /// <summary>
    /// Returns the current stable release first, then other release ids in manifest order, capped
    /// at 25 entries in total and de-duplicated case-insensitively. Any request or parse failure, a
    /// cancellation, or a manifest with no latest release yields an empty array.
    /// </summary>
    public static async Task<string[]> GetTargetVersionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var manifest = await client.GetFromJsonAsync<JsonElement>(
                "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
                cancellationToken);
            if (manifest.TryGetProperty("latest", out var latest) &&
                latest.TryGetProperty("release", out var release))
            {
                string? stableRelease = release.GetString();
                if (!string.IsNullOrEmpty(stableRelease))
                {
                    var versions = new List<string> { stableRelease };
                    if (manifest.TryGetProperty("versions", out var known) &&
                        known.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in known.EnumerateArray())
                        {
                            // The cap counts the stable release already in the list, so at most 24
                            // more ids are added.
                            if (versions.Count >= 25)
                                break;
                            if (item.TryGetProperty("id", out var idElement) &&
                                item.TryGetProperty("type", out var typeElement))
                            {
                                string? id = idElement.GetString();
                                // The stable release also appears in the versions list, and this
                                // check keeps it from being added twice.
                                if (!string.IsNullOrEmpty(id) &&
                                    typeElement.GetString() == "release" &&
                                    !versions.Contains(id, StringComparer.OrdinalIgnoreCase))
                                {
                                    versions.Add(id);
                                }
                            }
                        }
                    }
                    return versions.ToArray();
                }
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or
                                           InvalidDataException or JsonException)
        {
        }
        return [];
    }

    /// <summary>
    /// Only active mods are scanned. A file whose hash cannot be computed, or whose digest is not
    /// found on Modrinth, becomes an Unknown row instead of failing the whole scan.
    /// </summary>
    public static async Task<RadarReport> AnalyzeAsync(
        string gameDirectory,
        LoaderKind loader,
        string targetVersion,
        CancellationToken cancellationToken)
    {
        var mods = new LocalMods(gameDirectory).Read(false).Where(mod => mod.Active).ToArray();
        var rows = new List<RadarRow>();
        if (mods.Length == 0)
            return new RadarReport([], targetVersion);

        // Detail reading is best-effort: a file that cannot be read just falls back to its file
        // name as the mod name and an empty version.
        var detailsByPath = new Dictionary<string, ModFileDetails>();
        foreach (var mod in mods)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                detailsByPath[mod.Path] = ModDependencies.ReadDetails(mod.Path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
            }
        }
        var bySha1 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Files that fail to hash are absent here, which later sends them to the Unknown branch.
        var sha1ByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in mods)
        {
            try
            {
                await using var stream = File.OpenRead(mod.Path);
                sha1ByPath[mod.Path] = Convert.ToHexStringLower(await SHA1.HashDataAsync(
                    stream,
                    cancellationToken));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        int hashBatchCount = 0;
        int hashBatchNetworkFailures = 0;
        // Identical files share one digest and are looked up once. Digests go in batches of 100,
        // so 250 distinct digests make 3 requests.
        foreach (var batch in sha1ByPath.Values
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Chunk(100))
        {
            hashBatchCount++;
            try
            {
                var found = await ModrinthApi.GetVersionsByHashesAsync(batch, cancellationToken);
                foreach (var (digest, version) in found)
                {
                    if (version.ProjectId is { Length: > 0 })
                        bySha1[digest] = version.ProjectId;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or
                                               InvalidDataException or JsonException)
            {
                // A cancellation that the caller did not request, such as a request timeout,
                // counts as a failed batch. Only the caller's own cancellation ends the scan.
                if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                    throw;
                hashBatchNetworkFailures++;
            }
        }
        // A partial failure does not set the flag: mods from the failed batches simply end up
        // Unknown.
        bool networkUnavailable = hashBatchCount > 0 &&
            hashBatchNetworkFailures == hashBatchCount &&
            bySha1.Count == 0;

        var versionCache = new Dictionary<string, ModrinthVersion[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in mods)
        {
            cancellationToken.ThrowIfCancellationRequested();
            detailsByPath.TryGetValue(mod.Path, out var details);
            string currentVersion = details?.Version ?? "";
            // Unknown covers both cases: a file that could not be hashed and a digest with no
            // project id from the lookup.
            if (!sha1ByPath.TryGetValue(mod.Path, out var digest) ||
                !bySha1.TryGetValue(digest, out string? projectId))
            {
                rows.Add(new RadarRow(
                    mod.FileName,
                    details?.Name ?? mod.FileName,
                    currentVersion,
                    RadarStatus.Unknown,
                    "",
                    "",
                    null,
                    "未在 Modrinth 找到该文件；可到项目主页确认是否支持目标版本"));
                continue;
            }
            // Results are cached per project, so several files from one project cost a single
            // query. A failed query is not cached, and its file reads as unknown.
            if (!versionCache.TryGetValue(projectId, out var candidates))
            {
                try
                {
                    candidates = await ModrinthApi.GetVersionsAsync(
                        projectId,
                        targetVersion,
                        loader,
                        cancellationToken);
                }
                catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or
                                                   InvalidDataException or JsonException)
                {
                    rows.Add(new RadarRow(
                        mod.FileName,
                        details?.Name ?? mod.FileName,
                        currentVersion,
                        RadarStatus.Unknown,
                        "",
                        $"https://modrinth.com/project/{projectId}",
                        null,
                        "查询 Modrinth 失败，暂时无法确认是否支持目标版本；可稍后重新扫描"));
                    continue;
                }
                versionCache[projectId] = candidates;
            }

            var projectUrl = $"https://modrinth.com/project/{projectId}";
            // An empty result from a successful query means the project has nothing for this
            // target version and loader, so the mod is reported as Unsupported rather than
            // Unknown.
            if (candidates.Length == 0)
            {
                rows.Add(new RadarRow(
                    mod.FileName,
                    details?.Name ?? mod.FileName,
                    currentVersion,
                    RadarStatus.Unsupported,
                    "",
                    projectUrl,
                    null,
                    $"作者尚未发布 {targetVersion} 兼容版本；可打开项目页查看替代方案或暂时禁用"));
                continue;
            }

            // The first candidate is taken as the latest compatible version.
            var latest = candidates[0];
            // Only a primary file with a non-empty URL counts as downloadable; without one,
            // Download stays null.
            var file = latest.Files.FirstOrDefault(item => item.Primary && item.Url.Length > 0);
            string latestVersion = latest.VersionNumber;
            // A match on either the version number or the primary file name counts as current. For
            // example, local version "1.2" against latest "1.2" is Compatible even if the file
            // names differ.
            bool sameVersion = latestVersion.Equals(currentVersion, StringComparison.OrdinalIgnoreCase) ||
                (file?.Filename.Equals(mod.FileName, StringComparison.OrdinalIgnoreCase) ?? false);
            rows.Add(new RadarRow(
                mod.FileName,
                details?.Name ?? mod.FileName,
                currentVersion,
                sameVersion ? RadarStatus.Compatible : RadarStatus.Upgradeable,
                latestVersion,
                projectUrl,
                file == null
                    ? null
                    : new ModrinthDownload(file.Url, file.Filename, file.Hashes?.Sha1 ?? ""),
                sameVersion ? "已是最新兼容版本" : $"可升级到 {latestVersion}（{targetVersion}）"));
        }

        // Rows are ordered by the numeric value of RadarStatus, then by mod name ignoring case.
        return new RadarReport(
            rows.OrderBy(row => row.Status).ThenBy(row => row.ModName, StringComparer.OrdinalIgnoreCase).ToArray(),
            targetVersion,
            networkUnavailable);
    }

    /// <summary>
    /// Returns the new file name. Any failure after the download leaves the original mod in place
    /// where possible, and expected failures are rethrown as InvalidDataException carrying the
    /// cause.
    /// </summary>
    public static async Task<string> UpgradeAsync(
        RadarRow row,
        string gameDirectory,
        CancellationToken cancellationToken)
    {
        var download = row.Download
            ?? throw new InvalidDataException("该 Mod 没有可升级的版本。");
        string modsDirectory = Path.Combine(gameDirectory, "mods");
        Directory.CreateDirectory(modsDirectory);
        string oldPath = Path.Combine(modsDirectory, row.FileName);
        // The full path must sit directly in the mods folder. A file name such as "../x.jar" or
        // one holding a subfolder resolves elsewhere and is rejected before anything is written.
        string destination = Path.GetFullPath(Path.Combine(modsDirectory, download.Filename));
        if (!string.Equals(
                Path.GetDirectoryName(destination),
                Path.GetFullPath(modsDirectory),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("升级包文件名无效，原 Mod 已保留。");
        }
        // The download goes to a sibling staging file, so a broken or cancelled download never
        // overwrites a mod file.
        string staging = destination + ".cvd-download";
        try
        {
            await ModrinthApi.DownloadAsync(download, staging, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            TryDeleteFile(staging);
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or
                                           HttpRequestException or JsonException)
        {
            TryDeleteFile(staging);
            throw new InvalidDataException(
                "下载升级包失败，原 Mod 已保留：" + exception.Message,
                exception);
        }

        // Only one backup per file name is kept; a later upgrade of a file with the same name
        // overwrites the earlier backup.
        string backupDirectory = Path.Combine(gameDirectory, ".ixmetia-mod-backup");
        string? backup = null;
        try
        {
            if (File.Exists(oldPath))
            {
                Directory.CreateDirectory(backupDirectory);
                backup = Path.Combine(backupDirectory, row.FileName);
                // The old file is moved out before the new one is placed. This also covers a
                // download whose file name equals the old one, since destination then equals
                // oldPath.
                File.Move(oldPath, backup, true);
            }
            File.Move(staging, destination, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TryDeleteFile(staging);
            // Restores the backup only if nothing occupies the old path, so a new file that did
            // land there is not overwritten. A failed restore is ignored and the backup stays in
            // the backup folder.
            if (backup != null && !File.Exists(oldPath))
            {
                try
                {
                    File.Move(backup, oldPath, true);
                }
                catch (Exception recoveryException) when (recoveryException is IOException or UnauthorizedAccessException)
                {
                }
            }
            throw new InvalidDataException(
                "替换 Mod 文件失败，原 Mod 已保留：" + exception.Message,
                exception);
        }
        return download.Filename;
    }

    /// <summary>
    /// Best-effort cleanup: I/O and permission errors are swallowed so they never hide the error
    /// that caused the cleanup.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Builds a heading and the summary, then one line per row, with the project page and note each
    /// on an indented line only when non-empty.
    /// </summary>
    public static string Describe(RadarReport report)
    {
        var lines = new StringBuilder();
        lines.AppendLine($"26.x 升级雷达 · 目标 {report.TargetVersion}");
        lines.AppendLine(report.Summary);
        foreach (var row in report.Rows)
        {
            lines.AppendLine($"[{row.StatusText}] {row.ModName}（{row.FileName}）{row.VersionText} {row.TargetText}");
            if (row.ProjectUrl.Length > 0)
                lines.AppendLine($"    项目页：{row.ProjectUrl}");
            if (row.Note.Length > 0)
                lines.AppendLine($"    {row.Note}");
        }
        return lines.ToString();
    }
}
