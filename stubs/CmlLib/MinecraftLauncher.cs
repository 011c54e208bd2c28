// Stands in for CmlLib.Core's MinecraftLauncher: reads Mojang's version manifest, installs a
// version's files into a game folder (versions, libraries, assets, Java runtime) and builds the
// java process that starts it from the version's argument templates.
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core;

/// <summary>One entry of Mojang's version manifest.</summary>
public sealed record VersionMetadata(string Id, string Type, DateTimeOffset ReleaseTime);

public class MinecraftLauncher
{
    public const string VersionManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    private const string AssetsUrl = "https://resources.download.minecraft.net/";
    private const string JavaRuntimesUrl = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
    private static readonly HttpClient SharedHttp = new();
    private JsonArray? _manifest;

    public MinecraftLauncher(string path, HttpClient? httpClient = null)
    {
        BasePath = Path.GetFullPath(path);
        HttpClient = httpClient ?? SharedHttp;
    }

    public string BasePath { get; }
    public HttpClient HttpClient { get; }
    public string LibraryDirectory => Path.Combine(BasePath, "libraries");
    public string AssetsDirectory => Path.Combine(BasePath, "assets");
    public string GetVersionJsonPath(string id) => Path.Combine(BasePath, "versions", id, id + ".json");
    public string GetVersionJarPath(string id) => Path.Combine(BasePath, "versions", id, id + ".jar");
    public string GetLibraryPath(LibraryFile library) => Path.Combine(LibraryDirectory, library.Path);

    public async Task<IReadOnlyList<VersionMetadata>> GetAllVersionsAsync(CancellationToken cancellationToken = default)
        => [.. (await ManifestAsync(cancellationToken)).OfType<JsonObject>().Select(version => new VersionMetadata(
            Json.Str(version, "id") ?? "", Json.Str(version, "type") ?? "release",
            DateTimeOffset.TryParse(Json.Str(version, "releaseTime"), out var released) ? released : default))];

    private async Task<JsonArray> ManifestAsync(CancellationToken cancellationToken)
        => _manifest ??= (await Json.GetAsync(HttpClient, VersionManifestUrl, cancellationToken))["versions"] as JsonArray
            ?? throw new InvalidDataException("Mojang 版本清单缺少 versions。");

    /// <summary>Reads a version and the versions it inherits from; a JSON not on disk yet is fetched through the manifest.</summary>
    public async Task<MinecraftVersion> GetVersionAsync(string id, CancellationToken cancellationToken = default)
    {
        var chain = new List<JsonObject>();
        var seen = new HashSet<string>();
        for (string? next = id; next is not null; next = Json.Str(chain[^1], "inheritsFrom"))
        {
            if (!seen.Add(next) || seen.Count > 8)
                throw new InvalidDataException($"版本 {id} 的继承关系有误（inheritsFrom 成环或过深）。");
            string path = GetVersionJsonPath(next);
            if (!File.Exists(path))
            {
                var entry = (await ManifestAsync(cancellationToken)).OfType<JsonObject>().FirstOrDefault(version => Json.Str(version, "id") == next)
                    ?? throw new InvalidDataException($"Mojang 版本清单中没有 {next}。");
                await Downloader.FetchAsync(HttpClient, new DownloadFile(path, Json.Str(entry, "url") ?? "", Json.Str(entry, "sha1"), 0), cancellationToken);
            }
            var json = Json.ReadFile(path);
            // The folder name is the version's id, even where another launcher renamed the folder only.
            json["id"] = next;
            chain.Add(json);
        }
        return new MinecraftVersion(id, chain);
    }

