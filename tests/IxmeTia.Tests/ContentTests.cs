/*
 * Tests the launcher's handling of local content by building real jar and zip archives in fresh
 * temporary folders and running mod, pack, datapack, dependency, modpack and translation code
 * against them. Zip writes each archive, and FabricJar wraps it to drop a fabric.mod.json jar into
 * the mods folder. Instance builds a Fabric 1.20.1 instance whose game directory is overridden to
 * the test folder, so the code under test reads and writes there. Each test takes its own folder
 * from TestData.NewFolder, so no two tests share files.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace IxmeTia.Tests;

// Mods, packs, datapacks, Modrinth replies, modpacks, translations.
public class ContentTests
{
    /// <summary>
    /// Writes an archive at path with one text entry per tuple and returns the path, so a call can
    /// be passed straight on; ZipArchiveMode.Create refuses an existing file, so each path can be
    /// zipped only once.
    /// </summary>
    static string Zip(string path, params (string Name, string Text)[] entries)
    {
        // Creates nested parents such as mods or saves/World/datapacks; the callers always pass a
        // path with a directory part, which is why the null-forgiving operator holds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The archive is disposed at the end of the method, and only then is its central directory
        // written, so the file is complete only once Zip returns.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // In Create mode only one entry stream may be open at a time, so each writer is disposed
        // before the next entry is created.
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal and fills only {{...}}; for example,
    /// FabricJar(dir, "a.jar", "alpha") writes mods/a.jar holding
    /// {"id":"alpha","name":"alpha","version":"1.0","depends":{}}, and depends is pasted in as raw
    /// JSON.
    /// </summary>
    static string FabricJar(string dir, string file, string id, string depends = "{}")
        => Zip(Path.Combine(dir, "mods", file), ("fabric.mod.json", $$"""{"id":"{{id}}","name":"{{id}}","version":"1.0","depends":{{depends}}}"""));

    static GameInstance Instance(string dir) => new()
    {
        Id = Guid.NewGuid(), Name = "包", Version = "1.20.1", Loader = LoaderKind.Fabric, LoaderVersion = "0.15.0", GameDirectoryOverride = dir
    };

    [Fact]
    public void ModsAreDisabledMovedOutAndRestored()
    {
        string dir = TestData.NewFolder();
        FabricJar(dir, "a.jar", "alpha");
        FabricJar(dir, "b.jar", "beta");
        var mods = new LocalMods(dir);
        var a = mods.Read(false).Single(mod => mod.Id == "alpha");
        // Disabling renames the jar to a.jar.disabled on disk, yet the record still reports
        // FileName "a.jar".
        mods.SetEnabled(a, false);
        // The earlier record is stale after the rename, so the list is read again.
        a = mods.Read(false).Single(mod => mod.Id == "alpha");
        Assert.Equal(("a.jar", false), (a.FileName, a.Enabled));
        Assert.True(File.Exists(Path.Combine(dir, "mods", "a.jar.disabled")));

        mods.MoveOut(mods.Read(false).Single(mod => mod.Id == "beta"));
        // Read(true) lists only moved-out mods; here it is just beta, marked with the 已移出 state.
        var removed = Assert.Single(mods.Read(true));
        Assert.Equal("已移出", removed.State);
        mods.Restore(removed);
        // After Restore nothing is left in the moved-out list.
        Assert.Empty(mods.Read(true));
        // Restoring keeps the disabled state of a mod moved out while disabled.
        mods.MoveOut(a);
        mods.Restore(mods.Read(true).Single());
        // Both jars are back in the mods folder, listed in file-name order.
        Assert.Equal(["a.jar", "b.jar"], mods.Read(false).Select(mod => mod.FileName));
        Assert.False(mods.Read(false).Single(mod => mod.Id == "alpha").Enabled);
    }

    [Fact]
    public void ModMetadataReadsNonStringFieldAsMissing()
    {
        // The version is the JSON number 1.2, so it comes back as null while name and id still
        // read; the tuple order is name, version, id.
        string jar = Zip(Path.Combine(TestData.NewFolder(), "a.jar"), ("fabric.mod.json", """{"id":"alpha","name":"Alpha","version":1.2}"""));
        Assert.Equal(("Alpha", null, "alpha"), ModMetadata.Read(jar));
    }

    [Fact]
    public void ModMetadataReadsQuiltAndCommentedToml()
    {
        string dir = TestData.NewFolder();
        // Quilt nests the id and version under quilt_loader and the display name under
        // quilt_loader.metadata.
        string quilt = Zip(Path.Combine(dir, "q.jar"), ("quilt.mod.json",
            """{"schema_version":1,"quilt_loader":{"id":"quiltmod","version":"2.0","metadata":{"name":"Quilt Mod"}}}"""));
        Assert.Equal(("Quilt Mod", "2.0", "quiltmod"), ModMetadata.Read(quilt));
        // The dependency reader finds the same Quilt id as the metadata reader.
        Assert.Equal("quiltmod", ModDependencies.ReadDetails(quilt).Id);
        // The template's trailing comments sit outside the quotes.
        string forge = Zip(Path.Combine(dir, "f.jar"), ("META-INF/mods.toml",
            "[[mods]]\nmodId=\"examplemod\" #mandatory\nversion=\"1.0\" #mandatory\ndisplayName=\"Example Mod\" #mandatory\n"));
        Assert.Equal(("Example Mod", "1.0", "examplemod"), ModMetadata.Read(forge));
    }

    [Fact]
    public async Task DependencyCheckFindsMissingAndDuplicateIds()
    {
        string dir = TestData.NewFolder();
        // alpha needs beta (present twice), minecraft and fabricloader (met by the instance) and
        // gamma.
        FabricJar(dir, "a.jar", "alpha", """{"beta":"*","minecraft":"1.20.1","fabricloader":">=0.15","gamma":"*"}""");
        FabricJar(dir, "b.jar", "beta");
        FabricJar(dir, "b2.jar", "beta");
        // A disabled jar provides nothing.
        FabricJar(dir, "g.jar.disabled", "gamma");

        var report = await ModDependencies.CheckAsync(Instance(dir), dir, CancellationToken.None);

        // Only gamma is reported missing: the instance settles minecraft and fabricloader, and
        // beta is present.
        var missing = Assert.Single(report.Missing);
        Assert.Equal(("gamma", "alpha"), (missing.ModId, missing.RequiredBy));
        // beta provided by two jars makes a single duplicate entry, whose files are listed in name
        // order.
        var duplicate = Assert.Single(report.Duplicates);
        Assert.Equal(["b.jar", "b2.jar"], duplicate.Files);
    }

    [Fact]
    public async Task DependencyCheckCountsProvidedIds()
    {
        string dir = TestData.NewFolder();
        // A non-string version is read as missing.
        Zip(Path.Combine(dir, "mods", "fabric-api.jar"), ("fabric.mod.json", """{"id":"fabric-api","version":1.2,"provides":["fabric"]}"""));
        // alpha needs fabric, which no jar has as its id but fabric-api lists under provides, so
        // the report has no issues.
        FabricJar(dir, "a.jar", "alpha", """{"fabric":"*"}""");

        var report = await ModDependencies.CheckAsync(Instance(dir), dir, CancellationToken.None);

        Assert.False(report.HasIssues);
    }

    [Fact]
    public async Task DependencyCheckReadsNeoForgeRequiredType()
    {
        string dir = TestData.NewFolder();
        // The raw string's indentation is stripped up to the closing quotes, so the TOML lines
        // start at column zero.
        Zip(Path.Combine(dir, "mods", "n.jar"), ("META-INF/neoforge.mods.toml", """
            [[mods]]
            modId="needsjei"
            [[dependencies.needsjei]]
            modId="jei"
            type="required"
            [[dependencies.needsjei]]
            modId="emi"
            type="optional"
            """));

        var report = await ModDependencies.CheckAsync(Instance(dir), dir, CancellationToken.None);

        // jei is declared type="required" and is reported; emi is optional and is not.
        Assert.Equal("jei", Assert.Single(report.Missing).ModId);
    }

    [Fact]
    public async Task DependencyCheckReadsTomlValuesWithInlineComments()
    {
        string dir = TestData.NewFolder();
        // The inline comment after the quoted value must not become part of the id, or the jei
        // dependency below would count as missing.
        Zip(Path.Combine(dir, "mods", "j.jar"), ("META-INF/mods.toml", "[[mods]]\nmodId=\"jei\" #mandatory\n"));
        // jei uses the older mandatory=true form and is present; kotlin carries comments after
        // both its id and its type line and is absent.
        Zip(Path.Combine(dir, "mods", "n.jar"), ("META-INF/mods.toml", """
            [[mods]]
            modId="needsjei"
            [[dependencies.needsjei]]
            modId="jei"
            mandatory=true
            [[dependencies.needsjei]]
            modId="kotlin" #mandatory
            type="required" # the NeoForge form
            """));

        var report = await ModDependencies.CheckAsync(Instance(dir), dir, CancellationToken.None);

        // Only kotlin is missing, which shows that both comment forms were read past.
        Assert.Equal("kotlin", Assert.Single(report.Missing).ModId);
    }

    [Fact]
    public async Task ResourcePacksAreEnabledAndMovedInOptions()
    {
        string dir = TestData.NewFolder();
        // pack_format 15 is shown as the label for Minecraft 1.20 to 1.20.1.
        Zip(Path.Combine(dir, "resourcepacks", "z.zip"), ("pack.mcmeta", """{"pack":{"pack_format":15}}"""));
        Directory.CreateDirectory(Path.Combine(dir, "resourcepacks", "Folder"));
        File.WriteAllText(Path.Combine(dir, "options.txt"), "lang:zh_cn\n");
        var packs = new LocalPacks(dir, "resourcepacks");
        var list = packs.Read(false, false);
        Assert.Equal("适配 1.20–1.20.1", list.Single(pack => pack.FileName == "z.zip").PackFormat);

        PackOptions.SetResourcePackEnabled(dir, list.Single(pack => pack.FileName == "z.zip"), true);
        // The list below puts Folder, enabled second, ahead of z.zip, enabled first.
        PackOptions.SetResourcePackEnabled(dir, list.Single(pack => pack.IsFolder), true);
        // The game lists folder packs as file/<name> too.
        Assert.Equal(["file/Folder", "file/z.zip"], PackOptions.ReadResourcePacks(dir));
        // Moving Folder by this call puts it after z.zip.
        PackOptions.MoveResourcePack(dir, "Folder", 1);
        Assert.Equal(["file/z.zip", "file/Folder"], PackOptions.ReadResourcePacks(dir));
        Assert.Contains("lang:zh_cn", File.ReadAllLines(Path.Combine(dir, "options.txt")));
        // Moving a pack that is not in the options list throws rather than adding it.
        Assert.Throws<InvalidOperationException>(() => PackOptions.MoveResourcePack(dir, "other.zip", 1));

        // A zip without pack.mcmeta is no resource pack, but may be a shader pack.
        string shader = Zip(Path.Combine(dir, "in", "bsl.zip"), ("shaders/final.fsh", "x"));
        // With shaders false the import demands pack.mcmeta, so this shader zip is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => packs.ImportAsync(shader, false, CancellationToken.None));
        await new LocalPacks(dir, "shaderpacks").ImportAsync(shader, true, CancellationToken.None);
        Assert.Single(new LocalPacks(dir, "shaderpacks").Read(false, true));
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        // ShaderStatus reads the active pack name from Iris's config file.
        File.WriteAllText(Path.Combine(dir, "config", "iris.properties"), "enableShaders=true\nshaderPack=bsl.zip\n");
        Assert.Equal("bsl.zip", ShaderStatus.Read(dir));
    }

    [Fact]
    public async Task DatapackIsImportedIntoAWorldAndMovedOut()
    {
        string dir = TestData.NewFolder();
        string source = Zip(Path.Combine(dir, "dl", "dp.zip"), ("pack.mcmeta", """{"pack":{"pack_format":48}}"""), ("data/x/a.json", "{}"));
        // The pack folder argument is a relative path, so the same class serves a world's
        // datapacks folder.
        var files = new LocalPacks(dir, Path.Combine("saves", "World", "datapacks"));
        await files.ImportAsync(source, shaders: false, CancellationToken.None);
        // Importing a file whose name already exists throws an IOException instead of overwriting
        // it.
        await Assert.ThrowsAsync<IOException>(() => files.ImportAsync(source, false, CancellationToken.None));
        // The zip is copied into the world's datapacks folder under its own name.
        Assert.True(File.Exists(Path.Combine(dir, "saves", "World", "datapacks", "dp.zip")));

        files.MoveOut(files.Read(false, false).Single());
        // A moved-out pack no longer shows in the normal listing.
        Assert.Empty(files.Read(false, false));
        // Read(true, false) lists the moved-out packs, and Restore brings dp.zip back.
        files.Restore(files.Read(true, false).Single());
        Assert.Equal("dp.zip", files.Read(false, false).Single().FileName);
    }

    [Fact]
    public async Task ModrinthRepliesGiveTheSearchPageAndVersions()
    {
        // ReadAsync parses an HttpContent body into the given type; snake_case JSON names such as
        // total_hits and icon_url fill the matching properties.
        var search = await JsonHttp.ReadAsync<ModrinthSearch>(new StringContent("""
            {"hits":[{"project_id":"AANobbMI","slug":"sodium","title":"Sodium","description":"快","downloads":9,"icon_url":"https://cdn.modrinth.com/i.png","project_type":"mod"}],
             "offset":24,"limit":24,"total_hits":25}
            """), CancellationToken.None);
        var hit = Assert.Single(search!.Hits);
        Assert.Equal((25, "AANobbMI", "Sodium", "https://cdn.modrinth.com/i.png"), (search.TotalHits, hit.ProjectId, hit.Title, hit.IconUrl));

        var versions = await JsonHttp.ReadAsync<ModrinthVersion[]>(new StringContent("""
            [{"id":"v1","name":"Sodium 0.5","version_number":"0.5.3","project_id":"AANobbMI","date_published":"2024-01-02T00:00:00Z",
              "files":[{"primary":true,"url":"https://cdn.modrinth.com/s.jar","filename":"s.jar","size":5,"hashes":{"sha1":"ab","sha512":"cd"}}],
              "dependencies":[{"project_id":"P1","version_id":null,"dependency_type":"required"}]}]
            """), CancellationToken.None);
        var version = Assert.Single(versions!);
        // Version, file and dependency fields all map from their snake_case keys, including the
        // nested hashes object.
        Assert.Equal(("0.5.3", "s.jar", "ab", "required"), (version.VersionNumber, version.Files[0].Filename, version.Files[0].Hashes.Sha1, version.Dependencies[0].DependencyType));
        // A body that is not JSON surfaces as InvalidDataException rather than a JSON exception.
        await Assert.ThrowsAsync<InvalidDataException>(() => JsonHttp.ReadAsync<ModrinthSearch>(new StringContent("<html>"), CancellationToken.None));
    }

    [Fact]
    public async Task ModpacksAreExportedDetectedAndReadInThreeFormats()
    {
        string dir = TestData.NewFolder();
        var instance = Instance(dir);
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        File.WriteAllText(Path.Combine(dir, "config", "a.txt"), "x");
        File.WriteAllText(Path.Combine(dir, "options.txt"), "lang:zh_cn");

        // No jars, so the .mrpack export asks Modrinth nothing.
        var mrpack = await ModpackExport.ExportAsync(instance, Path.Combine(dir, "p.mrpack"), ModpackExportFormat.Mrpack, _ => { }, CancellationToken.None);
        Assert.Empty(mrpack.Warnings);
        Assert.Equal(ModpackFormat.Mrpack, ModpackImport.DetectFormat(mrpack.Path));
        // The .mrpack manifest keeps the instance name and records the game version under the
        // minecraft dependency key.
        var manifest = ModpackImport.ReadManifest(mrpack.Path);
        Assert.Equal(("包", "1.20.1"), (manifest.Name, manifest.Dependencies["minecraft"]));
        // The loader kind and version are recovered from the same dependency map.
        Assert.Equal((LoaderKind.Fabric, "0.15.0"), ModpackImport.ParseLoader(manifest.Dependencies));

        // A jar is added only now, after the .mrpack export, so the later exports run with a mod
        // present.
        FabricJar(dir, "a.jar", "alpha");
        var curse = await ModpackExport.ExportAsync(instance, Path.Combine(dir, "c.zip"), ModpackExportFormat.CurseForge, _ => { }, CancellationToken.None);
        Assert.Equal(ModpackFormat.CurseForge, ModpackImport.DetectFormat(curse.Path));
        var cf = CurseForgeImport.ReadManifest(curse.Path);
        Assert.Equal(("包", "1.20.1", LoaderKind.Fabric, "0.15.0"), (cf.Name, cf.Version, cf.Loader, cf.LoaderVersion));

        var mmc = await ModpackExport.ExportAsync(instance, Path.Combine(dir, "m.zip"), ModpackExportFormat.MultiMc, _ => { }, CancellationToken.None);
        Assert.Equal(ModpackFormat.MultiMc, ModpackImport.DetectFormat(mmc.Path));
        var pack = MultiMcImport.ReadPack(mmc.Path);
        Assert.Equal(("包", "1.20.1", LoaderKind.Fabric, "0.15.0"), (pack.Name, pack.Version, pack.Loader, pack.LoaderVersion));

        // MultiMC's own exports keep everything in a folder named after the instance.
        string nested = Zip(Path.Combine(dir, "n.zip"), ("Pack/instance.cfg", "name=嵌套\n"),
            ("Pack/mmc-pack.json", """{"components":[{"uid":"net.minecraft","version":"1.12.2"},{"uid":"net.minecraftforge","version":"14.23.5"}]}"""));
        Assert.Equal(ModpackFormat.MultiMc, ModpackImport.DetectFormat(nested));
        // The name comes from instance.cfg, and the net.minecraftforge component maps to the Forge
        // loader.
        Assert.Equal(("嵌套", LoaderKind.Forge), (MultiMcImport.ReadPack(nested).Name, MultiMcImport.ReadPack(nested).Loader));
        // A zip with no known manifest is rejected instead of being guessed at.
        Assert.Throws<InvalidDataException>(() => ModpackImport.DetectFormat(Zip(Path.Combine(dir, "x.zip"), ("readme.txt", ""))));
    }

    [Fact]
    public async Task ModpackUpdateSkipsUnchangedFilesWritesOverridesAndKeepsExtraMods()
    {
        string dir = TestData.NewFolder();
        string kept = FabricJar(dir, "kept.jar", "kept");
        FabricJar(dir, "extra.jar", "extra");
        // The lowercase hex SHA-1 of the jar on disk goes into the index, so the update sees
        // kept.jar as unchanged and skips it.
        string sha1 = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(kept)));
        // server.jar is marked unsupported on the client and lists no downloads, so it is neither
        // fetched nor counted as downloaded.
        string index = $$"""
            {"formatVersion":1,"game":"minecraft","versionId":"2.0","name":"包","dependencies":{"minecraft":"1.20.1"},
             "files":[{"path":"mods/kept.jar","hashes":{"sha1":"{{sha1}}"},"downloads":["https://cdn.modrinth.com/k.jar"],"fileSize":1},
                      {"path":"mods/server.jar","hashes":{"sha1":"00"},"env":{"client":"unsupported","server":"required"},"downloads":[]}]}
            """;
        string pack = Zip(Path.Combine(dir, "new.mrpack"), ("modrinth.index.json", index), ("overrides/config/a.txt", "new"));
        var progress = new List<GameProgress>();

        // progress.Add collects every progress report for the check below.
        var result = await ModpackImport.UpdateAsync(pack, Instance(dir), progress.Add, CancellationToken.None);

        // That gives one skipped file, no downloads and one override, config/a.txt.
        Assert.Equal((1, 0, 1), (result.Skipped, result.Downloaded, result.Overrides));
        // extra.jar is installed but absent from the index, so it is reported in NotInPack.
        Assert.Equal(["extra.jar"], result.NotInPack);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "config", "a.txt")));
        Assert.Equal(2, progress.Last().Total);
        // A path that leaves the game directory is refused.
        string evil = Zip(Path.Combine(dir, "evil.mrpack"), ("modrinth.index.json", """{"name":"e","versionId":"1","dependencies":{},"files":[]}"""), ("overrides/../../x.txt", "x"));
        // The override path climbs two levels above the game folder, so the update throws
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => ModpackImport.UpdateAsync(evil, Instance(dir), _ => { }, CancellationToken.None));
    }

    [Fact]
    public async Task ModpackUpdateNamesTheFileItCannotDownload()
    {
        string dir = TestData.NewFolder();
        // The only file has no hashes and points to an outside URL.
        string pack = Zip(Path.Combine(dir, "p.mrpack"), ("modrinth.index.json",
            """{"name":"e","versionId":"1","dependencies":{},"files":[{"path":"mods/lost.jar","downloads":["https://evil.example/x"]}]}"""));
        // The failure to fetch it surfaces as an InvalidDataException.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ModpackImport.UpdateAsync(pack, Instance(dir), _ => { }, CancellationToken.None));
        // The status bar shows the innermost message.
        Assert.Contains("mods/lost.jar", error.GetBaseException().Message);
    }

    [Fact]
    public void TranslationPackIsInstalledAnalyzedAndRemoved()
    {
        string dir = TestData.NewFolder();
        FabricJar(dir, "a.jar", "alpha");
        FabricJar(dir, "b.jar", "beta");
        // The archive holds a zh_cn.json only under the alpha namespace.
        string source = Zip(Path.Combine(dir, "dl", "Minecraft-Mod-Language-Package.zip"),
            ("pack.mcmeta", "{}"), ("assets/alpha/lang/zh_cn.json", "{}"));

        var pack = I18nManager.Install(dir, source);
        Assert.True(pack.Enabled);
        // The folder has no options.txt, so installing writes a list of vanilla followed by the
        // new pack.
        Assert.Equal(["vanilla", "file/Minecraft-Mod-Language-Package.zip"], PackOptions.ReadResourcePacks(dir));
        Assert.Equal(pack.FileName, I18nManager.FindInstalled(dir));
        var analysis = I18nManager.Analyze(dir, pack.Path);
        // Of two installed mods, alpha is covered by assets/alpha/lang, which leaves b.jar
        // uncovered.
        Assert.Equal((2, 1, "b.jar"), (analysis.Total, analysis.Covered, analysis.Uncovered.Single()));

        I18nManager.Remove(dir, pack.FileName);
        Assert.Null(I18nManager.FindInstalled(dir));
        // Removing the pack also takes it out of the options list and leaves vanilla.
        Assert.Equal(["vanilla"], PackOptions.ReadResourcePacks(dir));
        // A zip without any zh_cn.json is refused before it reaches resourcepacks.
        Assert.Throws<InvalidDataException>(() => I18nManager.Install(dir, Zip(Path.Combine(dir, "dl", "x.zip"), ("pack.mcmeta", "{}"))));
    }
}
