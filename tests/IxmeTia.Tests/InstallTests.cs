/*
 * Builds small game folders on disk, with real SHA-1 hashes and sizes, then runs version lookup,
 * install verification, launch-command building, modpack import, migration and preflight checks
 * against them. Put writes each file and returns the download descriptor that a version JSON
 * expects, so any check that rehashes the file finds it already in place. LayOutVanilla combines
 * several Put calls into a complete version, and WriteVersion saves any JSON as
 * versions/<id>/<id>.json. Each test takes its own folder from TestData.NewFolder, so no state
 * carries over between tests. The launch tests only inspect the StartInfo of the process they get
 * back.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CmlLib.Core.Auth;

namespace IxmeTia.Tests;

// Versions, install, launch, migration and preflight, on files laid out
// here so that nothing is downloaded.
public class InstallTests
{
    /// <summary>
    /// Main class of the laid-out vanilla version; launch tests find it in the argument list to
    /// split JVM options (before it) from game arguments (after it).
    /// </summary>
    private const string Main = "net.minecraft.client.main.Main";

    /// <summary>
    /// Writes data to path, creating parent folders, and returns a descriptor whose sha1 is the
    /// lowercase hex SHA-1 of exactly those bytes and whose size is their length, e.g. 3 for the
    /// client jar [1, 2, 3]; a check comparing descriptor and file therefore sees a match, and the
    /// .invalid host is a reserved name that never resolves.
    /// </summary>
    private static JsonObject Put(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return new JsonObject { ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(data)), ["size"] = data.Length, ["url"] = "https://example.invalid/" + Path.GetFileName(path) };
    }

    // A complete vanilla version: JSON, client jar, one library and an empty asset index.
    private static JsonObject LayOutVanilla(string root, string id, JsonObject? extra = null)
    {
        // Put adds no path key, so the relative, forward-slash path under libraries is set here to
        // match where the jar was written.
        var library = Put(Path.Combine(root, "libraries", "com", "example", "lib", "1.0", "lib-1.0.jar"), [4, 5]);
        library["path"] = "com/example/lib/1.0/lib-1.0.jar";
        // The asset index lists no objects, and its id 5 matches the file name 5.json.
        var index = Put(Path.Combine(root, "assets", "indexes", "5.json"), """{"objects":{}}"""u8.ToArray());
        index["id"] = "5";
        var json = new JsonObject
        {
            ["id"] = id,
            ["type"] = "release",
            ["mainClass"] = Main,
            ["downloads"] = new JsonObject { ["client"] = Put(Path.Combine(root, "versions", id, id + ".jar"), [1, 2, 3]) },
            ["assetIndex"] = index,
            ["libraries"] = new JsonArray(new JsonObject { ["name"] = "com.example:lib:1.0", ["downloads"] = new JsonObject { ["artifact"] = library } }),
        };
        // Keys in extra replace top-level keys of the default JSON, letting a test swap libraries
        // or add arguments; each value is deep-cloned because a JsonNode can have only one parent,
        // and a null value is written as JSON null.
        foreach (var (key, value) in extra ?? [])
            json[key] = value?.DeepClone();
        WriteVersion(root, id, json);
        return json;
    }

    /// <summary>
    /// Saves a version JSON where the launcher reads it; no jar is written, which is how the
    /// inherited versions in these tests are laid out.
    /// </summary>
    private static void WriteVersion(string root, string id, JsonObject json)
    {
        Directory.CreateDirectory(Path.Combine(root, "versions", id));
        File.WriteAllText(Path.Combine(root, "versions", id, id + ".json"), json.ToJsonString());
    }

    /// <summary>
    /// An instance of game version 1.20.1 whose game directory is root, so versions and libraries
    /// are read from the laid-out tree; an empty installed means no version recorded, and each call
    /// gets a fresh Id.
    /// </summary>
    private static GameInstance Instance(string root, string installed = "", LoaderKind loader = LoaderKind.None)
        => new() { Id = Guid.NewGuid(), Name = "测试", Version = "1.20.1", Loader = loader, InstalledVersion = installed, GameDirectoryOverride = root };

    /// <summary>
    /// Wraps value in a rule that allows it only when the named launch feature is on, the form
    /// version JSON uses for optional arguments such as demo mode or a custom resolution.
    /// </summary>
    private static JsonObject When(string feature, JsonNode value)
        => new() { ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["features"] = new JsonObject { [feature] = true } }), ["value"] = value };

    [Fact]
    public async Task VersionListCacheAndLoaderQueriesForRejectedInput()
    {
        // A version string that could leave its folder, or a loader without builds, gives no list and no request.
        Assert.Empty(await LoaderCatalog.LoadAsync(LoaderKind.Fabric, "1.20/../x", CancellationToken.None));
        // Vanilla has no loader builds, so its query returns an empty list too.
        Assert.Empty(await LoaderCatalog.LoadAsync(LoaderKind.Vanilla, "1.20.1", CancellationToken.None));
        string path = Path.Combine(TestData.NewFolder(), "versions.json");
        // The round trip shows which fields persist: InstanceCount 2 is written but reads back as
        // 0, while the type and Java labels follow from the type and id, snapshot 24w14a giving
        // Java 21.
        LauncherData.Write(path, new VersionCatalog([new GameVersion("24w14a", "snapshot", DateTimeOffset.UnixEpoch) { InstanceCount = 2 }]));
        var read = LauncherData.Read<VersionCatalog>(path)!.Versions.Single();
        Assert.Equal(("24w14a", "快照", "Java 21", 0), (read.Id, read.TypeLabel, read.JavaLabel, read.InstanceCount));
    }

    /// <summary>
    /// Cases pin the edges of the mapping: 1.17.1 needs 16, 1.18 pre-releases move to 17, 1.20.5
    /// pre-releases to 21, weekly snapshots switch at their own ids (24w13a still 17, 24w14a 21),
    /// and old beta ids get 8.
    /// </summary>
    [Theory]
    [InlineData("b1.7.3", 8)]
    [InlineData("1.12.2", 8)]
    [InlineData("1.17.1", 16)]
    [InlineData("1.18 Pre-release 1", 17)]
    [InlineData("1.20.4", 17)]
    [InlineData("1.20.5-pre1", 21)]
    [InlineData("21w19a", 16)]
    [InlineData("24w13a", 17)]
    [InlineData("24w14a", 21)]
    public void RequiredJavaFollowsTheGameVersion(string version, int major)
        => Assert.Equal(major, JavaRuntimeDetector.RequiredJavaMajor(version));

    [Fact]
    public async Task InstallVerifiesLaidOutFilesAndKeepsAMigratedVersion()
    {
        string root = TestData.NewFolder();
        LayOutVanilla(root, "1.20.1");
        var fresh = Instance(root);
        // InstallAsync returns the version id it settled on; every laid-out file already matches
        // its hash and size.
        Assert.Equal("1.20.1", await GameService.InstallAsync(fresh, _ => { }, CancellationToken.None, ""));
        // The returned id is set on a copy of the instance, as a caller would store it, and that
        // copy counts as installed.
        Assert.True((fresh with { InstalledVersion = "1.20.1" }).IsInstalled);

        // A version brought from another launcher has no loader build recorded: it is verified under its own id.
        WriteVersion(root, "1.20.1-forge", new JsonObject { ["id"] = "1.20.1-forge", ["inheritsFrom"] = "1.20.1", ["mainClass"] = "cpw.mods.Boot" });
        // The child JSON names only its parent and main class, so the install has to reach 1.20.1
        // through inheritsFrom.
        var migrated = Instance(root, "1.20.1-forge", LoaderKind.Forge);
        Assert.Equal("1.20.1-forge", await GameService.InstallAsync(migrated, _ => { }, CancellationToken.None, ""));
        // Verifying the child leaves a jar in the child's own folder, which the laid-out files did
        // not contain.
        Assert.True(File.Exists(Path.Combine(root, "versions", "1.20.1-forge", "1.20.1-forge.jar")));
    }

    [Fact]
    public async Task LaunchBuildsTheJavaCommandFromTheVersionTemplates()
    {
        string root = TestData.NewFolder();
        string game = Path.Combine(root, "game");
        // Argument templates mix plain strings with feature-gated entries; a gated value may be
        // one string or an array expanded in place.
        LayOutVanilla(root, "1.20.1", new JsonObject
        {
            ["arguments"] = new JsonObject
            {
                ["game"] = new JsonArray("--username", "${auth_player_name}", "--uuid", "${auth_uuid}", "--gameDir", "${game_directory}",
                    When("is_demo_user", "--demo"),
                    When("has_custom_resolution", new JsonArray("--width", "${resolution_width}", "--height", "${resolution_height}")),
                    When("is_quick_play_multiplayer", new JsonArray("--quickPlayMultiplayer", "${quickPlayMultiplayer}"))),
                ["jvm"] = new JsonArray("-Djava.library.path=${natives_directory}", "-cp", "${classpath}"),
            }
        });
        // Demo account, 3072 MB custom memory and a 1600x900 custom window are meant to switch on
        // is_demo_user and has_custom_resolution and add -Xmx3072M; the extra JVM string holds a
        // quoted value containing a space.
        var settings = new LaunchSettings
        {
            Account = AccountMode.Demo, MemoryMode = GameMemoryMode.Custom, MemoryMb = 3072,
            WindowMode = GameWindowMode.Custom, Width = 1600, Height = 900, JvmArguments = "-Dmark=\"a b\" -XX:+UseZGC"
        };
        var session = MSession.CreateOfflineSession("Steve");
        // Besides the working directory and Java path, the call gets extra JVM options that must
        // come before the main class, and a server address that this version, having
        // is_quick_play_multiplayer, receives as --quickPlayMultiplayer.
        using var process = await GameService.BuildGameAsync(Instance(root, "1.20.1"), session, settings, game, "/opt/jdk/bin/java",
            CancellationToken.None, "", ["-javaagent:authlib.jar=https://auth.example"], "play.example.com:25565");

        var args = process.StartInfo.ArgumentList;
        Assert.Equal(("/opt/jdk/bin/java", Path.GetFullPath(game)), (process.StartInfo.FileName, process.StartInfo.WorkingDirectory));
        string classpath = args[args.IndexOf("-cp") + 1];
        // The classpath lists libraries first and the client jar last, joined with the platform
        // path separator.
        Assert.Equal([Path.Combine(root, "libraries", "com", "example", "lib", "1.0", "lib-1.0.jar"), Path.Combine(root, "versions", "1.20.1", "1.20.1.jar")],
            classpath.Split(Path.PathSeparator));
        int main = args.IndexOf(Main);
        // Each option has to appear before the main class; -Dmark="a b" arrives as a single
        // argument with its quotes removed, so the JVM string is split only on unquoted spaces.
        Assert.True(new[] { "-javaagent:authlib.jar=https://auth.example", "-Xmx3072M", "-Dmark=a b" }.All(option => args.IndexOf(option) is >= 0 and var at && at < main));
        // A collector chosen by hand replaces the default G1 options.
        Assert.DoesNotContain("-XX:+UseG1GC", args);
        // Everything after the main class is the game argument list in template order, with
        // placeholders filled and every gated entry kept because its feature is on.
        Assert.Equal(["--username", "Steve", "--uuid", session.UUID!, "--gameDir", Path.GetFullPath(game), "--demo",
            "--width", "1600", "--height", "900", "--quickPlayMultiplayer", "play.example.com:25565"], args.Skip(main + 1));
    }

    [Fact]
    public async Task LaunchOfAnOldInheritedVersionUsesItsArgumentStringAndNatives()
    {
        string root = TestData.NewFolder();
        // Builds the natives jar in memory: one native library and a META-INF entry that the
        // extract rule excludes.
        using (var native = new MemoryStream())
        {
            // The archive is disposed before native.ToArray so its central directory gets written;
            // leaveOpen keeps the stream readable afterwards.
            using (var zip = new ZipArchive(native, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry("liblwjgl.so").Open().Dispose();
                zip.CreateEntry("META-INF/MANIFEST.MF").Open().Dispose();
            }
            var classifier = Put(Path.Combine(root, "libraries", "org", "lwjgl", "platform", "2.9", "platform-2.9-natives.jar"), native.ToArray());
            classifier["path"] = "org/lwjgl/platform/2.9/platform-2.9-natives.jar";
            // The old-style version has a single minecraftArguments string and replaces the
            // default library with the natives one, whose classifier is chosen by the OS key.
            LayOutVanilla(root, "1.7.10", new JsonObject
            {
                ["minecraftArguments"] = "--username ${auth_player_name} --version ${version_name}",
                ["libraries"] = new JsonArray(new JsonObject
                {
                    ["name"] = "org.lwjgl:platform:2.9",
                    ["natives"] = new JsonObject { ["linux"] = "natives", ["windows"] = "natives", ["osx"] = "natives" },
                    ["extract"] = new JsonObject { ["exclude"] = new JsonArray("META-INF/") },
                    ["downloads"] = new JsonObject { ["classifiers"] = new JsonObject { ["natives"] = classifier } },
                }),
            });
        }
        // The child's forge library has no downloads block, only a name, a maven url and a size
        // that matches this file, laid out at the maven-style path for that name.
        var forge = Put(Path.Combine(root, "libraries", "net", "minecraftforge", "forge", "10.13", "forge-10.13.jar"), [9]);
        // jar points the child at the parent's client jar, so no 1.7.10-Forge jar is laid out.
        WriteVersion(root, "1.7.10-Forge", new JsonObject
        {
            ["id"] = "1.7.10-Forge", ["inheritsFrom"] = "1.7.10", ["jar"] = "1.7.10", ["mainClass"] = "net.minecraft.launchwrapper.Launch",
            ["minecraftArguments"] = "--username ${auth_player_name} --tweakClass cpw.mods.fml.common.launcher.FMLTweaker",
            ["libraries"] = new JsonArray(new JsonObject { ["name"] = "net.minecraftforge:forge:10.13", ["url"] = "https://maven.example/", ["size"] = forge["size"]!.DeepClone() }),
        });

        using var process = await GameService.BuildGameAsync(Instance(root, "1.7.10-Forge"), MSession.CreateOfflineSession("Alex"), new LaunchSettings(),
            root, "java", CancellationToken.None, "", [], "mc.example.com:25566");

        var args = process.StartInfo.ArgumentList;
        // Natives are extracted into the child version's folder, not the parent's.
        string natives = Path.Combine(root, "versions", "1.7.10-Forge", "natives");
        Assert.Contains("-Djava.library.path=" + natives, args);
        Assert.True(File.Exists(Path.Combine(natives, "liblwjgl.so")));
        // The exclude prefix META-INF/ keeps that folder out of the extracted natives.
        Assert.False(Directory.Exists(Path.Combine(natives, "META-INF")));
        // The classpath ends with the parent jar named by jar.
        Assert.EndsWith(Path.Combine("versions", "1.7.10", "1.7.10.jar"), args[args.IndexOf("-cp") + 1]);
        // Default LaunchSettings keep the G1 collector options.
        Assert.Contains("-XX:+UseG1GC", args);
        // The child's argument string replaces the parent's; without quick play the server is given as --server and --port.
        Assert.Equal(["--username", "Alex", "--tweakClass", "cpw.mods.fml.common.launcher.FMLTweaker", "--server", "mc.example.com", "--port", "25566"],
            args.Skip(args.IndexOf("net.minecraft.launchwrapper.Launch") + 1));
    }

    [Fact]
    public async Task ModpackFilesAndOverridesLandInTheInstanceAndStayInside()
    {
        string root = TestData.NewFolder();
        LayOutVanilla(root, "1.20.1");
        var instance = Instance(root);
        byte[] mod = [7, 7];
        // A mod already in place whose bytes match the hash the pack gives for it.
        Put(Path.Combine(root, "mods", "present.jar"), mod);
        string pack = Path.Combine(TestData.NewFolder(), "pack.mrpack");
        var index = new JsonObject
        {
            ["files"] = new JsonArray(
                // Already there with the right SHA-1, and server-only: neither is downloaded.
                new JsonObject { ["path"] = "mods/present.jar", ["hashes"] = new JsonObject { ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(mod)) }, ["downloads"] = new JsonArray("https://cdn.example/present.jar") },
                new JsonObject { ["path"] = "mods/server.jar", ["env"] = new JsonObject { ["client"] = "unsupported" }, ["downloads"] = new JsonArray("https://cdn.example/server.jar") })
        };
        // The pack holds the index plus an overrides folder whose contents land in the game
        // directory at the same relative paths.
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("modrinth.index.json").Open())) writer.Write(index.ToJsonString());
            using (var writer = new StreamWriter(zip.CreateEntry("overrides/config/a.toml").Open())) writer.Write("x=1");
        }
        Assert.Equal("1.20.1", await GameService.InstallModpackAsync(instance, pack, "", "", CancellationToken.None));
        Assert.Equal("x=1", File.ReadAllText(Path.Combine(root, "config", "a.toml")));
        // The entry marked unsupported on the client is skipped entirely.
        Assert.False(File.Exists(Path.Combine(root, "mods", "server.jar")));

        // MultiMC: the instance's .minecraft folder; a path leaving the instance is refused.
        string multiMc = Path.Combine(TestData.NewFolder(), "mmc.zip");
        // This archive has no pack index, only instance.cfg and a .minecraft folder under a
        // top-level folder.
        using (var zip = ZipFile.Open(multiMc, ZipArchiveMode.Create))
        {
            zip.CreateEntry("Pack/instance.cfg").Open().Dispose();
            using (var writer = new StreamWriter(zip.CreateEntry("Pack/.minecraft/options.txt").Open())) writer.Write("fov:1");
            // This entry climbs three levels above .minecraft and would land outside the instance.
            zip.CreateEntry("Pack/.minecraft/../../../escaped.txt").Open().Dispose();
        }
        // The whole import throws InvalidDataException, yet nothing is written outside root, and
        // options.txt, which comes before the bad entry in the archive, is still in place.
        await Assert.ThrowsAsync<InvalidDataException>(() => GameService.InstallModpackAsync(instance, multiMc, "", "", CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(root, "..", "escaped.txt")));
        Assert.Equal("fov:1", File.ReadAllText(Path.Combine(root, "options.txt")));
    }

    [Fact]
    public async Task MigrationCopiesAnotherLaunchersVersionAndGameData()
    {
        // The source looks like another launcher's .minecraft: two versions, a loader library, two
        // mods, a world and options, each file holding {}.
        string source = Path.Combine(TestData.NewFolder(), ".minecraft");
        foreach (var file in new[] { "versions/1.20.1-forge/1.20.1-forge.json", "versions/other/other.json",
            "libraries/net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-client.jar", "mods/a.jar", "mods/b.jar", "saves/World/level.dat", "options.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, file))!);
            File.WriteAllText(Path.Combine(source, file), "{}");
        }
        string target = TestData.NewFolder();
        // A file that cannot be copied is not counted as copied.
        Directory.CreateDirectory(Path.Combine(target, "mods", "b.jar"));
        var reports = new List<string>();
        // The call gets the version id to bring across, a false flag, and reports.Add, which
        // collects each progress line.
        await MigrationCopier.CopyInstanceAsync(source, target, "1.20.1-forge", false, reports.Add, CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(target, "saves", "World", "level.dat")) && File.Exists(Path.Combine(target, "mods", "a.jar")) && File.Exists(Path.Combine(target, "options.txt")));
        // The installer's output has no download address, so the libraries come along.
        Assert.True(File.Exists(Path.Combine(target, "libraries", "net", "minecraftforge", "forge", "1.20.1-47.2.0", "forge-1.20.1-47.2.0-client.jar")));
        // Only the named version is copied; other versions stay behind.
        Assert.False(Directory.Exists(Path.Combine(target, "versions", "other")));
        // The final report counts five copied files (the version JSON, the library, a.jar,
        // level.dat, options.txt) and one failure, b.jar.
        Assert.Equal("已复制 5 个文件，1 个文件被占用或无权访问，未能复制", reports[^1]);
        // With its version JSON now in target, the Forge instance counts as installed there.
        Assert.True(Instance(target, "1.20.1-forge", LoaderKind.Forge).IsInstalled);
    }

    [Fact]
    public void PreflightFlagsMissingInstallAndAJavaTooOld()
    {
        string root = TestData.NewFolder();
        // No Java path is given and both numeric arguments are 4096; an instance with nothing
        // recorded as installed gets a warning as its first item, not an error.
        var fresh = PreflightCheck.Run(Instance(root), root, "", 4096, 4096);
        Assert.Equal(("游戏文件", PreflightLevel.Warning), (fresh[0].Title, fresh[0].Level));
        Assert.Contains("尚未安装", fresh[0].Detail);

        var missing = PreflightCheck.Run(Instance(root, "1.20.1"), root, "", 4096, 4096);
        // Once an installed version is recorded but its files are absent, the first item becomes
        // an error whose fix is a reinstall.
        Assert.Equal((PreflightLevel.Error, PreflightFix.Reinstall), (missing[0].Level, missing[0].Fix));

        // A stand-in "java" (a shell script) that answers -version as a 64-bit Java 8 would.
        if (OperatingSystem.IsWindows())
            return;
        string java = Path.Combine(root, "java");
        // The script prints its banner to stderr, where java -version writes it.
        File.WriteAllText(java, "#!/bin/sh\necho 'openjdk version \"1.8.0_392\"' >&2\necho 'OpenJDK 64-Bit Server VM (build 25.392-b08, mixed mode)' >&2\n");
        // The script must be executable for the check to run it.
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var items = PreflightCheck.Run(Instance(root, "1.20.1"), root, java, 4096, 4096);
        // The runtime item is Ok, with major version and bitness parsed from the banner, 1.8.0_392
        // giving Java 8.
        Assert.Contains(items, item => item.Title == "Java 运行时" && item.Level == PreflightLevel.Ok && item.Detail.StartsWith("Java 8（64 位）"));
        var version = Assert.Single(items, item => item.Title == "Java 版本");
        // A separate item compares this runtime with the game's requirement: 1.20.1 needs 17, so
        // Java 8 is an error that points to the Java settings.
        Assert.Equal((PreflightLevel.Error, PreflightFix.JavaSettings), (version.Level, version.Fix));
        Assert.Contains("Java 17+", version.Detail);
    }

    [Fact]
    public void ServerAddressesAreHostAndOptionalPort()
    {
        // Accepted: a host name, IPv4 with a port, bracketed IPv6 with a port, and port 1.
        Assert.All(new[] { "play.example.com", "192.168.1.10:25565", "[::1]:25565", "localhost:1" }, address => Assert.True(GameService.IsValidServerAddress(address), address));
        // Rejected: empty, an empty port, port 0, port 65536 beyond 65535, a space, unbracketed
        // IPv6, a $ in the host, an unclosed bracket, and two ports.
        Assert.All(new[] { "", "host:", "host:0", "host:65536", "a b", "::1", "ho$t", "[::1", "host:25565:1" }, address => Assert.False(GameService.IsValidServerAddress(address), address));
    }
}
