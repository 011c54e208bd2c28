/*
 * Classifies each jar in a game directory's mods folder by its SHA-1 hash, and moves flagged jars
 * into a quarantine folder from which they can be restored. ScanAsync hashes every jar, checks the
 * hashes against the supplied blocklist, then asks ModrinthApi for matching versions in batches.
 * Each finding comes out Blocked, Known or Unknown. Quarantine and Restore move files between mods
 * and mods-quarantine and keep quarantine.json in step through ReadIndex and WriteIndex. That
 * index is the only state shared across calls, and it is reread from disk on every operation.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace IxmeTia;

internal static class SecurityAudit
{
    public static string QuarantineFolder(string gameDirectory) => Path.Combine(gameDirectory, "mods-quarantine");

    public static string QuarantineIndex(string gameDirectory) => Path.Combine(QuarantineFolder(gameDirectory), "quarantine.json");

    /// <summary>Audits a directory of mod jars without relying on a full launcher instance.</summary>
    public static async Task<JarFinding[]> ScanAsync(
        string gameDirectory,
        AppSecurity? security,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        // A missing mods folder is not an error; the scan simply yields no findings.
        var modsFolder = Path.Combine(gameDirectory, "mods");
        if (!Directory.Exists(modsFolder))
        {
            return [];
        }

        // Only top-level jars are scanned, sorted by name ignoring case, so findings come back in
        // a stable display order.
        var jars = Directory.EnumerateFiles(modsFolder, "*.jar")
            .Select(path => new FileInfo(path))
            .Where(file => file.Exists)
            .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (jars.Length == 0)
        {
            return [];
        }

        // Matching ignores case, so hex hashes from the feed in either case match the lowercase
        // digests computed below. With a null security object or hash list the set stays empty,
        // and every jar ends up Known or Unknown.
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hash in security?.MaliciousHashes ?? [])
        {
            blocked.Add(hash);
        }

        var findings = new List<JarFinding>(jars.Length);
        // Keyed by full path, it holds each jar's lowercase hex SHA-1 and size, so the
        // classification loop below never rereads files.
        var hashes = new Dictionary<string, (string Sha1, long Size)>(StringComparer.OrdinalIgnoreCase);
        foreach (var jar in jars)
        {
            cancellationToken.ThrowIfCancellationRequested();
            report("校验 " + jar.Name + "…");
            // Each jar is read whole into memory to hash it; cancellation is checked before each
            // jar and is also passed to the read.
            var bytes = await File.ReadAllBytesAsync(jar.FullName, cancellationToken);
            hashes[jar.FullName] = (Convert.ToHexStringLower(SHA1.HashData(bytes)), jar.Length);
        }

        var known = new Dictionary<string, ModrinthVersion>(StringComparer.OrdinalIgnoreCase);
        // Hashes go out in batches of at most 100; for example, 250 jars make three requests of
        // 100, 100 and 50.
        foreach (var batch in hashes.Values.Select(item => item.Sha1).Chunk(100))
        {
            // The catch filter applies only when cancellation was not requested, so a caller's
            // cancellation still ends the scan with an exception.
            try
            {
                foreach (var (hash, version) in await ModrinthApi.GetVersionsByHashesAsync(batch, cancellationToken))
                {
                    known[hash] = version;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidDataException
                && !cancellationToken.IsCancellationRequested)
            {
                // Offline audit should still return local blocklist results instead of looking frozen.
                report("无法连接 Modrinth，来源识别将不完整。");
                // The first failure skips all remaining batches; hashes matched in earlier batches
                // still classify as Known, and the rest fall to Unknown.
                break;
            }
        }

        foreach (var jar in jars)
        {
            (string sha1, long size) = hashes[jar.FullName];
            // The blocklist wins over Modrinth: a hash on both is reported as Blocked.
            if (blocked.Contains(sha1))
            {
                findings.Add(new JarFinding(jar.FullName, jar.Name, size, sha1, JarTrust.Blocked, "后台黑名单", "此文件哈希命中恶意模组黑名单，请立即隔离。"));
            }
            else if (known.TryGetValue(sha1, out var version))
            {
                findings.Add(new JarFinding(jar.FullName, jar.Name, size, sha1, JarTrust.Known, "Modrinth · " + version.VersionNumber, "来源可核验（Modrinth 官方 CDN 文件）。"));
            }
            else
            {
                findings.Add(new JarFinding(jar.FullName, jar.Name, size, sha1, JarTrust.Unknown, "本地/其他来源", "无法在 Modrinth 核验来源，请确认是从可信渠道下载。"));
            }
        }

        return findings.ToArray();
    }

    /// <summary>Moves a suspicious jar into the launcher-managed quarantine folder instead of deleting it, so false positives can be restored.</summary>
    public static QuarantineEntry Quarantine(string gameDirectory, JarFinding finding)
    {
        var quarantine = QuarantineFolder(gameDirectory);
        Directory.CreateDirectory(quarantine);
        // Prefixing a local yyyyMMdd-HHmmss stamp keeps jars of the same name apart; overwrite
        // replaces a file only if the same name is quarantined twice within one second.
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var stored = Path.Combine(quarantine, timestamp + "_" + finding.FileName);
        File.Move(finding.Path, stored, overwrite: true);
        // Restore later uses Original only for its file name, and uses the stored name to find the
        // jar and its index entry.
        var entry = new QuarantineEntry(Path.GetFileName(stored), finding.Path, DateTimeOffset.Now.ToString("o"), finding.Sha1);
        // Starts from an empty list when the index is missing or cannot be read or parsed.
        var entries = ReadIndex(gameDirectory);
        entries.Add(entry);
        // The jar is moved before the index is written; if the write fails it goes back to mods,
        // so no quarantined file is left unlisted.
        if (!WriteIndex(gameDirectory, entries))
        {
            File.Move(stored, finding.Path);
            throw new IOException("写入隔离区索引失败，文件已放回 mods。");
        }

        return entry;
    }

    public static QuarantineEntry[] ListQuarantine(string gameDirectory) => ReadIndex(gameDirectory).ToArray();

    /// <summary>Returns true when the jar was restored to <c>mods/</c>; false leaves it untouched.</summary>
    public static bool Restore(string gameDirectory, QuarantineEntry entry, out string message)
    {
        // The jar is located purely by the stored name recorded in the entry.
        var stored = Path.Combine(QuarantineFolder(gameDirectory), entry.FileName);
        var modsFolder = Path.Combine(gameDirectory, "mods");
        try
        {
            if (!File.Exists(stored))
            {
                message = "隔离区文件不存在。";
                return false;
            }

            Directory.CreateDirectory(modsFolder);
            // Never overwrite an existing mod that happens to share the name — restore beside it instead.
            var destination = Path.Combine(modsFolder, Path.GetFileName(entry.Original));
            if (File.Exists(destination))
            {
                // For example, if sodium.jar already exists the jar comes back as
                // sodium-restored.jar; if that name is also taken, File.Move throws IOException
                // and the catch reports failure.
                destination = Path.Combine(modsFolder, Path.GetFileNameWithoutExtension(destination) + "-restored" + Path.GetExtension(destination));
            }

            File.Move(stored, destination);
            var entries = ReadIndex(gameDirectory);
            // Every entry with the same stored name, compared ignoring case, is dropped before the
            // index is rewritten.
            entries.RemoveAll(item => item.FileName.Equals(entry.FileName, StringComparison.OrdinalIgnoreCase));
            WriteIndex(gameDirectory, entries);
            message = "已恢复到 mods：" + Path.GetFileName(destination);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            message = "恢复失败：" + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// A missing file, a JSON null document, or the I/O, permission and parse errors listed below
    /// all become an empty list rather than an exception.
    /// </summary>
    private static List<QuarantineEntry> ReadIndex(string gameDirectory)
    {
        try
        {
            var path = QuarantineIndex(gameDirectory);
            if (!File.Exists(path))
            {
                return [];
            }

            return System.Text.Json.JsonSerializer.Deserialize<List<QuarantineEntry>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns false instead of throwing, so Quarantine can move its jar back and Restore can carry
    /// on.
    /// </summary>
    private static bool WriteIndex(string gameDirectory, List<QuarantineEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(QuarantineFolder(gameDirectory));
            File.WriteAllText(QuarantineIndex(gameDirectory), System.Text.Json.JsonSerializer.Serialize(entries));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Restore goes on without it: its jar is already back in mods and only the stale entry stays listed.
            return false;
        }
    }
}
