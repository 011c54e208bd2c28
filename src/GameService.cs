/*
 * Drives the game lifecycle through CmlLib's MinecraftLauncher, and one shared HttpClient,
 * swappable by download source, carries every catalog fetch, install and pack download.
 * InstallAsync installs vanilla and then the chosen loader, returning the version id to launch.
 * BuildGameAsync repeats a lighter install and assembles JVM arguments and launch options into an
 * unstarted process. InstallModpackAsync installs the game first and then lays the pack's files
 * into the instance folder, passing every pack path through SafePath. The remaining methods are
 * standalone helpers for window titles, folder copies and server addresses.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.ModLoaders.FabricMC;
using CmlLib.Core.ProcessBuilder;

namespace IxmeTia;

/// <summary>
/// 游戏的安装与启动：下载源、Mojang 版本目录、系统 Java、安装（原版 + 加载器 / OptiFine / 整合包）、
/// 构建游戏进程。版本、库与资源文件放在实例自己的目录（GameInstance.GameDirectory），
/// 游戏运行目录（存档、模组）由调用方决定。
/// </summary>
internal static class GameService
{
    /// <summary>
    /// CurseForgeAsync appends its path directly, so the base must keep its trailing slash.
    /// </summary>
    private const string CurseForgeApi = "https://api.curseforge.com/v1/";

    // G1 settings the official launcher uses by default.
    private static readonly string[] OptimizedGc =
        ["-XX:+UnlockExperimentalVMOptions", "-XX:+UseG1GC", "-XX:G1NewSizePercent=20", "-XX:G1ReservePercent=20", "-XX:MaxGCPauseMillis=50", "-XX:G1HeapRegionSize=32M"];

    /// <summary>
    /// Replaced, never changed in place; every use reads the field anew, so only requests made
    /// after a switch go through the new source.
    /// </summary>
    private static HttpClient _http = CreateClient(DownloadSource.Auto);

    /// <summary>
    /// The previous client is left to finish whatever download still uses it.
    /// </summary>
    public static void SetDownloadSource(DownloadSource source) => _http = CreateClient(source);

    /// <summary>
    /// A request running longer than ten minutes is cancelled with a timeout.
    /// </summary>
    private static HttpClient CreateClient(DownloadSource source)
        => new(new MirrorHttpHandler(source)) { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Uses the shared data root rather than an instance folder and keeps only id, type and release
    /// time of each version.
    /// </summary>
    public static async Task<VersionCatalog> FetchCatalogAsync(CancellationToken token)
    {
        var versions = await new MinecraftLauncher(LauncherData.Root, _http).GetAllVersionsAsync(token);
        return new VersionCatalog([.. versions.Select(version => new GameVersion(version.Id, version.Type, version.ReleaseTime))]);
    }

    /// <summary>JAVA_HOME\bin first, then each PATH folder; javaw.exe before java.exe on Windows.</summary>
    public static string? FindSystemJava()
    {
        // On Windows javaw.exe is preferred because it opens no console window.
        string[] names = OperatingSystem.IsWindows() ? ["javaw.exe", "java.exe"] : ["java"];
        var folders = new List<string>();
        // JAVA_HOME is trimmed of spaces and quotes; an empty or blank value is skipped.
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { } home && home.Trim().Trim('"') is { Length: > 0 } trimmed)
            folders.Add(Path.Combine(trimmed, "bin"));
        // PATH entries may be quoted, so quotes are stripped; empty entries are dropped.
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(folder => folder.Trim('"')));
        foreach (var folder in folders)
        {
            foreach (var name in names)
            {
                try
                {
                    // A malformed entry makes GetFullPath throw; the catch below skips that
                    // candidate and moves on.
                    string path = Path.GetFullPath(Path.Combine(folder, name));
                    if (File.Exists(path))
                        return path;
                }
                catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
                {
                }
            }
        }
        // Null when no candidate file exists in any folder.
        return null;
    }

    /// <summary>
    /// Installs or repairs the instance (every present file is checked against its SHA-1) and
    /// returns the version id to launch: vanilla, or the loader's version built on it.
    /// </summary>
    public static Task<string> InstallAsync(GameInstance instance, Action<GameProgress> progress, CancellationToken token, string java)
        => InstallGameAsync(instance, progress, java, new LauncherData().RuntimePath, token);

    /// <summary>
    /// Shared by InstallAsync and InstallModpackAsync; progress may be null. Java is resolved only
    /// when a Forge, NeoForge or OptiFine step needs it: a given path wins, otherwise the runtime
    /// for the vanilla version is installed under runtimePath.
    /// </summary>
    private static async Task<string> InstallGameAsync(GameInstance instance, Action<GameProgress>? progress, string java, string runtimePath, CancellationToken token)
    {
        var launcher = new MinecraftLauncher(instance.GameDirectory, _http);
        // With a null callback the library's progress reports are dropped.
        Action<InstallProgress> report = step => progress?.Invoke(new GameProgress(step.Name, step.Done, step.Total));
        // A version brought over from another launcher has no loader build recorded: its own files are verified as they are.
        string installed = instance.InstalledVersion;
        // Taken only when no loader build is recorded and the installed version's JSON already
        // exists; the instance's loader setting is then ignored.
        if (instance.LoaderVersion.Length == 0 && installed.Length > 0 && File.Exists(launcher.GetVersionJsonPath(installed)))
        {
            await launcher.InstallAsync(installed, report, verifyHashes: true, token);
            return installed;
        }

        var vanilla = await launcher.InstallAsync(instance.Version, report, verifyHashes: true, token);
        // Only one switch arm calls this, so a runtime is fetched only for loaders that need Java.
        async Task<string> Java() => java.Length > 0 ? java : await launcher.InstallJavaAsync(runtimePath, vanilla, report, token);
        LoaderKind loader = instance.EffectiveLoader;
        string loaderVersion = instance.LoaderVersion;
        // With no build chosen, the first build LoaderCatalog returns for this game version is
        // used; an empty list throws.
        if (loaderVersion.Length == 0 && loader is LoaderKind.Fabric or LoaderKind.Forge or LoaderKind.NeoForge)
            loaderVersion = (await LoaderCatalog.LoadAsync(loader, instance.Version, token)).FirstOrDefault()?.Version
                ?? throw new InvalidOperationException($"没有适用于 {instance.Version} 的 {loader} 版本。");
        // Each installer returns the id of the version it wrote; None and any other kind keep the
        // vanilla id.
        string id = loader switch
        {
            LoaderKind.Fabric => await new FabricInstaller(_http).InstallAsync(instance.Version, loaderVersion, launcher, token),
            LoaderKind.Forge => await new ForgeInstaller(launcher, _http).InstallAsync(instance.Version, loaderVersion, await Java(), report, token),
            LoaderKind.NeoForge => await new NeoForgeInstaller(launcher, _http).InstallAsync(loaderVersion, await Java(), report, token),
            LoaderKind.OptiFine => await InstallOptiFineAsync(launcher, instance, Java, token),
            _ => instance.Version
        };
        // The loader's version is installed with hash checks so the libraries it adds are fetched;
        // the vanilla version was already installed above.
        if (id != instance.Version)
            await launcher.InstallAsync(id, report, verifyHashes: true, token);
        return id;
    }

    /// <summary>
    /// OptiFine from the installer jar the user downloaded: the jar is patched against the client
    /// (optifine.Patcher, when the jar has it) into a library, and a version inheriting from the
    /// vanilla one starts it through launchwrapper.
    /// </summary>
    private static async Task<string> InstallOptiFineAsync(MinecraftLauncher launcher, GameInstance instance, Func<Task<string>> java, CancellationToken token)
    {
        string jar = instance.OptiFineInstaller;
        // For game version 1.20.1, an installer named OptiFine_1.20.1_HD_U_I6.jar gives edition
        // HD_U_I6 and id 1.20.1-OptiFine_HD_U_I6.
        string edition = instance.LoaderVersion.Length > 0
            ? instance.LoaderVersion.Replace(' ', '_')
            : Regex.Match(Path.GetFileNameWithoutExtension(jar), $@"OptiFine_{Regex.Escape(instance.Version)}_(.+)$").Groups[1].Value;
        string id = $"{instance.Version}-OptiFine_{edition}";
        // Without the installer, a version JSON written earlier is reused; otherwise the install
        // stops here.
        if (!File.Exists(jar))
        {
            // The installed library is kept even after the downloaded installer is gone.
            if (edition.Length > 0 && File.Exists(launcher.GetVersionJsonPath(id)))
                return id;
            throw new FileNotFoundException("找不到所选的 OptiFine 安装包，请重新创建实例并选择安装包。", jar);
        }
        // Checked after the file check, so a missing installer is reported before an unreadable
        // name.
        if (edition.Length == 0)
            throw new InvalidDataException("无法从安装包名称识别 OptiFine 版本。");
        string libraryVersion = $"{instance.Version}_{edition}";
        // Laid out in Maven form so the name optifine:OptiFine:{libraryVersion} written below
        // resolves to this file.
        string library = Path.Combine(launcher.LibraryDirectory, "optifine", "OptiFine", libraryVersion, $"OptiFine-{libraryVersion}.jar");
        Directory.CreateDirectory(Path.GetDirectoryName(library)!);
        // Default launchwrapper, replaced when the installer bundles its own.
        string wrapper = "net.minecraft:launchwrapper:1.12";
        using (var archive = ZipFile.OpenRead(jar))
        {
            // The patcher gets the vanilla client jar, the installer and the output path; without
            // it the installer itself becomes the library.
            if (archive.GetEntry("optifine/Patcher.class") is not null)
                await RunJavaAsync(await java(), ["-cp", jar, "optifine.Patcher", launcher.GetVersionJarPath(instance.Version), jar, library], token);
            else
                File.Copy(jar, library, overwrite: true);
            // Newer OptiFine bundles its own launchwrapper, named in launchwrapper-of.txt.
            if (archive.GetEntry("launchwrapper-of.txt") is { } note)
            {
                using var reader = new StreamReader(note.Open());
                string version = reader.ReadToEnd().Trim();
                // The bundled jar is used only when the named entry exists; otherwise the default
                // wrapper stays.
                if (archive.GetEntry($"launchwrapper-of-{version}.jar") is { } bundled)
                {
                    string target = Path.Combine(launcher.LibraryDirectory, "optifine", "launchwrapper-of", version, $"launchwrapper-of-{version}.jar");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    bundled.ExtractToFile(target, overwrite: true);
                    wrapper = $"optifine:launchwrapper-of:{version}";
                }
            }
        }
        // The parent supplies the version type and, for old versions, the argument string the
        // tweaker is appended to.
        var parent = await launcher.GetVersionAsync(instance.Version, token);
        var json = new JsonObject
        {
            ["id"] = id,
            ["inheritsFrom"] = instance.Version,
            ["type"] = parent.Type,
            ["mainClass"] = "net.minecraft.launchwrapper.Launch",
            ["libraries"] = new JsonArray(new JsonObject { ["name"] = $"optifine:OptiFine:{libraryVersion}" }, new JsonObject { ["name"] = wrapper }),
        };
        // Older versions carry a single minecraftArguments string, so the tweaker is appended to
        // it; newer ones get a separate game argument list.
        if (parent.LegacyArguments is { } legacy)
            json["minecraftArguments"] = legacy + " --tweakClass optifine.OptiFineTweaker";
        else
            json["arguments"] = new JsonObject { ["game"] = new JsonArray("--tweakClass", "optifine.OptiFineTweaker") };
        string path = launcher.GetVersionJsonPath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written last, so a failed patch leaves no version JSON for the reuse check above to
        // find.
        await File.WriteAllTextAsync(path, json.ToJsonString(), token);
        return id;
    }

    private static async Task RunJavaAsync(string java, IEnumerable<string> arguments, CancellationToken token)
    {
        var start = new ProcessStartInfo(java) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动 Java：" + java);
        // Both streams are read while waiting, so a full output pipe cannot stall the process.
        var output = process.StandardOutput.ReadToEndAsync(token);
        var errors = process.StandardError.ReadToEndAsync(token);
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills Java and its child processes before rethrowing.
            process.Kill(entireProcessTree: true);
            throw;
        }
        // On failure the error text comes first, then standard output, trimmed together.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"OptiFine 安装失败（退出码 {process.ExitCode}）：{(await errors + await output).Trim()}");
    }

    /// <summary>
    /// The unstarted game process. Missing files are fetched first (present ones are kept by
    /// size), and an empty Java path gets the runtime Mojang publishes for the version.
    /// </summary>
    public static async Task<Process> BuildGameAsync(GameInstance instance, MSession session, LaunchSettings settings, string gameDirectory,
        string java, CancellationToken token, string userProperties, IEnumerable<string> injectedJvmArguments, string? quickPlay)
    {
        var launcher = new MinecraftLauncher(instance.GameDirectory, _http);
        // A recorded installed version, such as a loader build, is launched in preference to the
        // vanilla id.
        string id = instance.InstalledVersion.Length > 0 ? instance.InstalledVersion : instance.Version;
        // This pass reports no progress.
        var version = await launcher.InstallAsync(id, null, verifyHashes: false, token);
        if (java.Length == 0)
            java = await launcher.InstallJavaAsync(new LauncherData().RuntimePath, version, null, token);

        // Order is injected arguments, then the heap size in megabytes (4096 gives -Xmx4096M),
        // then the optional G1 flags, then the user's arguments.
        var jvm = new List<string>(injectedJvmArguments) { $"-Xmx{settings.ResolveMemory(instance)}M" };
        // Global arguments precede the instance's; an argument shaped like -XX:+Use…GC, such as
        // -XX:+UseZGC, counts as a collector choice in the check below.
        var custom = SplitArguments(settings.JvmArguments).Concat(SplitArguments(instance.JvmArguments)).ToList();
        // A collector chosen by hand replaces the default G1 settings rather than clashing with them.
        if (settings.UseOptimizedGc && !custom.Any(argument => argument.StartsWith("-XX:+Use", StringComparison.Ordinal) && argument.EndsWith("GC", StringComparison.Ordinal)))
            jvm.AddRange(OptimizedGc);
        jvm.AddRange(custom);
        // Outside Custom mode width and height are passed as zero.
        bool customSize = settings.WindowMode == GameWindowMode.Custom;
        // A blank quick-play address means none; otherwise it is trimmed, and the Demo account
        // sets the demo flag.
        return launcher.BuildProcess(version, new MLaunchOption
        {
            Session = session,
            JavaPath = java,
            GameDirectory = gameDirectory,
            ScreenWidth = customSize ? settings.Width : 0,
            ScreenHeight = customSize ? settings.Height : 0,
            IsDemo = settings.Account == AccountMode.Demo,
            QuickPlayMultiplayer = string.IsNullOrWhiteSpace(quickPlay) ? null : quickPlay.Trim(),
            UserProperties = userProperties,
            VersionType = settings.VersionLabel,
            LauncherName = "IxmeTia",
            LauncherVersion = AppFeed.Version,
            JvmArguments = jvm,
        });
    }

    /// <summary>Splits a JVM argument line on spaces, keeping "quoted parts" together.</summary>
    private static IEnumerable<string> SplitArguments(string text)
        => Regex.Matches(text ?? "", @"(?:""[^""]*""|\S)+").Select(match => match.Value.Replace("\"", ""));

    /// <summary>
    /// Windows-only calls, reached only after ApplyWindowTitleAsync's OS check.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetWindowTextW(nint window, string text);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint window, StringBuilder text, int maxCount);

    /// <summary>
    /// Gives the game window the custom title. The game names its window when it opens and again
    /// on joining a world, so the title is put back whenever it differs, until the game exits.
    /// </summary>
    public static async Task ApplyWindowTitleAsync(Process process, string title, CancellationToken token)
    {
        // On other systems, or with an empty title, nothing happens.
        if (!OperatingSystem.IsWindows() || title.Length == 0)
            return;
        // Cancellation, a process that can no longer be queried, and Win32 errors all end the loop
        // quietly.
        try
        {
            while (!process.HasExited)
            {
                // Process caches MainWindowHandle, so Refresh is needed to see a window created
                // after start.
                process.Refresh();
                nint window = process.MainWindowHandle;
                // At most 511 characters of the current title are read, since the count includes
                // the terminator.
                var current = new StringBuilder(512);
                if (window != 0)
                {
                    GetWindowTextW(window, current, current.Capacity);
                    if (current.ToString() != title)
                        SetWindowTextW(window, title);
                }
                // Polls once a second until the process exits or the token is cancelled.
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException or Win32Exception)
        {
        }
    }

    /// <summary>Copies a whole instance folder; the game's session.lock is left out, a running world holds it.</summary>
    public static void CopyInstanceDirectory(string source, string target, Action<GameProgress> progress, CancellationToken token)
    {
        // The file list is taken once before copying; session.lock is skipped at any depth,
        // matched by name regardless of case.
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .Where(file => !Path.GetFileName(file).Equals("session.lock", StringComparison.OrdinalIgnoreCase)).ToArray();
        // The target is created even for an empty source, which then reports no progress.
        Directory.CreateDirectory(target);
        for (int index = 0; index < files.Length; index++)
        {
            // Cancellation is checked between files, so files already copied stay in the target.
            token.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(source, files[index]);
            string destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(files[index], destination, overwrite: true);
            // Progress counts files, not bytes: the third of ten files reports 3 of 10.
            progress(new GameProgress(relative, index + 1, files.Length));
        }
    }

    /// <summary>host[:port]: a DNS name, an IPv4 address or a bracketed IPv6 address, port 1-65535.</summary>
    public static bool IsValidServerAddress(string address)
    {
        // Empty, over-long or whitespace-containing input fails at once.
        if (string.IsNullOrEmpty(address) || address.Length > 261 || address.Any(char.IsWhiteSpace))
            return false;
        string host = address;
        string? port = null;
        if (address.StartsWith('['))
        {
            int end = address.IndexOf(']');
            // After the closing bracket only the end or a colon may follow; "[::1]x" fails.
            if (end < 0 || end + 1 < address.Length && address[end + 1] != ':')
                return false;
            host = address[1..end];
            // "[::1]:25565" gives host ::1 and port 25565; "[::1]:" gives an empty port, which
            // fails the parse below.
            port = end + 1 < address.Length ? address[(end + 2)..] : null;
            if (!IPAddress.TryParse(host, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return false;
        }
        else
        {
            // The first colon splits host from port, so an unbracketed IPv6 address never
            // validates.
            int colon = address.IndexOf(':');
            if (colon >= 0)
            {
                host = address[..colon];
                port = address[(colon + 1)..];
            }
            if (Uri.CheckHostName(host) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
                return false;
        }
        // NumberStyles.None accepts digits only, so "+1" and " 80" fail, and "0" and "65536" fail
        // the range.
        return port is null || int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number is >= 1 and <= 65535;
    }

    /// <summary>
    /// Installs the game and loader of a modpack instance, then the pack's files into the
    /// instance folder: a Modrinth .mrpack (modrinth.index.json, overrides/), a CurseForge .zip
    /// (manifest.json; files resolved through the CurseForge API) or a MultiMC .zip (the
    /// instance's .minecraft folder).
    /// </summary>
    public static async Task<string> InstallModpackAsync(GameInstance instance, string packPath, string java, string runtimePath, CancellationToken token)
    {
        // Game and loader are installed first; the returned id is the version to launch.
        string version = await InstallGameAsync(instance, null, java, runtimePath, token);
        // The full path is needed for SafePath's prefix comparison.
        string target = Path.GetFullPath(instance.GameDirectory);
        // Formats are told apart by marker entry, checked in this order: modrinth.index.json, then
        // manifest.json, then a MultiMC root.
        using var archive = ZipFile.OpenRead(packPath);
        // .mrpack: the same download and overrides as a modpack update, into an empty folder.
        if (archive.GetEntry("modrinth.index.json") is not null)
            await ModpackImport.UpdateAsync(packPath, instance, _ => { }, token);
        else if (archive.GetEntry("manifest.json") is { } manifestEntry)
        {
            // Files are downloaded before overrides are extracted, so an override at the same path
            // replaces the downloaded file.
            var manifest = ReadJson(manifestEntry);
            string[] blocked = await DownloadCurseFilesAsync(manifest["files"] as JsonArray ?? [], target, token);
            // The overrides folder defaults to "overrides"; slashes are trimmed and one appended,
            // so "/overrides/" becomes "overrides/".
            ExtractFolder(archive, (Text(manifest, "overrides") ?? "overrides").Trim('/') + "/", target);
            // Blocked files are reported only after everything else is in place, as an error
            // naming them.
            if (blocked.Length > 0)
                throw new InvalidOperationException($"整合包已安装，但有 {blocked.Length} 个文件的作者不允许第三方下载，请在 CurseForge 网站手动下载后放入实例目录：{string.Join("、", blocked)}");
        }
        else
        {
            // MultiMC: the folder with instance.cfg holds the game in .minecraft (or minecraft).
            string root = MultiMcImport.FindRoot(archive) ?? throw new InvalidDataException("无法识别的整合包格式。");
            // .minecraft is used when any entry lies under it; otherwise minecraft is assumed.
            ExtractFolder(archive, archive.Entries.Any(entry => entry.FullName.StartsWith(root + ".minecraft/", StringComparison.Ordinal))
                ? root + ".minecraft/" : root + "minecraft/", target);
        }
        return version;
    }

    /// <summary>Downloads the pack's CurseForge files into mods, resourcepacks or shaderpacks; returns the names authors keep off third-party downloads.</summary>
    private static async Task<string[]> DownloadCurseFilesAsync(JsonArray references, string target, CancellationToken token)
    {
        // Entries without fileID are skipped; with none left, no key is needed and nothing is
        // fetched.
        long[] ids = [.. references.OfType<JsonObject>().Where(file => file["fileID"] is not null).Select(file => file["fileID"]!.GetValue<long>())];
        if (ids.Length == 0)
            return [];
        string key = LauncherData.Load().CurseForgeKey;
        if (key.Length == 0)
            throw new InvalidOperationException("此整合包需要 CurseForge API Key（设置 → 资源库 → CurseForge API Key）。");
        // Two lookups: file records by id, then their projects, to read each project's classId.
        var files = await CurseForgeAsync("mods/files", new { fileIds = ids }, key, token);
        // A missing modId becomes 0, and a project without classId counts as class 6.
        var classes = (await CurseForgeAsync("mods", new { modIds = files.Select(file => file?["modId"]?.GetValue<long>() ?? 0).Distinct() }, key, token))
            .OfType<JsonObject>().ToDictionary(mod => mod["id"]!.GetValue<long>(), mod => mod["classId"]?.GetValue<long>() ?? 6);
        var blocked = new List<string>();
        var downloads = new List<(string Path, string Url, string? Sha1)>();
        foreach (var file in files.OfType<JsonObject>())
        {
            string name = Text(file, "fileName") ?? "";
            // Class 12 goes to resourcepacks, 6552 to shaderpacks, and everything else, unmatched
            // projects included, to mods.
            string folder = classes.GetValueOrDefault(file["modId"]?.GetValue<long>() ?? 0) switch { 12 => "resourcepacks", 6552 => "shaderpacks", _ => "mods" };
            // algo 1 is SHA-1 in the CurseForge API.
            string? sha1 = (file["hashes"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(hash => hash["algo"]?.GetValue<int>() == 1)?["value"]?.GetValue<string>();
            // Only the bare file name is kept, so a name containing folders stays in its class
            // folder; an empty or missing downloadUrl marks the file as blocked.
            if (Text(file, "downloadUrl") is { Length: > 0 } url)
                downloads.Add((SafePath(target, Path.Combine(folder, Path.GetFileName(name))), url, sha1));
            else
                blocked.Add(name);
        }
        // At most six downloads run at once; the first failure faults the whole loop.
        await Parallel.ForEachAsync(downloads, new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = token },
            async (file, cancel) => await DownloadPackFileAsync(file.Path, [file.Url], file.Sha1, cancel));
        return [.. blocked];
    }

    /// <summary>
    /// Posts the JSON body with the key header; a non-success status throws, and a reply without a
    /// data array gives an empty array.
    /// </summary>
    private static async Task<JsonArray> CurseForgeAsync(string path, object body, string key, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, CurseForgeApi + path) { Content = JsonContent.Create(body) };
        request.Headers.Add("x-api-key", key);
        using var response = await _http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return (await JsonHttp.ReadAsync<JsonObject>(response.Content, token))?["data"] as JsonArray ?? [];
    }

    /// <summary>A file already there with the right SHA-1 is kept; otherwise each address is tried in turn.</summary>
    private static async Task DownloadPackFileAsync(string path, string[] urls, string? sha1, CancellationToken token)
    {
        Exception? last = null;
        // A present file is kept only when a SHA-1 is known and matches; without a hash it is
        // always downloaded again.
        if (File.Exists(path) && sha1 is not null && Sha1(path).Equals(sha1, StringComparison.OrdinalIgnoreCase))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Addresses are tried in order; a hash mismatch also moves on to the next one.
        foreach (var url in urls)
        {
            try
            {
                byte[] data = await _http.GetByteArrayAsync(url, token);
                if (sha1 is not null && !Convert.ToHexStringLower(SHA1.HashData(data)).Equals(sha1, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("整合包文件校验失败：" + Path.GetFileName(path));
                await File.WriteAllBytesAsync(path, data, token);
                return;
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException && !token.IsCancellationRequested)
            {
                // Only the last failure is kept for the message; other exceptions, cancellation
                // among them, are not caught and end the download.
                last = exception;
            }
        }
        // Reached only when every address failed; the last error's message is appended.
        throw new HttpRequestException("无法下载整合包文件：" + Path.GetFileName(path) + (last is null ? "" : "：" + last.Message));
    }

    /// <summary>
    /// Entries with an empty Name are directory entries and are skipped; the prefix is stripped, so
    /// overrides/config/a.toml lands at config/a.toml under the target.
    /// </summary>
    private static void ExtractFolder(ZipArchive archive, string prefix, string target)
    {
        foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith(prefix, StringComparison.Ordinal) && entry.Name.Length > 0))
        {
            string destination = SafePath(target, entry.FullName[prefix.Length..]);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    /// <summary>A path from a pack must stay inside the instance folder.</summary>
    private static string SafePath(string root, string relative)
    {
        // The check uses the fully resolved path, so "../" segments are caught; a separator is
        // required after the root, so a sibling such as Instance2 does not pass for Instance.
        string path = Path.GetFullPath(Path.Combine(root, relative));
        // An empty or rooted relative path is refused outright.
        if (relative.Length == 0 || Path.IsPathRooted(relative) || !path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("整合包含有指向实例目录之外的路径：" + relative);
        return path;
    }

    private static JsonObject ReadJson(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        // Malformed JSON throws from the parser; valid JSON that is not an object throws
        // InvalidDataException.
        return JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new InvalidDataException($"整合包中的 {entry.FullName} 无效。");
    }

    /// <summary>
    /// Null unless the key holds a JSON string; numbers, objects and missing keys all give null.
    /// </summary>
    private static string? Text(JsonNode? node, string key)
        => node is JsonObject obj && obj[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private static string Sha1(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex, compared case-insensitively by DownloadPackFileAsync.
        return Convert.ToHexStringLower(SHA1.HashData(stream));
    }
}
