using System.IO.Compression;
using System.Text;

namespace IxmeTia;

/// <summary>
/// 打包日志：把实例的游戏日志与崩溃报告逐份脱敏（Redactor.Scrub）后装进一个 zip，方便求助时整包发给别人。
/// </summary>
internal static class LogPack
{
    /// <summary>A longer file keeps only its last 8 MiB, where the crash is.</summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// logs/*.log, crash-reports/*.txt and the JVM's hs_err_pid*.log, relative to the game directory
    /// with forward slashes; rotated .log.gz files are left out. Missing folders give none.
    /// </summary>
    public static string[] Files(string gameDirectory)
    {
        IEnumerable<string> Find(string folder, string pattern)
        {
            var path = Path.Combine(gameDirectory, folder);
            return Directory.Exists(path) ? Directory.EnumerateFiles(path, pattern) : [];
        }
        try
        {
            return Find("logs", "*.log").Concat(Find("crash-reports", "*.txt")).Concat(Find("", "hs_err_pid*.log"))
                .Select(file => Path.GetRelativePath(gameDirectory, file).Replace('\\', '/'))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Writes the scrubbed files into a zip at destination and returns how many it holds. The zip is
    /// written as a .tmp first, so a failed or cancelled run leaves none behind.
    /// </summary>
    public static int Write(string gameDirectory, string destination, CancellationToken cancellationToken)
    {
        var files = Files(gameDirectory);
        var temporary = destination + ".tmp";
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                foreach (var relative in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var text = Redactor.Scrub(Read(Path.Combine(gameDirectory, relative)));
                    using var writer = new StreamWriter(archive.CreateEntry(relative).Open(), new UTF8Encoding(false));
                    writer.Write(text);
                }
            }
            File.Move(temporary, destination, true);
            return files.Length;
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string Read(string path)
    {
        // A running game keeps latest.log open for writing, so the file is shared for reading.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var cut = stream.Length > MaxBytes;
        if (cut) stream.Seek(-MaxBytes, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        return (cut ? "…（前文已截断）\n" : "") + reader.ReadToEnd();
    }
}
