/*
 * Exercises the launcher's instance tools against temporary game folders that each test builds
 * from plain files, single-entry zip archives or Fabric mod jars. Each test runs one tool
 * (provenance report, quarantine, bisect planner, pack scan, conflict scan, upgrade radar, phone
 * export) and checks both its returned report and the files it leaves behind. Inputs that could
 * reach the network are chosen so the tool answers locally: empty folders, or download names that
 * climb out of their folder. Every test uses fresh folders from TestData.NewFolder, so tests share
 * no files.
 */
using System.IO.Compression;

namespace IxmeTia.Tests;

// The instance tools over folders made here. Every Modrinth or Mojang call
// sits after the local work, so the tests stop short of it.
public class InstanceToolTests
{
    /// <summary>
    /// Takes a relative name such as "mods/bad.jar", creates its parent folders first so nested
    /// names work, and returns the full path for later assertions.
    /// </summary>
    static string Write(string directory, string name, string content = "x")
    {
        string path = Path.Combine(directory, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Builds a zip holding one entry. The parent folder is created first because opening the
    /// archive in Create mode makes the file but not its folders.
    /// </summary>
    static void Zip(string path, string entry, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The writer is declared after the archive, so it is disposed first and the entry's text
        // is flushed before the archive is finalized.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
        writer.Write(content);
    }

    // The report shown and copied for one file Modrinth knows and one nobody knows.
    [Fact]
    public void ProvenanceReportCountsAndGuidesTheUnknownFile()
    {
        // The unknown row has an empty hash, which the report is expected to show as its "not
        // computed" text rather than a blank.
        var report = new ProvenanceReport(
        [
            new FileProvenanceRow(ProvenanceKind.Modrinth, "sodium.jar", "mods/sodium.jar", "mods", 2048,
                new string('a', 40), "Sodium", "https://modrinth.com/project/AANobbMI", "可在 Modrinth 下载最新版本"),
            new FileProvenanceRow(ProvenanceKind.Unknown, "odd.jar", "mods/odd.jar", "mods", 10, "", "", "", "未知来源：可搜索"),
        ], "");
        Assert.Equal(1, report.UnknownCount);
        Assert.Equal("未计算哈希", report.Rows[1].HashText);
        string text = FileProvenance.Describe(report);
        Assert.Contains("Modrinth 1 · Mojang 官方 0 · 未知来源 1", text);
        // 2048 bytes are expected to appear as "2 KB", i.e. 2048 / 1024.
        Assert.Contains("[Modrinth] mods/sodium.jar  2 KB", text);
        Assert.Contains("官方渠道：https://modrinth.com/project/AANobbMI", text);
        Assert.Contains("[未知来源] mods/odd.jar", text);
    }

    // A flagged jar goes to the quarantine, is listed from its JSON index and comes back.
    [Fact]
    public void QuarantinedJarIsListedAndRestoredBesideASameNamedMod()
    {
        string game = TestData.NewFolder();
        string jar = Write(game, "mods/bad.jar", "payload");
        // The size 7 is the byte length of "payload". A Blocked trust level is expected to map to
        // the danger label.
        var finding = new JarFinding(jar, "bad.jar", 7, new string('b', 40), JarTrust.Blocked, "后台黑名单", "");
        Assert.Equal("危险", finding.TrustLabel);

        // Quarantine moves the jar out of mods and records it in a JSON index. ListQuarantine
        // reads that index back into a record equal to the one returned here.
        var entry = SecurityAudit.Quarantine(game, finding);
        Assert.False(File.Exists(jar));
        var listed = Assert.Single(SecurityAudit.ListQuarantine(game));
        Assert.Equal(entry, listed);
        Assert.Equal(jar, listed.Original);

        // A mod of the same name arrived meanwhile: the restore goes beside it.
        Write(game, "mods/bad.jar", "new");
        // The name clash is resolved by writing the restored file as "bad-restored.jar", leaving
        // the newer jar untouched and dropping the entry from the index.
        Assert.True(SecurityAudit.Restore(game, listed, out _));
        Assert.Equal("payload", File.ReadAllText(Path.Combine(game, "mods", "bad-restored.jar")));
        Assert.Equal("new", File.ReadAllText(jar));
        Assert.Empty(SecurityAudit.ListQuarantine(game));
        // Restoring the same entry again fails with a message, because its quarantined file is
        // already gone.
        Assert.False(SecurityAudit.Restore(game, listed, out string message));
        Assert.Equal("隔离区文件不存在。", message);

        // A damaged index reads as empty rather than failing the window.
        File.WriteAllText(SecurityAudit.QuarantineIndex(game), "{ broken");
        Assert.Empty(SecurityAudit.ListQuarantine(game));
    }

    // Each round keeps only NextTest enabled; the game crashes while the culprit is on.
    static BisectPlanner Run(string[] mods, Func<string[], bool> crashes)
    {
        // Loops until the planner reports Finished, feeding each round's verdict from whether the
        // given enabled set crashes.
        var planner = new BisectPlanner(mods);
        while (!planner.Finished) planner.RecordVerdict(crashes(planner.NextTest));
        return planner;
    }

    [Fact]
    public void BisectHalvesToTheCulpritOrNamesACrossConflict()
    {
        string[] mods = ["a", "b", "c", "d", "e"];
        // Only "d" crashes, so the planner is expected to settle on ["d"] as Confirmed after six
        // rounds. RestoreAll gives back the full original list for re-enabling everything.
        var found = Run(mods, enabled => enabled.Contains("d"));
        Assert.Equal(BisectStage.Confirmed, found.Stage);
        Assert.Equal(["d"], found.NextTest);
        Assert.Contains("「d」", found.Result);
        Assert.Equal(6, found.Round);
        Assert.Equal(mods, found.RestoreAll);

        // Two mods that only crash together land in different halves.
        Assert.Equal(BisectStage.CrossConflict, Run(mods, enabled => enabled.Contains("a") && enabled.Contains("e")).Stage);
        // A set that never crashes ends as NoRepro.
        Assert.Equal(BisectStage.NoRepro, Run(mods, _ => false).Stage);
    }

    // Packs are found per kind, datapacks per world, and the search name comes from the file.
    [Fact]
    public void ContentUpdatesScanPacksOfEveryKind()
    {
        string game = TestData.NewFolder();
        // The description object's text "Fresh\n  look" is expected to come back as "Fresh look",
        // with the newline and indent collapsed to one space. pack_format 34 is reported as the
        // string "34".
        Zip(Path.Combine(game, "resourcepacks", "Fresh_Animations_1.21.4.zip"), "pack.mcmeta",
            """{"pack":{"pack_format":34,"description":{"text":"Fresh\n  look"}}}""");
        // A shader pack has no pack.mcmeta here, so its Description is expected to be null.
        Zip(Path.Combine(game, "shaderpacks", "BSL_Shaders_v10.2.zip"), "shaders/a.fsh", "");
        Zip(Path.Combine(game, "saves", "World", "datapacks", "Terralith.zip"), "pack.mcmeta", """{"pack":{"description":"t"}}""");
        // A non-zip file in resourcepacks is expected to be left out, since only three packs are
        // listed.
        Write(game, "resourcepacks/notes.txt");

        var packs = ContentUpdates.Scan(game);
        Assert.Equal([ContentPackKind.ResourcePack, ContentPackKind.ShaderPack, ContentPackKind.DataPack],
            packs.Select(pack => pack.Kind));
        Assert.Equal("Fresh look", packs[0].Description);
        Assert.Equal("34", packs[0].PackFormat);
        Assert.Null(packs[1].Description);
        Assert.Equal(Path.Combine(game, "saves", "World", "datapacks"), packs[2].BaseDirectory);
        // The search name drops underscores and trailing version tokens ("1.21.4", "v10.2"), and
        // splits camel case ("FreshAnimations" to "Fresh Animations").
        Assert.Equal("Fresh Animations", ContentUpdates.DeriveQuery(packs[0].FileName));
        Assert.Equal("BSL Shaders", ContentUpdates.DeriveQuery(packs[1].FileName));
        Assert.Equal("Fresh Animations", ContentUpdates.DeriveQuery("FreshAnimations.zip"));
    }

    [Fact]
    public async Task ContentUpdateRefusesANameOutsideItsFolder()
    {
        string game = TestData.NewFolder();
        var pack = new LocalContentPack(ContentPackKind.ResourcePack, Write(game, "resourcepacks/p.zip"), "p.zip", 1, "", "");
        // The download's file name "../p.zip" would resolve outside resourcepacks. ApplyAsync must
        // throw before touching anything, so the existing pack stays.
        var row = new ContentUpdateRow(pack, "可更新", "P",
            new ModrinthDownload("https://cdn.modrinth.com/data/x/p.zip", "../p.zip", ""), "2", true);
        await Assert.ThrowsAsync<InvalidDataException>(() => ContentUpdates.ApplyAsync(row, game, CancellationToken.None));
        Assert.True(File.Exists(pack.Path));
        // No packs: nothing is asked of Modrinth.
        Assert.Equal("本地还没有资源包 / 光影 / 数据包。",
            ContentUpdates.Describe(await ContentUpdates.CheckAsync(TestData.NewFolder(), "1.21.4", CancellationToken.None)));
    }

    /// <summary>
    /// Like Zip, but the single entry is always fabric.mod.json, the metadata the conflict scan
    /// reads.
    /// </summary>
    static void Mod(string game, string file, string json)
    {
        string path = Path.Combine(game, "mods", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry("fabric.mod.json").Open());
        writer.Write(json);
    }

    // A duplicate id, a missing dependency (only present disabled) and a version range not
    // met; warnings sort before errors.
    [Fact]
    public void ConflictScanFindsDuplicatesMissingDependenciesAndRanges()
    {
        string game = TestData.NewFolder();
        Mod(game, "gamma-1.jar", """{"id":"gamma","version":"1.0"}""");
        Mod(game, "gamma-2.jar", """{"id":"gamma","version":"2.0"}""");
        Mod(game, "alpha.jar", """{"id":"alpha","name":"Alpha","version":"1","depends":{"beta":"*","fabricloader":">=0.15"}}""");
        // Only the disabled copy of beta exists, so alpha's "beta" dependency counts as missing.
        Mod(game, "beta.jar.disabled", """{"id":"beta","version":"1"}""");
        Mod(game, "lib.jar", """{"id":"lib","version":"1.4.2"}""");
        Mod(game, "user.jar", """{"id":"user","version":"1","depends":{"lib":">=2.0 <3"}}""");

        var report = ModConflictScan.Analyze(game, "Fabric");
        // Six files minus the disabled beta gives five mods.
        Assert.Equal(5, report.ModCount);
        // Three issues with two errors, and warnings sorted first, means the range issue is the
        // warning while the missing dependency and the duplicate are errors.
        Assert.Equal(["版本区间不满足：lib", "缺少必需依赖：beta", "重复的 Mod ID：gamma"],
            report.Issues.Select(issue => issue.Title));
        Assert.Equal(2, report.ErrorCount);
        // Sorted before comparing, because the order of files inside an issue is not asserted.
        Assert.Equal(["gamma-1.jar", "gamma-2.jar"], report.Issues.Single(issue => issue.Title.Contains("gamma")).Files.Order());
        // Interval notation: "[" includes 1.20 and ")" excludes 1.21, so 1.20.1 passes and 1.21
        // fails. "~1.2.0" accepts 1.2.9.
        Assert.True(ModConflictScan.Satisfies("1.20.1", "[1.20,1.21)"));
        Assert.False(ModConflictScan.Satisfies("1.21", "[1.20,1.21)"));
        Assert.True(ModConflictScan.Satisfies("1.2.9", "~1.2.0"));
    }

    // A break counts only when the installed version is in its range, and "1.2" meets
    // ">=1.2.0".
    [Fact]
    public void ConflictScanReportsABreakOnlyInItsRange()
    {
        string game = TestData.NewFolder();
        // iris 1.8.8 is not below 1.8.7, so only the oldlib break (1.0 < 2) is expected. The title
        // uses Sodium's name and oldlib's id, since oldlib declares no name.
        Mod(game, "sodium.jar", """{"id":"sodium","name":"Sodium","version":"0.5.8","breaks":{"iris":"<1.8.7","oldlib":"<2"}}""");
        Mod(game, "iris.jar", """{"id":"iris","version":"1.8.8"}""");
        Mod(game, "oldlib.jar", """{"id":"oldlib","version":"1.0"}""");

        var issue = Assert.Single(ModConflictScan.Analyze(game, "Fabric").Issues);
        Assert.Equal("不兼容声明：Sodium 与 oldlib", issue.Title);
        Assert.True(ModConflictScan.Satisfies("1.2", ">=1.2.0"));
    }

    // An empty mods folder gives the empty verdict without asking Modrinth; an upgrade
    // whose file name leaves mods/ is refused before anything is downloaded.
    [Fact]
    public async Task UpgradeRadarGuardsItsFolder()
    {
        string game = TestData.NewFolder();
        var report = await UpgradeRadar.AnalyzeAsync(game, LoaderKind.Fabric, "1.21.4", CancellationToken.None);
        Assert.Equal("没有找到可扫描的 Mod。", report.Summary);

        var row = new RadarRow("a.jar", "A", "1", RadarStatus.Upgradeable, "2", "",
            new ModrinthDownload("https://cdn.modrinth.com/data/x/a.jar", "../a.jar", ""), "");
        // CanUpgrade is true, yet UpgradeAsync must still reject the name that leaves mods/, and
        // must also reject a row whose Download is null.
        Assert.True(row.CanUpgrade);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpgradeRadar.UpgradeAsync(row, game, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpgradeRadar.UpgradeAsync(row with { Download = null }, game, CancellationToken.None));
    }

    // The phone pack holds mods, config and loose files under .minecraft/, not the worlds.
    [Fact]
    public async Task MobilePackKeepsTheDesktopLayoutWithoutSaves()
    {
        string game = TestData.NewFolder();
        // Of these five files, saves is always excluded and resourcepacks is excluded because
        // includePacks is false, leaving three game files.
        foreach (string file in new[] { "mods/a.jar", "config/a/b.toml", "options.txt", "saves/W/level.dat", "resourcepacks/r.zip" })
            Write(game, file);
        var instance = new GameInstance { Id = Guid.NewGuid(), Name = "测试", Version = "1.20.1", Loader = LoaderKind.Fabric, GameDirectoryOverride = game };
        string zip = Path.Combine(TestData.NewFolder(), "phone.zip");
        var reported = new List<GameProgress>();

        Assert.Equal(zip, await MobileExport.ExportAsync(instance, zip, includePacks: false, reported.Add, CancellationToken.None));
        using (var archive = ZipFile.OpenRead(zip))
        {
            // The three game files come under .minecraft/, followed by the metadata and the import
            // note.
            Assert.Equal([".minecraft/config/a/b.toml", ".minecraft/mods/a.jar", ".minecraft/options.txt", "instance.json", "导入说明.txt"],
                archive.Entries.Select(entry => entry.FullName));
            using var meta = new StreamReader(archive.GetEntry("instance.json")!.Open());
            string json = meta.ReadToEnd();
            // modCount 1 counts a.jar, and javaMajor 17 is expected for game version 1.20.1.
            Assert.Contains("\"modCount\": 1", json);
            Assert.Contains("\"loader\": \"Fabric\"", json);
            Assert.Contains("\"javaMajor\": 17", json);
        }
        // The last progress report is expected to name options.txt, the last of the three packed
        // files, with the values 3 and 5.
        Assert.Equal(new GameProgress("options.txt", 3, 5), reported[^1]);

        // A cancelled export leaves no partial zip behind, and the earlier one stays.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            MobileExport.ExportAsync(instance, zip, true, _ => { }, new CancellationToken(true)));
        // A token cancelled up front must stop the export while it writes to zip + ".tmp". The
        // temporary file is removed and the earlier zip survives.
        Assert.False(File.Exists(zip + ".tmp"));
        Assert.True(File.Exists(zip));
    }
}
