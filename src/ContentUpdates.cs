using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace IxmeTia;

// Keeps user-added content (resource packs / shader packs / data packs) on the
// latest Modrinth version, matched against the game's Minecraft version.
// Scans every content folder, asks Modrinth per file, and swaps the file when
// a newer compatible version exists.
internal static class ContentUpdates
{
    public static string Folder(string gameDirectory, ContentPackKind kind)
    {
        return kind switch
        {
            ContentPackKind.ResourcePack => Path.Combine(gameDirectory, "resourcepacks"),
            ContentPackKind.ShaderPack => Path.Combine(gameDirectory, "shaderpacks"),
            _ => Path.Combine(gameDirectory, "datapacks"),
        };
    }

    // Per-instance old-version backup folder (kind → file). Also what the apply
    // flow backs a file up into before replacing it.
    public static string BackupFolder(string gameDirectory)
    {
        return Path.Combine(gameDirectory, ".ixmetia-content-backup");
    }

    private static string BackupFolder(string gameDirectory, LocalContentPack pack)
    {
        string folder = Path.Combine(BackupFolder(gameDirectory), pack.KindText);
        // A datapack with no base directory, or any other kind, is backed up flat under its kind
        // folder.
        if (pack.Kind == ContentPackKind.DataPack && pack.BaseDirectory.Length > 0)
        {
            // Keep which world a datapack belonged to in its backup path, so a
            // same-named pack in two worlds can't overwrite the wrong backup.
            try
            {
                string relative = Path.GetRelativePath(Path.Combine(gameDirectory, "saves"),
                    pack.BaseDirectory);
                // Only a path strictly below saves is kept: ".." means the pack lies outside
                // saves, a rooted result means another drive, and "." means saves itself. For
                // example, saves/MyWorld/datapacks gives a backup under
                // .ixmetia-content-backup/<kind>/MyWorld/datapacks.
                if (relative.Length > 0 && relative != "."
                    && !relative.StartsWith("..", StringComparison.Ordinal)
                    && !Path.IsPathRooted(relative))
                {
                    folder = Path.Combine(folder, relative);
                }
            }
            catch (ArgumentException)
            {
            }
        }

        return folder;
    }

