/*
 * Appends timestamped diagnostic entries to a log under the launcher root, falling back to the
 * local application data folder when that write fails, and swallows every failure so logging
 * cannot stop the launcher. One lock serializes writes and guards the last path written, which
 * decides whether an entry gets a path header. Once a file reaches the size cap, the next entry
 * replaces its contents instead of appending.
 */
using System.Diagnostics;
using System.IO;
using System.Security;

namespace IxmeTia;

internal static class LauncherDiagnostics
{
    private const long MaxLogSize = 131072;
    private const string LogFileName = "launcher-diagnostic.log";

    private static readonly object FileLock = new();
    private static string? _lastLogPath;

    public static void Write(string stage, Exception? error = null)
    {
        lock (FileLock)
        {
            try
            {
                var entry = BuildEntry(stage, error);
                if (TryAppend(Path.Combine(LauncherData.Root, LogFileName), entry)) return;
                TryAppend(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "IxmeTia",
                        LogFileName),
                    entry);
            }
            catch (Exception)
            {
                // 日志不能影响启动器继续运行
            }
        }
    }

    private static string BuildEntry(string stage, Exception? error)
    {
        var version = typeof(LauncherDiagnostics).Assembly.GetName().Version?.ToString(3);
        var entry = $"{DateTimeOffset.Now:O}  方境 {version}  {stage}";
        if (error is not null)
        {
            // Logs the innermost exception with its HResult in hex and a stack trace built without
            // file information.
            var root = error.GetBaseException();
            entry += $"  {root.GetType().FullName} (0x{root.HResult:X8}): {root.Message}\n"
                     + new StackTrace(root, false);
        }

        return entry + Environment.NewLine;
    }

    private static bool TryAppend(string logPath, string entry)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            // The path header is written only when the target differs from the last successful
            // write, so switching to the fallback file marks that file.
            var output = string.Equals(_lastLogPath, logPath, StringComparison.OrdinalIgnoreCase)
                ? entry
                : "日志路径：" + logPath + Environment.NewLine + entry;
            var log = new FileInfo(logPath);
            if (log.Exists && log.Length >= MaxLogSize)
            {
                File.WriteAllText(logPath, output);
            }
            else
            {
                File.AppendAllText(logPath, output);
            }

            _lastLogPath = logPath;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException
                                        or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
