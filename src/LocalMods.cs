/*
 * Manages the mod jars of one game directory. It lists them, imports new ones, enables or disables
 * them by adding or removing a ".disabled" suffix, and moves them out to a side folder and back
 * again. Read returns LocalMod snapshots. SetEnabled, MoveOut and Restore move the file at a
 * snapshot's Path, so they need a snapshot that still matches the disk. Every mod moved out goes
 * into its own GUID subfolder, and EnsureAvailable checks both the enabled and the disabled name
 * before a mod lands in the mods folder.
 */
using System.IO.Compression;

namespace IxmeTia;

/// <summary>
/// FileName is always the enabled ".jar" form, even for a disabled file.
/// </summary>
sealed record LocalMod(
    string Path, string FileName, bool Enabled, long Bytes, bool Removed)
{
    public string? Name { get; init; }
    public string? Version { get; init; }
    public string? Id { get; init; }
    /// <summary>
    /// A removed mod reads as removed whatever its enabled flag.
    /// </summary>
    public string State => Removed ? "已移出" : Enabled ? "已启用" : "已禁用";
    public bool Active => Enabled && !Removed;
    /// <summary>
    /// Example: 1,572,864 bytes shows as "1.5 MB", and 1,536 bytes shows as "1.5 KB".
    /// </summary>
    public string Size => Bytes >= 1_048_576 ? $"{Bytes / 1_048_576.0:0.##} MB"
        : Bytes >= 1024 ? $"{Bytes / 1024.0:0.##} KB" : $"{Bytes} B";
    /// <summary>
    /// Joins the name, if it differs from the file name, and the "v"-prefixed version with a dot
    /// separator. DefaultIfEmpty keeps Aggregate from throwing when both are missing, giving "".
    /// </summary>
    public string Detail => new[]
    {
        Name is { Length: > 0 } name && !name.Equals(FileName, StringComparison.OrdinalIgnoreCase) ? name : null,
        Version is { Length: > 0 } version ? "v" + version : null,
    }.OfType<string>().DefaultIfEmpty("").Aggregate((left, right) => left + "  ·  " + right);
}

sealed class LocalMods(string gameDirectory)
{
    const string DisabledSuffix = ".disabled";
    const string DisabledJar = ".jar.disabled";
    public string ActiveDirectory { get; } = Path.Combine(gameDirectory, "mods");
    public string RemovedDirectory { get; } = Path.Combine(gameDirectory, ".ixmetia-removed-mods");

    /// <summary>
    /// Removed mods are read from every GUID subfolder. Only ".jar" and ".jar.disabled" files are
    /// kept, so staging ".tmp" files are ignored, and the result is sorted by file name.
    /// </summary>
    public LocalMod[] Read(bool removed) => (removed
            ? (Directory.Exists(RemovedDirectory) ? Directory.EnumerateDirectories(RemovedDirectory) : [])
                .SelectMany(FilesIn)
            : FilesIn(ActiveDirectory))
        .Where(path => IsJar(path) || path.EndsWith(DisabledJar, StringComparison.OrdinalIgnoreCase))
        .Select(path =>
        {
            var enabled = IsJar(path);
            var info = new FileInfo(path);
            var (name, version, id) = ModMetadata.Read(path);
            // "x.jar.disabled" gets the FileName "x.jar".
            return new LocalMod(path, enabled ? info.Name : info.Name[..^DisabledSuffix.Length], enabled, info.Length, removed)
                { Name = name, Version = version, Id = id };
        })
        .OrderBy(mod => mod.FileName, StringComparer.CurrentCultureIgnoreCase).ToArray();

    public async Task ImportAsync(string source, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(source);
        if (!IsJar(name)) throw new InvalidDataException("请选择 JAR 文件。");
        // Normalises the extension's case, for example "Mod.JAR" becomes "Mod.jar".
        name = Path.ChangeExtension(name, ".jar");
        Directory.CreateDirectory(ActiveDirectory);
        var destination = Path.Combine(ActiveDirectory, name);
        // This check runs before the copy so a name clash fails fast, and it runs again before the
        // move because a file of that name may appear during the copy.
        EnsureAvailable(destination);
        // The staging file sits in the mods folder so the final move is a rename in one directory.
        var staging = Path.Combine(ActiveDirectory, $".ixmetia-import-{Guid.NewGuid():N}.tmp");
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true))
        {
            try
            {
                await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write,
                                 FileShare.None, 64 * 1024, true))
                    await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                // Opening the copy as a zip rejects files that are not archives, and an archive
                // with no entries is rejected too.
                using (var archive = ZipFile.OpenRead(staging))
                {
                    if (archive.Entries.Count == 0) throw new InvalidDataException("此 JAR 没有文件内容。");
                }
                cancellationToken.ThrowIfCancellationRequested();
                EnsureAvailable(destination);
                File.Move(staging, destination);
            }
            finally
            {
                // After a successful move the staging file is gone, and deleting a missing file
                // does not throw.
                try { File.Delete(staging); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
                { }
            }
        }
    }

    public void SetEnabled(LocalMod mod, bool enabled)
    {
        if (mod.Enabled == enabled) return;
        // Enabling strips nothing, since FileName already ends in ".jar". Disabling appends
        // ".disabled". File.Move throws if the target exists.
        var target = enabled ? Path.ChangeExtension(mod.FileName, ".jar") : mod.FileName + DisabledSuffix;
        File.Move(mod.Path, Path.Combine(ActiveDirectory, target));
    }

    public void MoveOut(LocalMod mod)
    {
        // A fresh subfolder lets two removed mods with the same name coexist. The file keeps its
        // current name, so a disabled mod stays disabled.
        var directory = Path.Combine(RemovedDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.Move(mod.Path, Path.Combine(directory, Path.GetFileName(mod.Path)));
    }

    public void Restore(LocalMod mod)
    {
        Directory.CreateDirectory(ActiveDirectory);
        EnsureAvailable(Path.Combine(ActiveDirectory, mod.FileName));
        File.Move(mod.Path, Path.Combine(ActiveDirectory, Path.GetFileName(mod.Path)));
        var directory = Path.GetDirectoryName(mod.Path)!;
        // Removes the now-empty GUID subfolder. If the folder is not empty or cannot be deleted,
        // the error is ignored.
        try { Directory.Delete(directory); }
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
    }

    static bool IsJar(string path) => path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase);
    static IEnumerable<string> FilesIn(string directory) => Directory.Exists(directory)
        ? Directory.EnumerateFiles(directory) : [];
    /// <summary>
    /// Takes the ".jar" path and throws if either that file or its ".disabled" twin already exists.
    /// </summary>
    static void EnsureAvailable(string enabledPath)
    {
        if (File.Exists(enabledPath) || File.Exists(enabledPath + DisabledSuffix))
            throw new IOException("此目录已存在同名 Mod。");
    }
}