    /// <summary>
    /// Makes sure every file of the version is present: client jar, libraries, logging config,
    /// asset index and objects. Present files are kept when their size matches, and with
    /// verifyHashes only when their SHA-1 matches as well.
    /// </summary>
    public async Task<MinecraftVersion> InstallAsync(string id, Action<InstallProgress>? progress, bool verifyHashes, CancellationToken cancellationToken = default)
    {
        var version = await GetVersionAsync(id, cancellationToken);
        var files = new List<DownloadFile>();
        if (version.ClientDownload is { } client && version.ClientId is { } clientId)
            files.Add(new(GetVersionJarPath(clientId), Json.Str(client, "url") ?? "", Json.Str(client, "sha1"), Json.Long(client, "size")));
        files.AddRange(version.GetLibraries().Select(library => new DownloadFile(GetLibraryPath(library), library.Url, library.Sha1, library.Size)));
        if (version.Logging?["file"] is JsonObject logging)
            files.Add(new(LogConfigPath(logging), Json.Str(logging, "url") ?? "", Json.Str(logging, "sha1"), Json.Long(logging, "size")));
        if (version.AssetIndex is { } index)
        {
            var indexFile = new DownloadFile(AssetIndexPath(version), Json.Str(index, "url") ?? "", Json.Str(index, "sha1"), Json.Long(index, "size"));
            if (!Downloader.IsValid(indexFile, verifyHashes))
                await Downloader.FetchAsync(HttpClient, indexFile, cancellationToken);
            files.AddRange(AssetObjects(indexFile.Path).Select(asset => new DownloadFile(
                ObjectPath(asset.Hash), AssetsUrl + asset.Hash[..2] + "/" + asset.Hash, asset.Hash, asset.Size)));
        }
        await Downloader.DownloadAsync(HttpClient, files, progress, verifyHashes, cancellationToken);
        // A version that inherits its client keeps a copy under its own name, as loaders expect.
        string jar = GetVersionJarPath(version.JarId);
        if (!File.Exists(jar) && version.ClientId is { } root && File.Exists(GetVersionJarPath(root)))
            File.Copy(GetVersionJarPath(root), jar);
        return version;
    }

