/*
 * Exercises the launcher's instance tools against folders made on disk. These cover world listing,
 * backup, pruning, restore and repair; instance snapshots; crash report parsing, diagnosis and
 * suspect mods; and yearly play statistics. Storage auditing and cleanup, graphics tiers written
 * into options.txt, performance advice, and the assistant's endpoint check and offline answers are
 * covered too. Shared helpers write text files and mod jars holding a fabric.mod.json, and one
 * sample crash report feeds several tests.
 */
using System.IO.Compression;

namespace IxmeTia.Tests;

// Worlds, snapshots, crashes, play stats, storage,
// graphics, performance and the assistant, on folders made here.
public class WorldToolTests
{
    /// <summary>
    /// Creates any missing parent folders before writing, and returns the path so callers can keep
    /// it for later checks.
    /// </summary>
    private static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds a minimal Fabric mod jar: a zip whose single fabric.mod.json entry holds the given
    /// JSON, so each jar carries the mod id the crash tests match against.
    /// </summary>
    private static void Jar(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The writer is declared after the archive, so it is disposed first and flushes its text
        // into the entry before the archive is closed.
        using var writer = new StreamWriter(archive.CreateEntry("fabric.mod.json").Open());
        writer.Write(json);
    }

    /// <summary>
    /// A Fabric instance with a fresh Id on each call; its name is what PlayStats reports back in
    /// TopInstances.
    /// </summary>
    private static GameInstance Instance(string name = "测试实例")
        => new() { Id = Guid.NewGuid(), Name = name, Version = "1.20.1", Loader = LoaderKind.Fabric };

    /// <summary>
    /// The main exception is a NoSuchMethodError thrown from a frame in examplemod's package, and
    /// its cause names examplemod too; Parse reads the Description line, the first exception line
    /// and the Caused by line from this text.
    /// </summary>
    private const string Crash = """
        ---- Minecraft Crash Report ----
        Time: 2024-01-01
        Description: Initializing game

        java.lang.NoSuchMethodError: 'void net.minecraft.Foo.bar()'
        	at com.examplemod.Hooks.run(Hooks.java:10)
        Caused by: java.lang.RuntimeException: examplemod failed
        	at net.fabricmc.loader.Main.main(Main.java:1)
        """;

