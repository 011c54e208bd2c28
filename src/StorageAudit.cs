/*
 * Measures disk use under the launcher data root and, separately, deletes a limited set of cached
 * or aged files. ScanAsync runs Scan on a pool thread. Scan sizes four fixed folders and every
 * instance folder, totals five kinds of per-instance subfolder, adds size hints and repeated jar
 * names, then builds one StorageReport. CleanSafe deletes every cache file, share PNGs older than
 * 30 days, and bisect reports and instance logs older than 7 days. The helpers swallow IO and
 * access errors, so an unreadable path counts as zero or is skipped, and cancellation surfaces as
 * OperationCanceledException between items.
 */
using System.IO;

namespace IxmeTia;

/// <summary>Disk usage inventory without changing game, world, or instance state.</summary>
internal static class StorageAudit
{
    /// <summary>
    /// Read on every access, so each scan or clean uses the current LauncherData.Root.
    /// </summary>
    private static string Root => LauncherData.Root;

    /// <summary>
    /// The token also goes to Task.Run, so a token already cancelled yields a cancelled task
    /// without running Scan; report is then invoked on the pool thread, not the caller's.
    /// </summary>
    public static Task<StorageReport> ScanAsync(Action<string> report, CancellationToken cancellationToken)
        => Task.Run(() => Scan(report, cancellationToken), cancellationToken);

    private static StorageReport Scan(Action<string> report, CancellationToken cancellationToken)
    {
        var entries = new List<StorageEntry>();
        var instanceEntries = new List<StorageEntry>();
        long cleanable = 0;

        report("正在统计缓存…");
        // Local helper that writes to the captured entries list and cleanable total, so it must
        // run before the report is built; only entries marked safe add to cleanable.
        void Add(string label, string path, string detail, bool safe)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var size = DirectorySize(path);
            // A missing path sizes to 0 and exists as neither folder nor file, so it gets no
            // entry; an existing empty or unreadable folder still appears with 0 bytes.
            if (size == 0 && !Directory.Exists(path) && !File.Exists(path)) return;
            entries.Add(new StorageEntry(label, path, size, detail, safe));
            if (safe) cleanable += size;
        }

        Add("下载缓存", Path.Combine(Root, "cache"), "整合包、汉化包等临时下载", true);
        Add("分享卡片", Path.Combine(Root, "share"), "年度报告分享 PNG", true);
        Add("排查报告", Path.Combine(Root, "bisect-reports"), "Mod 冲突排查日志", true);
        Add("共享游戏目录", Path.Combine(Root, "shared-game"), "所有实例共享的游戏文件", false);