    /// <summary>
    /// The Java runtime Mojang publishes for the version (javaVersion.component, jre-legacy for
    /// old versions), installed under runtimeRoot; returns the java executable.
    /// </summary>
    public async Task<string> InstallJavaAsync(string runtimeRoot, MinecraftVersion version, Action<InstallProgress>? progress, CancellationToken cancellationToken = default)
    {
        string component = version.JavaComponent ?? "jre-legacy";
        string home = Path.GetFullPath(Path.Combine(runtimeRoot, component));
        string java = Path.Combine(home, OperatingSystem.IsWindows() ? "bin/javaw.exe" : OperatingSystem.IsMacOS() ? "jre.bundle/Contents/Home/bin/java" : "bin/java");
        string marker = Path.Combine(home, ".installed");
        if (File.Exists(java) && File.Exists(marker))
            return java;
        var runtimes = await Json.GetAsync(HttpClient, JavaRuntimesUrl, cancellationToken);
        string url = Json.Str(runtimes[JavaPlatform]?[component]?[0]?["manifest"], "url")
            ?? throw new InvalidOperationException($"Mojang 没有为本机平台提供 Java 运行时 {component}，请在设置中选择 Java {version.JavaMajor ?? 8}。");
        var entries = (await Json.GetAsync(HttpClient, url, cancellationToken))["files"] as JsonObject ?? [];
        var files = new List<DownloadFile>();
        var executables = new List<string>();
        var links = new List<(string Path, string Target)>();
        foreach (var (name, entry) in entries)
        {
            string path = Path.GetFullPath(Path.Combine(home, name));
            if (!path.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                continue;
            switch (Json.Str(entry, "type"))
            {
                case "directory":
                    Directory.CreateDirectory(path);
                    break;
                case "file":
                    var raw = entry?["downloads"]?["raw"];
                    files.Add(new(path, Json.Str(raw, "url") ?? "", Json.Str(raw, "sha1"), Json.Long(raw, "size")));
                    if (Json.Bool(entry, "executable")) executables.Add(path);
                    break;
                case "link" when Json.Str(entry, "target") is { } target:
                    links.Add((path, target));
                    break;
            }
        }
        await Downloader.DownloadAsync(HttpClient, files, progress, verifyHashes: false, cancellationToken);
        if (!OperatingSystem.IsWindows())
        {
            foreach (var path in executables)
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            foreach (var (path, target) in links.Where(link => !Path.Exists(link.Path)))
                File.CreateSymbolicLink(path, target);
        }
        File.WriteAllText(marker, url);
        return java;
    }

    private static string JavaPlatform => (OperatingSystem.IsWindows(), OperatingSystem.IsMacOS(), System.Runtime.InteropServices.RuntimeInformation.OSArchitecture) switch
    {
        (true, _, System.Runtime.InteropServices.Architecture.X86) => "windows-x86",
        (true, _, System.Runtime.InteropServices.Architecture.Arm64) => "windows-arm64",
        (true, _, _) => "windows-x64",
        (_, true, System.Runtime.InteropServices.Architecture.Arm64) => "mac-os-arm64",
        (_, true, _) => "mac-os",
        (_, _, System.Runtime.InteropServices.Architecture.X86) => "linux-i386",
        _ => "linux"
    };

    /// <summary>
    /// Builds the unstarted java process for an installed version: natives extracted, legacy
    /// assets laid out, and the command line filled from the version's templates (or the old
    /// minecraftArguments string) with the session and options.
    /// </summary>
    public Process BuildProcess(MinecraftVersion version, MLaunchOption option)
    {
        var session = option.Session ?? throw new ArgumentException("启动需要玩家会话。", nameof(option));
        string java = option.JavaPath is { Length: > 0 } path ? path : throw new ArgumentException("启动需要 Java 路径。", nameof(option));
        string gameDirectory = Path.GetFullPath(option.GameDirectory ?? BasePath);
        string jar = GetVersionJarPath(version.JarId);
        if (!File.Exists(jar))
            throw new FileNotFoundException($"缺少客户端文件 {version.JarId}.jar，请先修复安装。", jar);
        var libraries = version.GetLibraries().ToList();
        string natives = Path.Combine(BasePath, "versions", version.Id, "natives");
        ExtractNatives(libraries.Where(library => library.Native), natives);
        var classpath = libraries.Where(library => !library.Native).DistinctBy(library => library.Key)
            .Select(GetLibraryPath).Append(jar).Distinct();

        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = session.Username ?? "",
            ["version_name"] = version.Id,
            ["game_directory"] = gameDirectory,
            ["assets_root"] = AssetsDirectory,
            ["game_assets"] = PrepareAssets(version, gameDirectory),
            ["assets_index_name"] = version.AssetsId,
            ["auth_uuid"] = session.UUID ?? "",
            ["auth_access_token"] = session.AccessToken ?? "",
            ["auth_session"] = $"token:{session.AccessToken}:{session.UUID}",
            ["auth_xuid"] = session.Xuid ?? "",
            ["clientid"] = "",
            ["user_type"] = session.UserType ?? "legacy",
            ["user_properties"] = option.UserProperties is { Length: > 0 } properties ? properties : "{}",
            ["version_type"] = option.VersionType is { Length: > 0 } type ? type : version.Type,
            ["resolution_width"] = option.ScreenWidth.ToString(),
            ["resolution_height"] = option.ScreenHeight.ToString(),
            ["natives_directory"] = natives,
            ["launcher_name"] = option.LauncherName,
            ["launcher_version"] = option.LauncherVersion,
            ["classpath"] = string.Join(Path.PathSeparator, classpath),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["library_directory"] = LibraryDirectory,
            ["quickPlayMultiplayer"] = option.QuickPlayMultiplayer ?? "",
        };
        var features = new HashSet<string>();
        if (option.IsDemo) features.Add("is_demo_user");
        if (option.ScreenWidth > 0 && option.ScreenHeight > 0) features.Add("has_custom_resolution");
        if (option.QuickPlayMultiplayer is { Length: > 0 }) features.Add("is_quick_play_multiplayer");

        var jvm = Expand(version.JvmArguments, features);
        // Versions from before argument templates (and children that only add JVM options) get the plain form.
        if (!jvm.Any(argument => argument.Contains("${classpath}")))
            jvm.InsertRange(0, ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]);
        if (Json.Str(version.Logging, "argument") is { } loggingArgument && version.Logging?["file"] is JsonObject loggingFile)
            jvm.Add(loggingArgument.Replace("${path}", LogConfigPath(loggingFile)));
        jvm.AddRange(option.JvmArguments);