    [Fact]
    public void WorldIsBackedUpListedPrunedRestoredAndDeleted()
    {
        // The instance sits under LauncherData.Root, and each backup is expected under its
        // world-backups folder, as the path assertion below checks.
        string game = Path.Combine(LauncherData.Root, "instances", Guid.NewGuid().ToString("N"));
        string world = Path.Combine(WorldBackups.SavesDirectory(game), "Alpha");
        Write(Path.Combine(world, "level.dat"), "v1");
        Write(Path.Combine(world, "region", "r.0.0.mca"), "chunks");
        // An empty session.lock must not mark the world damaged, and the empty data folder must
        // come back after the restore below.
        Write(Path.Combine(world, "session.lock"), "");
        Directory.CreateDirectory(Path.Combine(world, "data"));

        WorldInfo listed = Assert.Single(WorldBackups.List(game));
        Assert.Equal(("Alpha", false), (listed.Name, listed.Damaged));
        // Three backups with keep 2 leave two; ListBackups returns newest first, so backups[0]
        // holds v3 and backups[1] holds v2.
        for (int i = 1; i <= 3; i++)
        {
            File.WriteAllText(Path.Combine(world, "level.dat"), "v" + i);
            WorldBackups.Create(game, "Alpha", keep: 2, _ => { }, CancellationToken.None);
        }
        WorldBackup[] backups = WorldBackups.ListBackups(game, "Alpha");
        Assert.Equal(2, backups.Length);
        Assert.True(backups[0].CreatedAt >= backups[1].CreatedAt);
        Assert.All(backups, backup => Assert.StartsWith(Path.Combine(game, "world-backups", "Alpha"), backup.Path));

        // Restoring v2 first backs up the current state, then replaces the whole folder.
        File.WriteAllText(Path.Combine(world, "extra.txt"), "later");
        // The count rises to three, so this backup is not pruned back to the earlier keep of 2.
        WorldState.BackupWorld(world);
        Assert.Equal(3, WorldBackups.ListBackups(game, "Alpha").Length);
        WorldState.RestoreWorld(backups[1].Path, world);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(world, "level.dat")));
        Assert.Equal("chunks", File.ReadAllText(Path.Combine(world, "region", "r.0.0.mca")));
        Assert.True(Directory.Exists(Path.Combine(world, "data")));
        Assert.False(File.Exists(Path.Combine(world, "extra.txt")));
        // After the restore, saves still holds exactly one world, with no leftover copy beside it.
        Assert.Single(WorldBackups.List(game));

        // Deleting the newest backup from the earlier list leaves the v2 copy and the one
        // BackupWorld made.
        Assert.True(WorldBackups.Delete(backups[0]));
        Assert.Equal(2, WorldBackups.ListBackups(game, "Alpha").Length);
    }

    [Fact]
    public void RestoreRefusesABackupThatEscapesTheWorldAndKeepsTheWorld()
    {
        // The world and the archive sit in separate new folders; the entry ../evil.txt would
        // resolve outside the world folder.
        string world = Path.Combine(TestData.NewFolder(), "saves", "W");
        Write(Path.Combine(world, "level.dat"), "mine");
        string bad = Path.Combine(TestData.NewFolder(), "bad.zip");
        using (var archive = ZipFile.Open(bad, ZipArchiveMode.Create))
            archive.CreateEntry("../evil.txt");
        // Restore must throw InvalidDataException before changing the world, so level.dat still
        // holds its old text.
        Assert.Throws<InvalidDataException>(() => WorldState.RestoreWorld(bad, world));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(world, "level.dat")));
    }

    [Fact]
    public void DamagedWorldIsRepairedFromLevelDatOld()
    {
        string game = TestData.NewFolder();
        string saves = WorldBackups.SavesDirectory(game);
        // An empty level.dat marks the world damaged, and level.dat_old supplies the content
        // Repair copies back.
        Write(Path.Combine(saves, "Broken", "level.dat"), "");
        Write(Path.Combine(saves, "Broken", "level.dat_old"), "old");
        // Lost has neither file, so Repair has nothing to restore from, and its message names
        // level.dat_old.
        Directory.CreateDirectory(Path.Combine(saves, "Lost"));

        WorldInfo broken = WorldBackups.List(game).Single(world => world.Name == "Broken");
        Assert.True(broken.Damaged);
        Assert.True(WorldBackups.Repair(broken.Directory, out string message), message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(broken.Directory, "level.dat")));
        Assert.False(WorldBackups.List(game).Single(world => world.Name == "Broken").Damaged);
        // A second Repair on the now sound world returns false with a message instead of copying
        // again.
        Assert.False(WorldBackups.Repair(broken.Directory, out message));
        Assert.Contains("无需修复", message);
        Assert.False(WorldBackups.Repair(Path.Combine(saves, "Lost"), out message));
        Assert.Contains("level.dat_old", message);
    }

    [Fact]
    public void SnapshotIsCreatedPrunedAndRestored()
    {
        string game = TestData.NewFolder();
        Write(Path.Combine(game, "options.txt"), "fov:0.5");
        Write(Path.Combine(game, "config", "a.toml"), "x=1");
        Jar(Path.Combine(game, "mods", "sodium-0.5.3.jar"), "{}");
        // A zip that is not a real snapshot, which List must leave out of its count of two.
        Write(Path.Combine(game, "snapshots", "rollback-1.zip"), "not a snapshot");
        // A safety snapshot backdated far into the past; creating a new safety snapshot with a
        // limit of 1 must delete it.
        string stale = Write(Path.Combine(game, "snapshots", "safety-20200101-000000.zip"), "old");
        File.SetLastWriteTime(stale, new DateTime(2020, 1, 1));

        // The first overload makes an ordinary snapshot; the second passes "safety" and a limit of
        // 1.
        InstanceSnapshot snapshot = InstanceSnapshots.Create(game, _ => { }, CancellationToken.None);
        InstanceSnapshots.Create(game, "safety", 1, _ => { }, CancellationToken.None);
        Assert.False(File.Exists(stale));
        InstanceSnapshot[] listed = InstanceSnapshots.List(game);
        Assert.Equal(2, listed.Length);
        Assert.Single(listed, item => item.IsSafety);

        File.WriteAllText(Path.Combine(game, "options.txt"), "fov:1.0");
        File.Delete(Path.Combine(game, "config", "a.toml"));
        File.Move(Path.Combine(game, "mods", "sodium-0.5.3.jar"), Path.Combine(game, "mods", "sodium-0.5.8.jar"));
        // The snapshot restores the changed options.txt and the deleted config file.
        InstanceSnapshots.Restore(game, snapshot, _ => { }, CancellationToken.None);
        Assert.Equal("fov:0.5", File.ReadAllText(Path.Combine(game, "options.txt")));
        Assert.Equal("x=1", File.ReadAllText(Path.Combine(game, "config", "a.toml")));
        // The jar added since the snapshot is set aside, not deleted.
        Assert.Equal(["sodium-0.5.3.jar", "sodium-0.5.8.jar.disabled"],
            Directory.GetFiles(Path.Combine(game, "mods")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void CrashReportGivesItsSuggestionAndSuspectMod()
    {
        string game = TestData.NewFolder();
        // Five seconds before now, so the report written next is newer than this launch time.
        DateTime before = DateTime.UtcNow.AddSeconds(-5);
        string report = Write(Path.Combine(game, "crash-reports", "crash-2024-01-01.txt"), Crash);
        Jar(Path.Combine(game, "mods", "example.jar"), """{"id":"examplemod","name":"Example"}""");
        Jar(Path.Combine(game, "mods", "other.jar"), """{"id":"othermod","name":"Other"}""");

        Assert.Equal(report, Assert.Single(CrashAnalyzer.ListReports(game)));
        CrashReportInfo info = CrashAnalyzer.Parse(report)!;
        Assert.Equal("Initializing game", info.Description);
        Assert.StartsWith("java.lang.NoSuchMethodError", info.MainException);
        Assert.StartsWith("Caused by: java.lang.RuntimeException", info.RootCause);
        Assert.Equal("模组与游戏或加载器版本不匹配", CrashAnalyzer.Diagnose(info)!.Title);
        // Only examplemod is suspect: its id appears in the exception text, while othermod's jar
        // is present but never mentioned.
        Assert.Equal(["examplemod"], CrashAnalyzer.SuspectMods(info, game));

        // A new report after the launch marks the game's exit as a crash.
        Assert.True(CrashDiagnosis.HasRecentCrashReport(game, before));
        // A launch time in the future makes the same report count as older than the launch.
        Assert.False(CrashDiagnosis.HasRecentCrashReport(game, DateTime.UtcNow.AddMinutes(5)));
        // Explain gets the signed 32-bit exit code and shows it as unsigned hex: -1073741819 plus
        // 2^32 is 3221225477, which is 0xC0000005.
        Assert.Contains("0xC0000005", CrashDiagnosis.Explain(-1073741819));
    }

    [Fact]
    public void SystemDetailsListTheModsButNotTheSuspects()
    {
        string game = TestData.NewFolder();
        // Swapping the mod id keeps the same exceptions, and the appended System Details section
        // lists several installed mods.
        string report = Write(Path.Combine(game, "crash-reports", "crash.txt"), Crash.Replace("examplemod", "badmod") + """

            -- System Details --
            	Operating System: Windows 10 (amd64) version 10.0
            	Memory: 1024 bytes (1 MiB)
            	CPUs: 8
            	Mod List:
            		Bad Mod (badmod)
            		Good Mod (goodmod)
            		Other Mod (othermod)
            	Fabric Mods: 
            		fabric-api: Fabric API 0.92.0
            """);
        foreach (string id in new[] { "badmod", "goodmod", "othermod" })
            Jar(Path.Combine(game, "mods", id + ".jar"), $$"""{"id":"{{id}}"}""");

        CrashReportInfo info = CrashAnalyzer.Parse(report)!;
        // Ids come from the parenthesised Mod List names and from the text before the colon under
        // Fabric Mods, in order of appearance.
        Assert.Equal(["badmod", "goodmod", "othermod", "fabric-api"], info.MentionedModIds);
        // Being listed in System Details alone does not make a mod suspect; badmod is chosen
        // because the exception and cause lines name it.
        Assert.Equal(["badmod"], CrashAnalyzer.SuspectMods(info, game));
    }

    [Fact]
    public void CrashCauseBelowALongStackIsRead()
    {
        // Forty-five stack frames separate the main exception from its cause, so Parse must read
        // past them to reach the ClassNotFoundException.
        string report = Write(Path.Combine(TestData.NewFolder(), "crash.txt"), "java.lang.RuntimeException: boom\n"
            + string.Concat(Enumerable.Repeat("\tat a.B.c(B.java:1)\n", 45))
            + "Caused by: java.lang.ClassNotFoundException: x.Y\n");

        Assert.Equal("缺少前置依赖", CrashAnalyzer.Diagnose(CrashAnalyzer.Parse(report)!)!.Title);
    }

    [Fact]
    public void CrashRulesNameTheModAndRemoteRulesComeSecond()
    {
        // Only the main exception is set, and the remaining arguments are null or empty.
        var info = new CrashReportInfo("x", DateTimeOffset.Now, null,
            "net.fabricmc.loader.impl.FormattedException: Could not find required mod: coolmod requires fabric", null, [], []);
        CrashSuggestion suggestion = CrashAnalyzer.Diagnose(info)!;
        // This built-in rule takes the mod name out of the Fabric loader message and puts it into
        // the advice.
        Assert.Equal("缺少 Fabric 前置依赖", suggestion.Title);
        Assert.Contains(suggestion.Advice, line => line.Contains("coolmod"));

        var odd = info with { MainException = "com.example.WeirdThingException: boom by coolmod" };
        // An exception that no rule matches still gets a fallback suggestion rather than null.
        Assert.Equal("未匹配到已知错误模式", CrashAnalyzer.Diagnose(odd)!.Title);
        // The rule with an unbalanced pattern is dropped, so the count is 1. The good rule fills
        // {mod} from its named group m, and its lowercase pattern still matches
        // WeirdThingException.
        CrashAnalyzer.SetRemoteRules([
            new CrashAnalyzer.CrashRuleDefinition("w", "怪异错误", "weirdthing.*by (?<m>\\w+)", ["{mod} 出错"], "m"),
            new CrashAnalyzer.CrashRuleDefinition("bad", "坏规则", "(", ["x"])]);
        try
        {
            Assert.Equal(1, CrashAnalyzer.RemoteRuleCount);
            Assert.Equal(["coolmod 出错"], CrashAnalyzer.Diagnose(odd)!.Advice);
            // With no main exception there is nothing to match, so Diagnose returns null.
            Assert.Null(CrashAnalyzer.Diagnose(info with { MainException = null }));
        }
        finally { CrashAnalyzer.SetRemoteRules([]); }
    }

    [Fact]
    public void PlaySessionsAreSummedByYear()
    {
        GameInstance one = Instance("年度甲"), two = Instance("年度乙");
        // In the report's year, the minutes total 700 + 600 + 30 = 1330 over three launches, with
        // the 1 in the second call giving the single crash; the earlier-year session is excluded.
        PlayStats.RecordSession(one, new DateTime(2009, 3, 1, 10, 0, 0, DateTimeKind.Utc), 700, 0, false);
        PlayStats.RecordSession(one, new DateTime(2009, 3, 9, 10, 0, 0, DateTimeKind.Utc), 600, 1, true);
        PlayStats.RecordSession(two, new DateTime(2009, 7, 1, 10, 0, 0, DateTimeKind.Utc), 30, 0, false);
        PlayStats.RecordSession(two, new DateTime(2008, 7, 1, 10, 0, 0, DateTimeKind.Utc), 45, 0, false);

        PlayReport report = PlayStats.Build(2009);
        Assert.Equal((1330, 3, 1), (report.TotalMinutes, report.Launches, report.Crashes));
        // MonthlyMinutes is zero-based, so index 2 is March with 700 + 600 and index 6 is July.
        Assert.Equal(1300, report.MonthlyMinutes[2]);
        Assert.Equal(30, report.MonthlyMinutes[6]);
        // Each top entry holds the instance name, its minutes and its launches.
        Assert.Equal(("年度甲", 1300, 2), report.TopInstances[0]);
        Assert.Equal(["常驻玩家"], report.Badges.Select(badge => badge.Title));
        // AllTimeMinutes covers every year, at least 1375 with the earlier session, and the shared
        // stats file may hold more.
        Assert.True(report.AllTimeMinutes >= 1375);
        // A year with no sessions earns only the 新手上路 badge.
        Assert.Equal("新手上路", Assert.Single(PlayStats.Build(1990).Badges).Title);
    }

    [Fact]
    public void PlaySessionIsNotSavedOverAnUnreadableHistory()
    {
        string file = Path.Combine(LauncherData.Root, "stats.json");
        // RecordSession writes to the real stats file under the data root, so its content is saved
        // here and put back afterwards.
        string? kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            // With truncated JSON, RecordSession must leave the unreadable file exactly as it was
            // rather than overwrite it with one session.
            File.WriteAllText(file, "{\"Sessions\": [");
            PlayStats.RecordSession(Instance(), new DateTime(2009, 1, 1, 10, 0, 0, DateTimeKind.Utc), 5, 0, false);
            Assert.Equal("{\"Sessions\": [", File.ReadAllText(file));
        }
        finally
        {
            if (kept is null) File.Delete(file);
            else File.WriteAllText(file, kept);
        }
    }

    [Fact]
    public void StorageAuditCountsAndCleansWhatItOffers()
    {
        string root = LauncherData.Root;
        string instance = Path.Combine(root, "instances", Guid.NewGuid().ToString("N"));
        string cached = Write(Path.Combine(root, "cache", Guid.NewGuid().ToString("N"), "pack.mrpack"), new string('x', 4000));
        string oldCard = Write(Path.Combine(root, "share", Guid.NewGuid().ToString("N") + ".png"), "png");
        string newCard = Write(Path.Combine(root, "share", Guid.NewGuid().ToString("N") + ".png"), "png");
        string oldLog = Write(Path.Combine(instance, "logs", "2020-01-01-1.log.gz"), "old");
        string latest = Write(Path.Combine(instance, "logs", "latest.log"), "new");
        string backup = Write(Path.Combine(instance, "world-backups", "W", "1.zip"), "zip");
        Jar(Path.Combine(instance, "mods", "a.jar"), "{}");
        // The old card is 40 days old and the rotated log 10 days; newCard, latest.log and the
        // world backup must survive cleanup.
        File.SetLastWriteTime(oldCard, DateTime.Now.AddDays(-40));
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-10));

        // Result blocks on the async scan, and the progress callback is ignored.
        StorageReport report = StorageAudit.ScanAsync(_ => { }, CancellationToken.None).Result;
        Assert.True(report.Entries.Single(entry => entry.Label == "下载缓存").Bytes >= 4000);
        Assert.True(report.CleanableBytes >= 4000);
        // Each instance entry's detail opens with its mod count, one here.
        Assert.Contains(report.Instances, entry => entry.Path == instance && entry.Detail.StartsWith("1 个 Mod"));
        // The instance folders count once in the total.
        Assert.Equal(report.Entries.Sum(entry => entry.Bytes) + report.Instances.Sum(entry => entry.Bytes), report.TotalBytes);

        (long freed, int deleted) = StorageAudit.CleanSafe(_ => { }, CancellationToken.None);
        // At least the 4000-byte pack, the 3-byte card and the 3-byte log are removed: 4006 bytes
        // across three files.
        Assert.True(deleted >= 3 && freed >= 4006);
        Assert.False(File.Exists(cached) || File.Exists(oldCard) || File.Exists(oldLog));
        Assert.True(File.Exists(newCard) && File.Exists(latest) && File.Exists(backup));
    }

    [Fact]
    public void GraphicsProfileIsWrittenIntoOptions()
    {
        var hardware = new HardwareInfo("CPU", 16384,
            [new GpuInfo("Intel(R) UHD Graphics 630", "1"), new GpuInfo("NVIDIA GeForce RTX 3060", "2")], "Windows", true);
        // Classify weighs the strongest listed GPU, so the discrete card rates High despite the
        // integrated one, and a basic display adapter alone rates Unknown.
        Assert.Equal(GpuTier.High, GraphicsProfile.Classify(hardware));
        Assert.Equal(GpuTier.Unknown, GraphicsProfile.Classify(hardware with { Gpus = [new GpuInfo("Microsoft Basic Display Adapter", "")] }));
        GraphicsPlan plan = GraphicsProfile.Build(hardware, Instance());
        // The High plan sets 24, while the compatible settings applied below write 16.
        Assert.Equal(24, plan.Settings.RenderDistance);
        // Minecraft's fewest particles is 2; 3 wraps round to all.
        GraphicsPlan light = GraphicsProfile.Build(hardware with { Gpus = [new GpuInfo("Intel(R) UHD Graphics 630", "1")] }, Instance());
        Assert.Equal((2, 2), (light.Settings.Particles, light.CompatSettings.Particles));

        string game = TestData.NewFolder();
        Write(Path.Combine(game, "options.txt"), "renderDistance:8\nfov:0.5\nmaxFps:30");
        Write(Path.Combine(game, "config", "iris.properties"), "enableShaders=true\nshaderPack=BSL.zip");
        Write(Path.Combine(game, "optionsshaders.txt"), "shaderPack=BSL.zip");
        // Apply writes the compatible settings. Changed keys keep their line order and untouched
        // keys such as fov stay, while new keys such as renderClouds are added. The original file
        // is kept beside it with the .ixmetia-backup suffix.
        string file = GraphicsProfile.Apply(game, plan.CompatSettings);
        string[] lines = File.ReadAllLines(file);
        Assert.Equal(["renderDistance:16", "fov:0.5", "maxFps:120"], lines[..3]);
        Assert.Contains("renderClouds:false", lines);
        // Both shader files named a pack before Apply, yet ShaderStatus reads null afterwards.
        Assert.Null(ShaderStatus.Read(game));
        Assert.Equal("renderDistance:8\nfov:0.5\nmaxFps:30", File.ReadAllText(file + ".ixmetia-backup"));
    }

    [Fact]
    public void PerformanceAdviceOffersItsActions()
    {
        var hardware = new HardwareInfo("CPU", 16384, [new GpuInfo("Intel(R) Iris(R) Xe Graphics", "1")], "Windows", false);
        // A fourth argument of 1024 draws a memory action labelled 4096 MB, and passing 4096 drops
        // that action.
        PerfItem[] items = PerformanceProfile.Recommend(Instance(), hardware, 12, 1024, "");
        Assert.Equal("调整为 4096 MB", items.Single(item => item.Action == PerfAction.AdjustMemory).ActionLabel);
        Assert.Contains(items, item => item.Title == "仅检测到核显");
        Assert.Contains(items, item => item.Action == PerfAction.InstallMods);
        Assert.DoesNotContain(PerformanceProfile.Recommend(Instance(), hardware, 12, 4096, ""),
            item => item.Action == PerfAction.AdjustMemory);
    }

    [Fact]
    public async Task AssistantRefusesAnEndpointWithoutScheme()
    {
        var context = new AssistantContext("助手实例", "1.20.1", "Fabric", 1, "GPU", "", "");
        // Neither address starts with http or https; .NET reads the second as a URI with scheme
        // localhost, and both must be refused with InvalidDataException.
        foreach (string endpoint in new[] { "api.example.com/v1", "localhost:8080/v1" })
            await Assert.ThrowsAsync<InvalidDataException>(() => AssistantService.CompleteAsync(
                new AssistantSettings(endpoint), "key", [(true, "你好")], context, CancellationToken.None));
    }

    [Fact]
    public void AssistantAnswersFromItsContextWithoutAService()
    {
        // BuildContext reads the hardware through kernel32, so the context is made here.
        var context = new AssistantContext("助手实例", "1.20.1", "Fabric", 1, "GPU", "模组与游戏或加载器版本不匹配（crash-1.txt）", "");
        Assert.Contains("助手实例", context.Text);
        // LocalAnswer replies without any endpoint, opening with the local-rules marker and the
        // instance name taken from the context.
        Assert.StartsWith("（本地规则模式）当前实例「助手实例」", AssistantService.LocalAnswer("启动就崩溃", context));
        // A question about running out of memory draws the memory advice section.
        Assert.Contains("内存建议", AssistantService.LocalAnswer("内存不足卡死", context));
    }
}
