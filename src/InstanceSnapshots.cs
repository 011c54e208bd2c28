/*
 * Backs up a game directory's mods and config trees plus options.txt into timestamped zip archives
 * in its snapshots folder, lists them, and restores one. Create builds the archive as a .tmp file,
 * renames it into place, then may prune older archives with the same prefix. List only returns
 * snapshot- and safety- archives, newest first. Restore extracts entries back under the game
 * directory, then renames enabled mod jars the archive lacks so they stop loading.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace IxmeTia;

internal sealed record InstanceSnapshot(string Path, string FileName, DateTimeOffset CreatedAt, long Bytes)
{
    /// <summary>
    /// The 0.## format drops trailing zeros: 1572864 bytes gives "1.5 MB", 2048 gives "2 KB" and
    /// 500 gives "500 B".
    /// </summary>
    public string Size => Bytes >= 1048576
        ? $"{Bytes / 1048576.0:0.##} MB"
        : Bytes >= 1024 ? $"{Bytes / 1024.0:0.##} KB" : $"{Bytes} B";
    /// <summary>
    /// Safety archives are told apart only by the safety- file name prefix, the same prefix List
    /// accepts.
    /// </summary>
    public bool IsSafety => FileName.StartsWith("safety-", StringComparison.OrdinalIgnoreCase);
    public string Label => $"{(IsSafety ? "🛡 启动保险 · " : "")}{CreatedAt.LocalDateTime:yyyy-MM-dd HH:mm} · {Size}";
}

internal static class InstanceSnapshots
{
    /// <summary>
    /// Each root is relative to the game directory and may be a file or a folder; a missing root is
    /// skipped.
    /// </summary>
    private static readonly string[] Roots =
    [
        "mods",
        "config",
        "options.txt"
    ];
    /// <summary>
    /// Files above 256 MiB (268435456 bytes) are left out of the archive without being reported.
    /// </summary>
    private const long MaxEntryBytes = 256L * 1024 * 1024;

    public static string Folder(string gameDirectory) => Path.Combine(gameDirectory, "snapshots");

    public static InstanceSnapshot Create(
        string gameDirectory,
        Action<string> report,
        CancellationToken cancellationToken)
        => Create(gameDirectory, "snapshot", 0, report, cancellationToken);

    /// <summary>
    /// keep of 0 turns pruning off, which is what the shorter overload passes. Names only go down
    /// to the second, so a second call with the same prefix in the same second replaces the first
    /// archive.
    /// </summary>
    public static InstanceSnapshot Create(
        string gameDirectory,
        string prefix,
        int keep,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Folder(gameDirectory));
        var fileName = $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
        var path = Path.Combine(Folder(gameDirectory), fileName);
        // Writing to .tmp first means a failed or cancelled run leaves no half-built .zip for List
        // to show. The finally block removes the leftover, and after a successful move there is
        // nothing left to delete.
        var temporary = path + ".tmp";
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                foreach (var root in Roots)
                {
                    var source = Path.Combine(gameDirectory, root);
                    if (File.Exists(source))
                    {
                        AddFile(archive, source, root, report, cancellationToken);
                    }
                    else if (Directory.Exists(source))
                    {
                        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Entry names use forward slashes relative to the game directory, for
                            // example config/a/b.toml. Restore and its mod check compare against
                            // this form.
                            var relative = Path.GetRelativePath(gameDirectory, file).Replace('\\', '/');
                            AddFile(archive, file, relative, report, cancellationToken);
                        }
                    }
                }
            }

            File.Move(temporary, path, true);
            // Pruning runs only after the new archive is in place.
            if (keep > 0)
            {
                Prune(gameDirectory, prefix, keep);
            }

            var info = new FileInfo(path);
            // CreatedAt is the current time here, while List takes it from the file's
            // LastWriteTime.
            return new InstanceSnapshot(path, fileName, DateTimeOffset.Now, info.Length);
        }
        finally
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static void AddFile(ZipArchive archive, string source, string relative, Action<string> report, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var info = new FileInfo(source);
        // A file that vanished after enumeration is skipped, as is one over the size cap.
        if (!info.Exists || info.Length > MaxEntryBytes)
        {
            return;
        }

        report(relative);
        archive.CreateEntryFromFile(source, relative, CompressionLevel.Fastest);
    }

    /// <summary>把该前缀（普通快照 / 保险各自独立）的旧压缩包删掉，只留最近
    /// keep 个。一个高频游玩的实例很容易堆出一堆存档；不裁就会在磁盘上无声
    /// 地越长越大，而使用者根本意识不到这东西的存在。</summary>
    private static void Prune(string gameDirectory, string prefix, int keep)
    {
        try
        {
            // Math.Max(1, keep) always spares at least the newest archive. For example, with keep
            // 3 and five archives, the two oldest by LastWriteTime are deleted.
            var archives = Directory.EnumerateFiles(Folder(gameDirectory), prefix + "-*.zip")
                .Select(path => new FileInfo(path))
                .Where(file => file.Exists)
                .OrderByDescending(file => file.LastWriteTime)
                .Skip(Math.Max(1, keep))
                .ToArray();
            foreach (var stale in archives)
            {
                try
                {
                    stale.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // 顺带清理失败无关紧要，下次再裁。
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static InstanceSnapshot[] List(string gameDirectory)
    {
        var folder = Folder(gameDirectory);
        if (!Directory.Exists(folder))
        {
            return [];
        }

        return Directory.EnumerateFiles(folder, "*.zip")
            // 只把本应用自己生成的包当作可恢复的快照。snapshots 里常年会塞进
            // rollback-*.zip（回退前的包裹式备份）与地图备份；一旦连它们也列出来，
            // 用户点「恢复」得到的就会是回滚包或世界存档，而不是领取或构造时的配置。
            .Where(path => Path.GetFileName(path).StartsWith("snapshot-", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(path).StartsWith("safety-", StringComparison.OrdinalIgnoreCase))
            .Select(path => new FileInfo(path))
            .Where(static file => file.Exists)
            .Select(static file => new InstanceSnapshot(file.FullName, file.Name, new DateTimeOffset(file.LastWriteTime), file.Length))
            .OrderByDescending(static snapshot => snapshot.CreatedAt)
            .ToArray();
    }

    public static void Restore(
        string gameDirectory,
        InstanceSnapshot snapshot,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        var rootFull = Path.GetFullPath(gameDirectory);
        using var archive = ZipFile.OpenRead(snapshot.Path);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = entry.FullName.Replace('\\', '/');
            // Zero-length files and directory entries are not extracted, so an existing file at
            // that path stays as it is.
            if (entry.Length == 0 || name.EndsWith('/'))
            {
                continue;
            }

            // The resolved path must sit below the game directory, so an entry like ../x aborts
            // the restore. Entries extracted before it stay written.
            var destination = Path.GetFullPath(Path.Combine(rootFull, name));
            if (!destination.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("快照包含非法路径：" + name);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            report(name);
            // Existing files are overwritten. Files present now but absent from the snapshot,
            // other than mod jars, are left alone.
            entry.ExtractToFile(destination, true);
        }

        // Mod jars the snapshot lacks, such as a newer version added since, are disabled so they
        // do not load beside the restored ones.
        var names = archive.Entries.Select(entry => entry.FullName.Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The name set includes entries skipped above, so a zero-length jar in the archive still
        // keeps its mod enabled. Only names directly under mods/ can match, and a disable rename
        // overwrites any existing .disabled file with that name.
        foreach (var mod in new LocalMods(rootFull).Read(false))
        {
            if (mod.Enabled && !names.Contains("mods/" + mod.FileName))
            {
                File.Move(mod.Path, mod.Path + ".disabled", true);
            }
        }
    }
}
