// Part of the stand-in for CmlLib's Forge and NeoForge installers: installs a version from an
// installer jar as its install_profile.json describes. Old profiles carry the version JSON in
// "versionInfo" and the universal jar; new ones name the version JSON, bundle libraries under
// maven/ and list the processors (java programs) that build the patched client files.
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace CmlLib.Core.Installer.Forge;

internal static class InstallerJar
{
    public static async Task<string> InstallAsync(MinecraftLauncher launcher, HttpClient http, string installerUrl, string javaPath,
        Action<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        string installer = Path.Combine(Path.GetTempPath(), "cmllib-installer-" + Guid.NewGuid().ToString("N") + ".jar");
        string work = installer + ".data";
        try
        {
            await Downloader.FetchAsync(http, new DownloadFile(installer, installerUrl, null, 0), cancellationToken);
            using var zip = ZipFile.OpenRead(installer);
            var profile = ReadJson(zip, "install_profile.json");
            if (profile["versionInfo"] is JsonObject legacy)
                return InstallLegacy(launcher, zip, profile, legacy);

            var version = ReadJson(zip, (Json.Str(profile, "json") ?? "/version.json").TrimStart('/'));
            string id = Json.Str(version, "id") ?? throw new InvalidDataException("安装器的版本 JSON 缺少 id。");
            string minecraft = Json.Str(profile, "minecraft") ?? Json.Str(version, "inheritsFrom") ?? throw new InvalidDataException("安装器没有写明游戏版本。");
            foreach (var entry in zip.Entries.Where(entry => entry.FullName.StartsWith("maven/", StringComparison.Ordinal) && entry.Name.Length > 0))
                Extract(entry, Path.Combine(launcher.LibraryDirectory, entry.FullName["maven/".Length..]));
            // The processors read the vanilla client jar and the profile's own libraries.
            await launcher.InstallAsync(minecraft, progress, verifyHashes: false, cancellationToken);
            var libraries = (profile["libraries"] as JsonArray ?? []).OfType<JsonObject>().Select(library =>
            {
                var artifact = library["downloads"]?["artifact"];
                string path = Json.Str(artifact, "path") ?? MinecraftVersion.MavenPath(Json.Str(library, "name") ?? "");
                return new DownloadFile(Path.Combine(launcher.LibraryDirectory, path), Json.Str(artifact, "url") ?? "", Json.Str(artifact, "sha1"), Json.Long(artifact, "size"));
            });
            await Downloader.DownloadAsync(http, libraries, progress, verifyHashes: false, cancellationToken);
            await RunProcessorsAsync(launcher, zip, profile, installer, work, minecraft, javaPath, cancellationToken);
            // Written last: a version JSON on disk means the install finished.
            Json.WriteFile(launcher.GetVersionJsonPath(id), version);
            return id;
        }
        finally
        {
            try
            {
                File.Delete(installer);
                if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
            }
            catch (IOException) { }
        }
    }

    private static string InstallLegacy(MinecraftLauncher launcher, ZipArchive zip, JsonObject profile, JsonObject version)
    {
        string id = Json.Str(version, "id") ?? throw new InvalidDataException("安装器的版本 JSON 缺少 id。");
        var install = profile["install"];
        if (Json.Str(install, "path") is { } name && Json.Str(install, "filePath") is { } file && zip.GetEntry(file) is { } universal)
            Extract(universal, Path.Combine(launcher.LibraryDirectory, MinecraftVersion.MavenPath(name)));
        // Old profiles point at Forge's former maven address.
        foreach (var library in (version["libraries"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (Json.Str(library, "url")?.Contains("files.minecraftforge.net/maven", StringComparison.OrdinalIgnoreCase) == true)
                library["url"] = "https://maven.minecraftforge.net/";
        }
        Json.WriteFile(launcher.GetVersionJsonPath(id), version.DeepClone());
        return id;
    }

    private static async Task RunProcessorsAsync(MinecraftLauncher launcher, ZipArchive zip, JsonObject profile, string installer, string work,
        string minecraft, string javaPath, CancellationToken cancellationToken)
    {
        string Library(string name) => Path.Combine(launcher.LibraryDirectory, MinecraftVersion.MavenPath(name));
        var data = new Dictionary<string, string>
        {
            ["SIDE"] = "client",
            ["MINECRAFT_JAR"] = launcher.GetVersionJarPath(minecraft),
            ["MINECRAFT_VERSION"] = minecraft,
            ["ROOT"] = launcher.BasePath,
            ["INSTALLER"] = installer,
            ["LIBRARY_DIR"] = launcher.LibraryDirectory,
        };
        // Data values: [artifact] is a library, 'text' a literal, /path a file inside the installer.
        foreach (var (key, value) in profile["data"] as JsonObject ?? [])
        {
            if (Json.Str(value, "client") is not { Length: > 0 } client) continue;
            data[key] = client[0] switch
            {
                '[' => Library(client[1..^1]),
                '\'' => client[1..^1],
                '/' when zip.GetEntry(client[1..]) is { } entry => Extract(entry, Path.Combine(work, client[1..])),
                _ => client
            };
        }
        string Argument(string argument) => argument switch
        {
            ['{', .., '}'] => data.GetValueOrDefault(argument[1..^1], argument),
            ['[', .., ']'] => Library(argument[1..^1]),
            _ => argument
        };

        foreach (var processor in (profile["processors"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (processor["sides"] is JsonArray sides && !sides.Any(side => side?.GetValue<string>() == "client"))
                continue;
            // A processor whose outputs are already there with the expected SHA-1 has nothing left to do.
            if (processor["outputs"] is JsonObject { Count: > 0 } outputs && outputs.All(output =>
                    File.Exists(Argument(output.Key)) && Downloader.Sha1(Argument(output.Key)).Equals(Argument(output.Value?.GetValue<string>() ?? "").Trim('\''), StringComparison.OrdinalIgnoreCase)))
                continue;
            string jar = Library(Json.Str(processor, "jar") ?? throw new InvalidDataException("安装器的处理步骤缺少 jar。"));
            var classpath = (processor["classpath"] as JsonArray ?? []).Select(item => Library(item?.GetValue<string>() ?? "")).Prepend(jar);
            string main = MainClass(jar) ?? throw new InvalidDataException("处理程序没有 Main-Class：" + jar);
            var arguments = (processor["args"] as JsonArray ?? []).Select(item => Argument(item?.GetValue<string>() ?? ""));
            await RunAsync(javaPath, ["-cp", string.Join(Path.PathSeparator, classpath), main, .. arguments], cancellationToken);
        }
    }

    private static async Task RunAsync(string java, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(java) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动 Java：" + java);
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        if (process.ExitCode != 0)
        {
            var tail = ((await output) + (await errors)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(5);
            throw new InvalidOperationException($"加载器安装步骤失败（{start.ArgumentList[2]}，退出码 {process.ExitCode}）：{string.Join(" / ", tail)}");
        }
    }

    private static string? MainClass(string jar)
    {
        using var archive = ZipFile.OpenRead(jar);
        using var reader = new StreamReader(archive.GetEntry("META-INF/MANIFEST.MF")?.Open() ?? Stream.Null);
        return reader.ReadToEnd().Split('\n').Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("Main-Class:", StringComparison.Ordinal))?["Main-Class:".Length..].Trim();
    }

    private static JsonObject ReadJson(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException($"安装器中没有 {name}。");
        using var reader = new StreamReader(entry.Open());
        return JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new InvalidDataException($"安装器中的 {name} 无效。");
    }

    private static string Extract(ZipArchiveEntry entry, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        entry.ExtractToFile(target, overwrite: true);
        return target;
    }
}