    // Scan every content folder for top-level .zip packs. Datapacks live in
    // saves/<world>/datapacks, so each world folder is scanned too.
    public static LocalContentPack[] Scan(string gameDirectory)
    {
        var packs = new List<LocalContentPack>();

        foreach (ContentPackKind kind in Enum.GetValues<ContentPackKind>())
        {
            foreach (string folder in SourceFolders(gameDirectory, kind))
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                foreach (string file in Directory.EnumerateFiles(folder, "*.zip"))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        (string? description, string? packFormat) = ReadPackMeta(file);
                        packs.Add(new LocalContentPack(kind, file, info.Name, info.Length,
                            description, packFormat)
                        {
                            BaseDirectory = folder,
                        });
                    }
                    catch (Exception ex) when (ex is IOException
                        or UnauthorizedAccessException or InvalidDataException)
                    {
                    }
                }
            }
        }

        // Rows are ordered by kind in enum order, then by file name ignoring case. Datapacks from
        // different worlds are mixed together by name.
        return packs.OrderBy(pack => pack.Kind).ThenBy(pack => pack.FileName,
            StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string[] SourceFolders(string gameDirectory, ContentPackKind kind)
    {
        // The top-level datapacks folder is always included alongside each world's datapacks
        // folder. A missing folder is skipped later in Scan.
        var folders = new List<string> { Folder(gameDirectory, kind) };
        if (kind != ContentPackKind.DataPack)
        {
            return folders.ToArray();
        }

        try
        {
            string savesFolder = Path.Combine(gameDirectory, "saves");
            if (Directory.Exists(savesFolder))
            {
                folders.AddRange(Directory.EnumerateDirectories(savesFolder)
                    .Select(world => Path.Combine(world, "datapacks")));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return folders.ToArray();
    }

    // Read pack.mcmeta's description + pack_format from the pack zip (the
    // description may be a plain string or a chat component).
    private static (string? Description, string? PackFormat) ReadPackMeta(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // Exact-path lookup comes first. The case-insensitive scan only catches a root entry
            // whose name has different casing.
            ZipArchiveEntry? entry = archive.GetEntry("pack.mcmeta")
                ?? archive.Entries.FirstOrDefault(item => item.FullName.Equals(
                    "pack.mcmeta", StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                return (null, null);
            }

            using Stream stream = entry.Open();
            using var reader = new StreamReader(stream);
            using JsonDocument document = JsonDocument.Parse(reader.ReadToEnd());
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("pack", out JsonElement pack))
            {
                return (null, null);
            }

            string? description = null;
            if (pack.TryGetProperty("description", out JsonElement descriptionElement))
            {
                string? text = descriptionElement.ValueKind switch
                {
                    JsonValueKind.String => descriptionElement.GetString(),
                    JsonValueKind.Object when descriptionElement.TryGetProperty("text", out JsonElement textElement)
                        => textElement.GetString(),
                    _ => null,
                };

                if (text is not null)
                {
                    // Control characters (line breaks too) become spaces. The next step then
                    // collapses runs of whitespace to single spaces.
                    text = new string(text.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());
                    text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
                    // The description is capped at 120 characters plus an ellipsis. A text that
                    // becomes empty after cleaning is treated as having no description.
                    if (text.Length > 120)
                    {
                        text = text[..120] + "…";
                    }

                    if (text.Length > 0)
                    {
                        description = text;
                    }
                }
            }

            string? packFormat = null;
            if (pack.TryGetProperty("pack_format", out JsonElement formatElement)
                && formatElement.ValueKind == JsonValueKind.Number
                && formatElement.TryGetInt32(out int format))
            {
                packFormat = format.ToString();
            }

            return (description, packFormat);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            return (null, null);
        }
    }

    // Search query from a stored filename: "Fresh Animations 1.21.11.zip" →
    // "Fresh Animations", "BSL_Shaders_v10.2.zip" → "BSL Shaders".
    public static string DeriveQuery(string fileName)
    {
        string noExtension = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ').Trim();
        // The tail needs at least one dotted number, so "Pack 12" is kept whole, while "BSL
        // Shaders v10.2" loses " v10.2". A suffix such as "-beta2" after the number is stripped
        // too.
        string stripped = VersionTail.Replace(noExtension, "").Trim();
        if (stripped.Length == 0)
        {
            // When the whole name is a version (for example "1.21.4.zip" gives ""), the raw name
            // without its extension is used instead, with underscores kept.
            stripped = Path.GetFileNameWithoutExtension(fileName);
        }

        // camelCase → spaced.
        stripped = System.Text.RegularExpressions.Regex.Replace(
            stripped, "([a-z])([A-Z])", "$1 $2");
        return stripped.Trim();
    }

    private static readonly System.Text.RegularExpressions.Regex VersionTail = new(
        @"[\s._-]*[a-zA-Z]?\d+(\.\d+)+([\s._-]*(alpha|beta|pre|release|snapshot|rc)\d*)?$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.Compiled);

    public static async Task<ContentUpdateRow[]> CheckAsync(string gameDirectory,
        string gameVersion, CancellationToken cancellationToken)
    {
        var result = new List<ContentUpdateRow>();
        foreach (LocalContentPack pack in Scan(gameDirectory))
        {
            // Packs are checked one after another. Cancellation is observed between packs and
            // inside each request. A cancel inside a request is turned into a failed row by
            // CheckOneAsync, not thrown.
            cancellationToken.ThrowIfCancellationRequested();
            result.Add(await CheckOneAsync(pack, gameVersion, cancellationToken));
        }

        return result.ToArray();
    }

    private static async Task<ContentUpdateRow> CheckOneAsync(LocalContentPack pack,
        string gameVersion, CancellationToken cancellationToken)
    {
        string query = DeriveQuery(pack.FileName);
        string projectType = pack.Kind switch
        {
            ContentPackKind.ResourcePack => "resourcepack",
            ContentPackKind.ShaderPack => "shader",
            _ => "datapack",
        };

        try
        {
            // Also try the whole file name (camelCase split, version kept) in
            // case stripping the version tail cut too much.
            var candidates = new List<string> { query };
            string camel = System.Text.RegularExpressions.Regex.Replace(
                Path.GetFileNameWithoutExtension(pack.FileName).Replace('_', ' '),
                "([a-z])([A-Z])", "$1 $2").Trim();
            if (camel.Length > 0 && !candidates.Contains(camel, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(camel);
            }

            ModrinthHit? hit = null;
            foreach (string candidate in candidates)
            {
                hit = PickMatch((await ModrinthApi.SearchContentAsync(candidate, projectType,
                    gameVersion, cancellationToken)).Hits, candidate);
                // Packs usually target a whole version family the instance's exact version
                // isn't submitted to yet — retry with no version filter when that misses.
                if (hit is null && gameVersion.Length > 0)
                {
                    hit = PickMatch((await ModrinthApi.SearchContentAsync(candidate, projectType,
                        "", cancellationToken)).Hits, candidate);
                }

                if (hit is not null)
                {
                    break;
                }
            }

            if (hit is null)
            {
                return new ContentUpdateRow(pack, "未在 Modrinth 找到匹配项目", "", null, "", false);
            }

            ModrinthVersion[] versions = await ModrinthApi.GetContentVersionsAsync(
                hit.ProjectId, gameVersion, cancellationToken);
            // The same relaxed retry is used for versions, so a project found without the filter
            // can still list versions.
            if (versions.Length == 0 && gameVersion.Length > 0)
            {
                versions = await ModrinthApi.GetContentVersionsAsync(hit.ProjectId, "",
                    cancellationToken);
            }

            if (versions.Length == 0)
            {
                return new ContentUpdateRow(pack, $"找到「{hit.Title}」，但无匹配版本", hit.Title,
                    null, "", false);
            }

            // The newest version that actually carries a .zip pack file.
            ModrinthVersion chosen = versions[0];
            ModrinthFile? file = null;
            // Only the first five versions, in the order the API returns them, are searched for a
            // primary .zip. If none has one, the first version's primary file is used whatever its
            // extension; with no primary file at all the row fails.
            foreach (ModrinthVersion candidate in versions.Take(5))
            {
                file = candidate.Files.FirstOrDefault(item => item.Primary
                    && item.Url.Length > 0
                    && item.Filename.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
                if (file is not null)
                {
                    chosen = candidate;
                    break;
                }
            }

            file ??= chosen.Files.FirstOrDefault(item => item.Primary && item.Url.Length > 0)
                ?? throw new InvalidDataException("该版本没有可下载的主文件。");

            // "Up to date" is decided only by a case-insensitive match of the local file name
            // against the catalogue file name. Any rename counts as an update.
            if (file.Filename.Equals(pack.FileName, StringComparison.OrdinalIgnoreCase))
            {
                return new ContentUpdateRow(pack, "已是最新", hit.Title,
                    new ModrinthDownload(file.Url, file.Filename, file.Hashes?.Sha1 ?? ""),
                    chosen.VersionNumber, false);
            }

            return new ContentUpdateRow(pack, $"可更新 → {chosen.VersionNumber}", hit.Title,
                new ModrinthDownload(file.Url, file.Filename, file.Hashes?.Sha1 ?? ""),
                chosen.VersionNumber, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
            or InvalidDataException or JsonException)
        {
            return new ContentUpdateRow(pack, $"检查失败：{ex.Message}", "", null, "", false);
        }
    }

    // Best title/slug match, ties broken by downloads; null when nothing scores.
    private static ModrinthHit? PickMatch(ModrinthHit[] hits, string query)
    {
        if (hits.Length == 0)
        {
            return null;
        }

        string normalized = Normalize(query);
        // Hits that score 0 are never returned, even when they are the only hits. If the query
        // normalizes to an empty string, every titled hit scores 2 through Contains(""), so the
        // most-downloaded one wins.
        return hits.OrderByDescending(hit => MatchScore(hit, normalized))
            .ThenByDescending(hit => hit.Downloads)
            .FirstOrDefault(hit => MatchScore(hit, normalized) > 0);
    }

    /// <summary>
    /// Scores are 3 for an exact title or slug match, 2 for containment, and 0 otherwise. A hit
    /// with no letters or digits in its title always scores 0.
    /// </summary>
    private static int MatchScore(ModrinthHit hit, string normalizedQuery)
    {
        string title = Normalize(hit.Title);
        string slug = Normalize(hit.Slug);
        if (title.Length == 0)
        {
            return 0;
        }

        if (title == normalizedQuery || slug == normalizedQuery)
        {
            return 3;
        }

        // Containment is checked both ways, so "Fresh Animations Extension" and "Fresh" both match
        // a hit titled "Fresh Animations".
        if (title.Contains(normalizedQuery, StringComparison.Ordinal)
            || normalizedQuery.Contains(title, StringComparison.Ordinal))
        {
            return 2;
        }

        return 0;
    }

    private static string Normalize(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    // Fetch the new pack to a temp file, move the old one into the per-instance
    // backup folder, then move the new file in — each step only once the
    // previous one succeeded, so a failed download never loses the old file, and
    // a failed final move puts the old file back.
    // Datapacks live per world, so their backups stay matched to the same world.
    public static async Task<string> ApplyAsync(ContentUpdateRow row, string gameDirectory,
        CancellationToken cancellationToken)
    {
        ModrinthDownload? download = row.Download;
        if (download is null)
        {
            throw new InvalidDataException("该内容没有可下载的更新。");
        }

        string fileName = download.Filename;
        // The download name comes from the catalogue and must be a bare file name. A name with a
        // directory part could place the file outside the content folder.
        if (fileName.Length == 0 || fileName == "." || fileName == ".."
            || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新文件名无效：" + fileName);
        }

        // Packs from Scan always carry their folder. The fallback covers rows built without one.
        string folder = row.Pack.BaseDirectory.Length > 0
            ? row.Pack.BaseDirectory : Folder(gameDirectory, row.Pack.Kind);
        Directory.CreateDirectory(folder);
        string destination = Path.Combine(folder, download.Filename);
        // The download goes into the destination folder first. The old pack is only touched after
        // the whole file is there.
        string staging = destination + ".cvd-download";

        try
        {
            await ModrinthApi.DownloadAsync(download, staging, cancellationToken, true);
        }
        catch (OperationCanceledException)
        {
            TryDeleteFile(staging);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or HttpRequestException or JsonException)
        {
            TryDeleteFile(staging);
            throw new InvalidDataException("下载更新失败，原文件已保留：" + ex.Message, ex);
        }

        string backupFolder = BackupFolder(gameDirectory, row.Pack);
        string target = row.Pack.Path;
        string? backedUp = null;
        try
        {
            if (File.Exists(target))
            {
                Directory.CreateDirectory(backupFolder);
                backedUp = Path.Combine(backupFolder, row.Pack.FileName);
                // Backups are keyed by file name alone, so a later update of a pack with the same
                // name replaces the earlier backup.
                File.Move(target, backedUp, overwrite: true);
            }

            File.Move(staging, destination, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDeleteFile(staging);
            // The old file is put back only when it was moved away but nothing took its place.
            // That is the case where the backup move worked and the final move failed. Any error
            // while restoring is swallowed, so the backup copy stays where it is.
            if (backedUp is not null && !File.Exists(target))
            {
                try
                {
                    File.Move(backedUp, target, overwrite: true);
                }
                catch (Exception restoreEx) when (restoreEx is IOException
                    or UnauthorizedAccessException)
                {
                }
            }

            throw new InvalidDataException("替换文件失败，原文件已保留：" + ex.Message, ex);
        }

        // The new file stays selected where the old one was: options.txt's resource pack list, or
        // the shader setting of Iris and OptiFine.
        if (row.Pack.Kind == ContentPackKind.ResourcePack)
        {
            PackOptions.RenameResourcePack(gameDirectory, row.Pack.FileName, download.Filename);
        }
        else if (row.Pack.Kind == ContentPackKind.ShaderPack)
        {
            ShaderStatus.Rename(gameDirectory, row.Pack.FileName, download.Filename);
        }

        return download.Filename;
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static string Describe(ContentUpdateRow[] rows)
    {
        if (rows.Length == 0)
        {
            return "本地还没有资源包 / 光影 / 数据包。";
        }

        int updates = rows.Count(row => row.HasUpdate);
        // Failures are counted by the status-text prefix, so this prefix must match the one
        // CheckOneAsync writes when a check fails.
        int failed = rows.Count(row => row.StatusText.StartsWith("检查失败", StringComparison.Ordinal));
        return $"共 {rows.Length} 个内容：{updates} 个可更新，{failed} 个检查失败，其余为最新或未匹配。";
    }
}
