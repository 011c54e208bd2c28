// Stands in for CmlLib's Forge installer: Forge's published version list and promotions, and
// installing a build from its installer jar.
using System.Text.Json.Nodes;

namespace CmlLib.Core.Installer.Forge;

public class ForgeInstaller(MinecraftLauncher launcher, HttpClient httpClient)
{
    private const string FilesRoot = "https://files.minecraftforge.net/net/minecraftforge/forge/";
    private const string MavenRoot = "https://maven.minecraftforge.net/net/minecraftforge/forge/";

    /// <summary>The Forge builds for a game version, newest first.</summary>
    public async Task<IReadOnlyList<ForgeVersion>> GetForgeVersions(string gameVersion, CancellationToken cancellationToken = default)
    {
        var builds = await Json.GetAsync(httpClient, FilesRoot + "maven-metadata.json", cancellationToken);
        var promotions = (await Json.GetAsync(httpClient, FilesRoot + "promotions_slim.json", cancellationToken))["promos"];
        string? recommended = Json.Str(promotions, gameVersion + "-recommended");
        string? latest = Json.Str(promotions, gameVersion + "-latest");
        // Maven versions read "<game>-<forge>", some old ones with a "-<game>" suffix too.
        bool IsPromoted(string name, string? promoted) => promoted is not null && (name == promoted || name.StartsWith(promoted + "-", StringComparison.Ordinal));
        return [.. (builds[gameVersion] as JsonArray ?? []).Select(item => item?.GetValue<string>()).OfType<string>()
            .Where(full => full.StartsWith(gameVersion + "-", StringComparison.Ordinal)).Reverse()
            .Select(full => full[(gameVersion.Length + 1)..])
            .Select(name => new ForgeVersion(gameVersion, name, IsPromoted(name, recommended), IsPromoted(name, latest)))];
    }

    /// <summary>Installs a Forge build; javaPath runs the installer's processors. Returns the version id.</summary>
    public Task<string> InstallAsync(string gameVersion, string forgeVersion, string javaPath, Action<InstallProgress>? progress, CancellationToken cancellationToken = default)
        => InstallerJar.InstallAsync(launcher, httpClient, InstallerUrl(gameVersion + "-" + forgeVersion), javaPath, progress, cancellationToken);

    internal static string InstallerUrl(string full) => $"{MavenRoot}{full}/forge-{full}-installer.jar";
}

public class ForgeVersion(string minecraftVersionName, string forgeVersionName, bool isRecommendedVersion, bool isLatestVersion)
{
    public string MinecraftVersionName { get; } = minecraftVersionName;
    public string ForgeVersionName { get; } = forgeVersionName;
    public bool IsRecommendedVersion { get; } = isRecommendedVersion;
    public bool IsLatestVersion { get; } = isLatestVersion;

    /// <summary>The installer jar; Forge has published installers since Minecraft 1.6, so older builds have none.</summary>
    public ForgeVersionFile? GetInstallerFile()
    {
        var parts = MinecraftVersionName.Split('.', '-');
        bool hasInstaller = parts.Length > 1 && int.TryParse(parts[0], out int major) && int.TryParse(parts[1], out int minor) && (major > 1 || minor >= 6);
        return hasInstaller ? new ForgeVersionFile("installer", ForgeInstaller.InstallerUrl(MinecraftVersionName + "-" + ForgeVersionName)) : null;
    }
}

public sealed record ForgeVersionFile(string Type, string Url);
