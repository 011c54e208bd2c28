/*
 * Covers the launcher's data root, its save-and-load cycle with a .bak fallback, the exclusive
 * data lock, and the scrubbing of error reports.
 */
namespace IxmeTia.Tests;

// What App relies on at start.
public class StartupTests
{
    [Fact]
    public void LauncherDataLivesInItsRootAndSurvivesADamagedFile()
    {
        // Root must resolve to the same absolute folder as the test data root, so saves here land
        // beside other tests' files.
        Assert.Equal(Path.GetFullPath(TestData.Root), LauncherData.Root);
        var saved = new LauncherData { ErrorReporting = "never", JavaPath = "java" };
        saved.Save();
        Assert.Equal("never", LauncherData.Load().ErrorReporting);

        // A second save keeps the first as .bak; a broken main file falls back to it.
        (saved with { JavaPath = "other" }).Save();
        string settings = Path.Combine(LauncherData.Root, "launcher.json");
        File.WriteAllText(settings, "{ broken");
        Assert.Equal("java", LauncherData.Load().JavaPath);
    }

    [Fact]
    public void DataLockRefusesASecondHolder()
    {
        using (FileStream held = LauncherData.Lock())
            Assert.Throws<IOException>(() => LauncherData.Lock().Dispose());
        LauncherData.Lock().Dispose();
    }

    [Fact]
    public void ErrorReportIsScrubbed()
    {
        string text = Redactor.Scrub("accessToken=abc123 ok\nat C:\\Users\\alice\\AppData\\x.dll");
        Assert.DoesNotContain("alice", text);
        Assert.DoesNotContain("abc123", text);
        Assert.Contains("ok", text);
    }
}