        var game = version.LegacyArguments?.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList() ?? [];
        game.AddRange(Expand(version.GameArguments, features));
        if (option.IsDemo && !game.Contains("--demo"))
            game.Add("--demo");
        if (features.Contains("has_custom_resolution") && !game.Contains("--width"))
            game.AddRange(["--width", "${resolution_width}", "--height", "${resolution_height}"]);
        // Before quick play the game joined a server given as --server and --port.
        if (option.QuickPlayMultiplayer is { Length: > 0 } server && !game.Contains("--quickPlayMultiplayer"))
        {
            int colon = server.LastIndexOf(':');
            bool hasPort = colon > 0 && !server[(colon + 1)..].Contains(']');
            game.AddRange(["--server", hasPort ? server[..colon].Trim('[', ']') : server.Trim('[', ']'), "--port", hasPort ? server[(colon + 1)..] : "25565"]);
        }

        var start = new ProcessStartInfo(java) { WorkingDirectory = gameDirectory, UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in jvm.Append(version.MainClass).Concat(game))
            start.ArgumentList.Add(Regex.Replace(argument, @"\$\{(\w+)\}", match => values.GetValueOrDefault(match.Groups[1].Value, match.Value)));
        Directory.CreateDirectory(gameDirectory);
        return new Process { StartInfo = start };
    }

    private static List<string> Expand(IEnumerable<JsonNode> arguments, IReadOnlySet<string> features)
    {
        var result = new List<string>();
        foreach (var argument in arguments)
        {
            if (argument is JsonValue text && text.TryGetValue(out string? plain))
                result.Add(plain);
            else if (argument is JsonObject conditional && Rules.Allowed(conditional["rules"], features))
                result.AddRange(conditional["value"] is JsonArray many ? many.Select(item => item?.GetValue<string>() ?? "") : [Json.Str(conditional, "value") ?? ""]);
        }
        return result;
    }

    private void ExtractNatives(IEnumerable<LibraryFile> natives, string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (var library in natives)
        {
            var excluded = (library.Extract?["exclude"] as JsonArray ?? []).Select(item => item?.GetValue<string>() ?? "").Append("META-INF/").ToList();
            using var archive = ZipFile.OpenRead(GetLibraryPath(library));
            foreach (var entry in archive.Entries.Where(entry => entry.Name.Length > 0 && !excluded.Any(prefix => entry.FullName.StartsWith(prefix, StringComparison.Ordinal))))
            {
                string target = Path.GetFullPath(Path.Combine(directory, entry.FullName));
                // A file of the same size is kept: a running game of this version holds its natives open.
                if (!target.StartsWith(directory, StringComparison.Ordinal) || File.Exists(target) && new FileInfo(target).Length == entry.Length)
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
    }

    /// <summary>Old asset indexes want their objects under their names: "virtual" in assets/virtual, "map_to_resources" in the game's resources folder.</summary>
    private string PrepareAssets(MinecraftVersion version, string gameDirectory)
    {
        string indexPath = AssetIndexPath(version);
        if (!File.Exists(indexPath))
            return AssetsDirectory;
        var index = Json.ReadFile(indexPath);
        string? directory = Json.Bool(index, "map_to_resources") ? Path.Combine(gameDirectory, "resources")
            : Json.Bool(index, "virtual") ? Path.Combine(AssetsDirectory, "virtual", version.AssetsId) : null;
        if (directory is null)
            return AssetsDirectory;
        foreach (var asset in AssetObjects(indexPath))
        {
            string target = Path.GetFullPath(Path.Combine(directory, asset.Name));
            if (File.Exists(target) || !File.Exists(ObjectPath(asset.Hash)) || !target.StartsWith(Path.GetFullPath(directory), StringComparison.Ordinal))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(ObjectPath(asset.Hash), target);
        }
        return directory;
    }

    private static IEnumerable<(string Name, string Hash, long Size)> AssetObjects(string indexPath)
        => (Json.ReadFile(indexPath)["objects"] as JsonObject ?? [])
            .Where(pair => Json.Str(pair.Value, "hash") is { Length: > 2 })
            .Select(pair => (pair.Key, Json.Str(pair.Value, "hash")!, Json.Long(pair.Value, "size")));

    private string AssetIndexPath(MinecraftVersion version) => Path.Combine(AssetsDirectory, "indexes", version.AssetsId + ".json");
    private string ObjectPath(string hash) => Path.Combine(AssetsDirectory, "objects", hash[..2], hash);
    private string LogConfigPath(JsonObject file) => Path.Combine(AssetsDirectory, "log_configs", Json.Str(file, "id") ?? "client.xml");
}
