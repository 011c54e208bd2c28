/*
 * Lists the installable loader versions for one game version, for Fabric, Forge, NeoForge or
 * OptiFine, as LoaderVersion entries with a Chinese label that marks each entry's channel. Fabric,
 * Forge and NeoForge come from the CmlLib installers through one shared HttpClient. OptiFine is
 * scraped from its download page, and each entry also carries its own download link.
 */
using System.Text.RegularExpressions;
using CmlLib.Core;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.ModLoaders.FabricMC;

namespace IxmeTia;

static class LoaderCatalog
{
    internal const string OptiFineSite = "https://optifine.net/downloads";

    /// <summary>
    /// One client serves every installer and the OptiFine page fetch, and each request gives up
    /// after 18 seconds.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(18) };

    public static async Task<LoaderVersion[]> LoadAsync(LoaderKind loader, string gameVersion, CancellationToken cancellationToken)
    {
        // Accepts only 1 to 48 letters, digits, dots, underscores or hyphens, and returns an empty
        // array before any network call otherwise; the OptiFine file-name prefix is built from
        // this string.
        if (!Regex.IsMatch(gameVersion, @"\A[A-Za-z0-9._-]{1,48}\z", RegexOptions.CultureInvariant))
            return [];
        // Built for every call, but only the Forge and NeoForge branches use it, with its own
        // folder under the launcher root.
        var launcher = new MinecraftLauncher(Path.Combine(LauncherData.Root, "loader-catalog"));
        // WaitAsync lets the token end the wait; the installer calls themselves get no token.
        // Fabric lists stable builds first, Forge keeps only builds with an installer file and
        // puts recommended, then latest builds first, and NeoForge keeps the library's order and
        // is labelled by a "beta" in the name.
        return loader switch
        {
            LoaderKind.Fabric => (await new FabricInstaller(Http).GetLoaders(gameVersion).WaitAsync(cancellationToken))
                .Where(item => !string.IsNullOrWhiteSpace(item.Version))
                .OrderByDescending(item => item.Stable)
                .Select(item => new LoaderVersion(item.Version, item.Stable ? "稳定版" : "预览版"))
                .ToArray(),
            LoaderKind.Forge => (await new ForgeInstaller(launcher, Http).GetForgeVersions(gameVersion).WaitAsync(cancellationToken))
                .Where(item => item.GetInstallerFile() is not null)
                .OrderByDescending(item => item.IsRecommendedVersion)
                .ThenByDescending(item => item.IsLatestVersion)
                .Select(item => new LoaderVersion(item.ForgeVersionName, item.IsRecommendedVersion ? "推荐版" : item.IsLatestVersion ? "最新版" : ""))
                .ToArray(),
            LoaderKind.NeoForge => (await new NeoForgeInstaller(launcher, Http).GetNeoForgeVersions(gameVersion).WaitAsync(cancellationToken))
                .Select(item => new LoaderVersion(item.NeoForgeVersionName, item.NeoForgeVersionName.Contains("beta", StringComparison.OrdinalIgnoreCase) ? "测试版" : "稳定版"))
                .ToArray(),
            LoaderKind.OptiFine => await LoadOptiFineAsync(gameVersion, cancellationToken),
            _ => [],
        };
    }

    private static async Task<LoaderVersion[]> LoadOptiFineAsync(string version, CancellationToken cancellationToken)
    {
        var page = await Http.GetStringAsync(OptiFineSite, cancellationToken);
        // Collects jar names from adloadx links on the page, deduplicated case-insensitively.
        var matches = Regex.Matches(page, @"\badloadx\?f=(?<file>[A-Za-z0-9._-]+\.jar)", RegexOptions.IgnoreCase);
        var prefix = "OptiFine_" + version + "_";
        // Example for version 1.20.1: "preview_OptiFine_1.20.1_HD_U_I6_pre1.jar" matches the
        // preview prefix, becomes "OptiFine_1.20.1_HD_U_I6_pre1.jar" once "preview_" is stripped,
        // is sliced past the 16-character prefix and before ".jar", and shows as "HD U I6 pre1"
        // with a preview label.
        return matches.Select(item => item.Groups["file"].Value).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(file => file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                           || file.StartsWith("preview_" + prefix, StringComparison.OrdinalIgnoreCase))
            .Select(file => new
            {
                File = file,
                Build = file.Replace("preview_", "", StringComparison.OrdinalIgnoreCase)
            })
            .Select(item => new { item.File, Name = item.Build[prefix.Length..^4].Replace('_', ' ') })
            .Select(item => new LoaderVersion(
                item.Name,
                item.File.StartsWith("preview_", StringComparison.OrdinalIgnoreCase) ? "预览版" : "稳定版",
                new($"https://optifine.net/adloadx?f={Uri.EscapeDataString(item.File)}")))
            .ToArray();
    }
}