        var instances = Path.Combine(Root, "instances");
        // Running totals across all instances; each kind later becomes one combined entry rather
        // than one per instance.
        long snapshots = 0, backups = 0, shots = 0, quarantine = 0, logs = 0;
        if (Directory.Exists(instances))
        {
            foreach (var directory in Directory.EnumerateDirectories(instances))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = new DirectoryInfo(directory);
                // Guards against an instance folder removed between enumeration and this check.
                if (!info.Exists) continue;
                var size = DirectorySize(directory);
                var modsDir = Path.Combine(directory, "mods");
                var modCount = CountFiles(modsDir, "*.jar");
                // Counts only top-level .jar files in mods and top-level folders in saves.
                instanceEntries.Add(new StorageEntry(info.Name, directory, size,
                    $"{modCount} 个 Mod · {CountDirectories(Path.Combine(directory, "saves"))} 个存档", false));
                snapshots += DirectorySize(Path.Combine(directory, "snapshots"));
                backups += DirectorySize(Path.Combine(directory, "world-backups"));
                shots += DirectorySize(Path.Combine(directory, "screenshots"));
                quarantine += DirectorySize(Path.Combine(directory, "mods-quarantine"));
                logs += DirectorySize(Path.Combine(directory, "logs"));
            }
        }
        // Largest instance first.
        instanceEntries.Sort((left, right) => right.Bytes.CompareTo(left.Bytes));

        report("正在统计实例文件…");
        // These are appended directly rather than through Add, so even the logs entry marked safe
        // leaves cleanable unchanged; the wildcard path is only a label for the combined total.
        if (snapshots > 0) entries.Add(new StorageEntry("实例快照", Path.Combine(instances, "*", "snapshots"), snapshots, "可在「实例快照」减少保留份数", false));
        if (backups > 0) entries.Add(new StorageEntry("存档备份", Path.Combine(instances, "*", "world-backups"), backups, "可在「世界」页删除旧备份", false));
        if (shots > 0) entries.Add(new StorageEntry("游戏截图", Path.Combine(instances, "*", "screenshots"), shots, "可在「截图」中清理", false));
        if (quarantine > 0) entries.Add(new StorageEntry("隔离区文件", Path.Combine(instances, "*", "mods-quarantine"), quarantine, "可在「安全检查」中恢复或删除", false));
        if (logs > 0) entries.Add(new StorageEntry("游戏日志", Path.Combine(instances, "*", "logs"), logs, "7 天前的日志会被安全清理", true));

        // Practical maintenance hints.
        var hints = new List<string>();
        // Null when the cache folder does not exist, because Add skipped it.
        var cacheEntry = entries.FirstOrDefault(entry => entry.Label == "下载缓存");
        if (cacheEntry is not null && cacheEntry.Bytes > 512L * 1024 * 1024)
            hints.Add("下载缓存超过 512 MB，可点「安全清理」释放。");
        // The L suffix keeps the product in long: 2 * 1024 * 1024 * 1024 is 2,147,483,648, one
        // more than int.MaxValue.
        if (snapshots > 2L * 1024 * 1024 * 1024)
            hints.Add("实例快照超过 2 GB，建议在「实例快照」中删掉旧快照或减少保留份数。");
        if (backups > 2L * 1024 * 1024 * 1024)
            hints.Add("存档备份超过 2 GB，可在「世界」页清理较旧的备份。");
        if (logs > 200L * 1024 * 1024)
            hints.Add("游戏日志超过 200 MB，安全清理会删除 7 天前的日志。");

        var duplicateJars = FindDuplicateJars(instances, cancellationToken);

        // The total is the four fixed folders plus each instance folder once; the per-instance
        // totals gathered above lie inside those folders, so they are not added again. Only the
        // four fixed folders are passed on as the entry list.
        return new StorageReport(
            entries.Where(entry => entry.Label is "下载缓存" or "分享卡片" or "排查报告" or "共享游戏目录").Sum(entry => entry.Bytes)
                + instanceEntries.Sum(entry => entry.Bytes),
            entries.Where(entry => entry.Label is "下载缓存" or "分享卡片" or "排查报告" or "共享游戏目录").ToArray(),
            instanceEntries.ToArray(), hints.ToArray(), duplicateJars, cleanable);
    }

    /// <summary>
    /// Groups jar file names across all instance mods folders, ignoring case, keeping one length
    /// per occurrence; a name seen more than once is reported.
    /// </summary>
    private static string[] FindDuplicateJars(string instancesRoot, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(instancesRoot)) return [];
        var map = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directory.EnumerateDirectories(instancesRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mods = Path.Combine(directory, "mods");
            if (!Directory.Exists(mods)) continue;
            // An unreadable mods folder, or a jar removed during the scan, ends only that folder.
            try
            {
                foreach (var jar in Directory.EnumerateFiles(mods, "*.jar"))
                {
                    var name = Path.GetFileName(jar);
                    var length = new FileInfo(jar).Length;
                    if (!map.TryGetValue(name, out var sizes)) map[name] = sizes = [];
                    sizes.Add(length);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Ranks by total bytes in whole KiB, so groups within the same KiB tie and keep dictionary
        // order; at most eight lines. Example: a 3 MB jar in three instances shows a count of 3
        // and about 9 MB.
        return map
            .Where(group => group.Value.Count > 1)
            .OrderByDescending(group => group.Value.Sum() / 1024)
            .Take(8)
            .Select(group => $"{group.Key} · 出现在 {group.Value.Count} 个实例（占比约 {StorageReport.Size(group.Value.Sum())}）")
            .ToArray();
    }

    /// <summary>
    /// Runs synchronously on the caller's thread; a file that cannot be deleted is skipped and
    /// counted in neither result.
    /// </summary>
    public static (long Freed, int FilesDeleted) CleanSafe(Action<string> report, CancellationToken cancellationToken)
    {
        long freed = 0;
        int files = 0;
        var cache = Path.Combine(Root, "cache");
        if (Directory.Exists(cache))
        {
            report("正在清理下载缓存…");
            // Every cached file goes regardless of age, at any depth.
            foreach (var file in Directory.EnumerateFiles(cache, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                DeleteFile(file, ref freed, ref files);
            }
            // Only subfolders are candidates, so the cache folder itself stays.
            TryDeleteEmptyDirectories(cache);
        }

        var share = Path.Combine(Root, "share");
        if (Directory.Exists(share))
        {
            report("正在清理旧分享卡片…");
            foreach (var file in Directory.EnumerateFiles(share, "*.png"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Top-level PNGs only; local LastWriteTime against local now, so a file is kept
                // until it is over 30 days old.
                if (new FileInfo(file).LastWriteTime < DateTime.Now.AddDays(-30)) DeleteFile(file, ref freed, ref files);
            }
        }

        var reports = Path.Combine(Root, "bisect-reports");
        if (Directory.Exists(reports))
        {
            report("正在清理旧排查报告…");
            foreach (var file in Directory.EnumerateFiles(reports, "*.txt"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (new FileInfo(file).LastWriteTime < DateTime.Now.AddDays(-7)) DeleteFile(file, ref freed, ref files);
            }
        }

        var instances = Path.Combine(Root, "instances");
        if (Directory.Exists(instances))
        {
            report("正在清理旧游戏日志…");
            foreach (var logs in Directory.EnumerateDirectories(instances).Select(directory => Path.Combine(directory, "logs")))
            {
                if (!Directory.Exists(logs)) continue;
                // The pattern matches plain .log files and names that continue after .log, in any
                // subfolder of logs.
                foreach (var file in Directory.EnumerateFiles(logs, "*.log*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (new FileInfo(file).LastWriteTime < DateTime.Now.AddDays(-7)) DeleteFile(file, ref freed, ref files);
                }
            }
        }
        return (freed, files);
    }

    /// <summary>
    /// Sorting by path length forces the whole enumeration before any delete and puts children
    /// before parents, so a parent emptied by removing its child is removed too; the first IO or
    /// access error ends the whole pass.
    /// </summary>
    private static void TryDeleteEmptyDirectories(string root)
    {
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                         .OrderByDescending(path => path.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Recursive byte total; files gone since enumeration are filtered out, but any IO or access
    /// error, including one from a file removed after that check, makes the whole total 0 rather
    /// than partial.
    /// </summary>
    private static long DirectorySize(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Select(file => new FileInfo(file))
                .Where(file => file.Exists)
                .Sum(file => file.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Top-level matches only; 0 when the folder is missing or unreadable.
    /// </summary>
    private static int CountFiles(string directory, string pattern)
    {
        try { return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern).Length : 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Top-level subfolders only; 0 when missing or unreadable.
    /// </summary>
    private static int CountDirectories(string directory)
    {
        try { return Directory.Exists(directory) ? Directory.GetDirectories(directory).Length : 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Length is read before deleting, so a file already gone throws FileNotFoundException and
    /// neither counter changes; counters advance only after a successful delete.
    /// </summary>
    private static void DeleteFile(string path, ref long freed, ref int files)
    {
        try
        {
            var size = new FileInfo(path).Length;
            File.Delete(path);
            freed += size;
            files++;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
