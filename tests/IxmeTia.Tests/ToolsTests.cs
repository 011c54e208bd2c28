/*
 * Builds a game folder holding a current log, a rotated gzip log, a crash report, a JVM error log
 * and an options file. It then checks that LogPack packs only the three plain-text diagnostics,
 * scrubbed, and leaves nothing behind when cancelled.
 */
using System.IO.Compression;

namespace IxmeTia.Tests;

// The instance's logs and crash reports, scrubbed, in one zip.
public class ToolsTests
{
    [Fact]
    public void LogPackHoldsScrubbedLogsAndCrashReportsOnly()
    {
        string game = TestData.NewFolder();
        void Write(string relative, string text)
        {
            string path = Path.Combine(game, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        Write("logs/latest.log", "at C:\\Users\\alice\\AppData\\x.dll\naccessToken=abc123 ok");
        Write("logs/2024-01-01-1.log.gz", "rotated");
        Write("crash-reports/crash-2024.txt", "---- Minecraft Crash Report ----");
        Write("hs_err_pid42.log", "JVM");
        Write("options.txt", "lang:zh_cn");
        // A missing folder yields an empty list rather than an exception.
        Assert.Empty(LogPack.Files(Path.Combine(game, "missing")));

        string zip = Path.Combine(game, "out.zip");
        // Write returns the entry count; the rotated .gz log and options.txt are left out.
        Assert.Equal(3, LogPack.Write(game, zip, CancellationToken.None));
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            Assert.Equal(["crash-reports/crash-2024.txt", "hs_err_pid42.log", "logs/latest.log"],
                archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
            string log = new StreamReader(archive.GetEntry("logs/latest.log")!.Open()).ReadToEnd();
            Assert.DoesNotContain("alice", log);
            Assert.DoesNotContain("abc123", log);
            Assert.Contains("ok", log);
        }

        // A cancelled run leaves neither the zip nor its temporary behind.
        string cancelled = Path.Combine(game, "cancelled.zip");
        Assert.Throws<OperationCanceledException>(() => LogPack.Write(game, cancelled, new CancellationToken(true)));
        Assert.False(File.Exists(cancelled) || File.Exists(cancelled + ".tmp"));
    }
}
