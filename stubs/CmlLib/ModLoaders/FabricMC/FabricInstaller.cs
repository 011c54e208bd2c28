// Stands in for CmlLib's Fabric loader support: Fabric's meta service lists the loader builds for
// a game version and serves each one's version JSON, which inherits from the vanilla version.
namespace CmlLib.Core.ModLoaders.FabricMC;

public sealed record FabricLoader(string Version, bool Stable);

public class FabricInstaller(HttpClient httpClient)
{
    private const string MetaRoot = "https://meta.fabricmc.net/v2/versions/loader/";

    public async Task<IReadOnlyList<FabricLoader>> GetLoaders(string gameVersion, CancellationToken cancellationToken = default)
    {
        var builds = await Json.GetAsync(httpClient, MetaRoot + Uri.EscapeDataString(gameVersion), cancellationToken);
        return [.. builds.AsArray().Select(build => build?["loader"])
            .Select(loader => new FabricLoader(Json.Str(loader, "version") ?? "", Json.Bool(loader, "stable")))];
    }

    /// <summary>Writes the loader's version JSON into the game folder; returns the version id.</summary>
    public async Task<string> InstallAsync(string gameVersion, string loaderVersion, MinecraftLauncher launcher, CancellationToken cancellationToken = default)
    {
        var profile = await Json.GetAsync(httpClient,
            $"{MetaRoot}{Uri.EscapeDataString(gameVersion)}/{Uri.EscapeDataString(loaderVersion)}/profile/json", cancellationToken);
        string id = Json.Str(profile, "id") ?? throw new InvalidDataException("Fabric 版本 JSON 缺少 id。");
        Json.WriteFile(launcher.GetVersionJsonPath(id), profile);
        return id;
    }
}
