using System.IO.Compression;

namespace IxmeTia;

/// <summary>Backs up and restores one world given by its folder, &lt;game directory&gt;/saves/&lt;world&gt;.</summary>
internal static class WorldState
{
    /// <summary>
    /// A new backup of the world among its other backups; prunes nothing, the caller applies the
    /// retention afterwards.
    /// </summary>
    public static WorldBackup BackupWorld(string worldPath)
    {
        var world = Path.TrimEndingDirectorySeparator(Path.GetFullPath(worldPath));
        var gameDirectory = Path.GetDirectoryName(Path.GetDirectoryName(world))
            ?? throw new IOException("存档目录不在 saves 下：" + worldPath);
        return WorldBackups.Create(gameDirectory, Path.GetFileName(world), 0, _ => { }, CancellationToken.None);
    }

    /// <summary>
    /// Replaces the world folder with the backup's content. The zip is unpacked beside the world
    /// first, so a bad or unreadable backup leaves the current world as it was.
    /// </summary>
    public static void RestoreWorld(string backupPath, string worldPath)
    {
        var world = Path.TrimEndingDirectorySeparator(Path.GetFullPath(worldPath));
        var staging = world + ".restoring";
        var replaced = world + ".replaced";
        DeleteDirectory(staging);
        Directory.CreateDirectory(staging);
        try
        {
            using (var archive = ZipFile.OpenRead(backupPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    var destination = Path.GetFullPath(Path.Combine(staging, name));
                    if (!destination.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("备份包含非法路径：" + name);
                    }
                    if (name.EndsWith('/'))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, true);
                }
            }
            DeleteDirectory(replaced);
            if (Directory.Exists(world)) Directory.Move(world, replaced);
            try
            {
                Directory.Move(staging, world);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Puts the current world back when the restored one cannot take its place.
                if (Directory.Exists(replaced)) Directory.Move(replaced, world);
                throw;
            }
            DeleteDirectory(replaced);
        }
        finally
        {
            DeleteDirectory(staging);
        }
    }

    /// <summary>Best effort: a leftover folder makes the next move fail on its own.</summary>
    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
