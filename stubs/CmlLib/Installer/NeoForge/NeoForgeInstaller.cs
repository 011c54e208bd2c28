// Stands in for CmlLib's NeoForge installer: NeoForge's maven version list, and installing a build
// from its installer jar (the same installer format as Forge's).
using System.Text.Json.Nodes;
using CmlLib.Core.Installer.Forge;

namespace CmlLib.Core.Installer.NeoForge;

public class NeoForgeInstaller(MinecraftLauncher launcher, HttpClient httpClient)
{
    private const string VersionsUrl = "https://maven.neoforged.net/api/maven/versions/releases/net/neoforged/neoforge";

    /// <summary>The NeoForge builds for a game version, newest first.</summary>
    public async Task<IReadOnlyList<NeoForgeVersion>> GetNeoForgeVersions(string gameVersion, CancellationToken cancellationToken = default)
    {
        var versions = (await Json.GetAsync(httpClient, VersionsUrl, cancellationToken))["versions"] as JsonArray ?? [];
        // Builds are numbered after the game: 1.20.4 -> 20.4.x, 1.21 -> 21.0.x; game versions without the leading "1." keep their numbers.
        var parts = gameVersion.Split('.');
        string prefix = parts[0] == "1" && parts.Length > 1 ? $"{parts[1]}.{(parts.Length > 2 ? parts[2] : "0")}." : gameVersion + ".";
        return [.. versions.Select(item => item?.GetValue<string>()).OfType<string>()
            .Where(version => version.StartsWith(prefix, StringComparison.Ordinal)).Reverse()
            .Select(version => new NeoForgeVersion(version))];
    }

    /// <summary>Installs a NeoForge build; javaPath runs the installer's processors. Returns the version id.</summary>
    public Task<string> InstallAsync(string neoForgeVersion, string javaPath, Action<InstallProgress>? progress, CancellationToken cancellationToken = default)
        => InstallerJar.InstallAsync(launcher, httpClient,
            $"https://maven.neoforged.net/releases/net/neoforged/neoforge/{neoForgeVersion}/neoforge-{neoForgeVersion}-installer.jar",
            javaPath, progress, cancellationToken);
}

public sealed record NeoForgeVersion(string NeoForgeVersionName);
