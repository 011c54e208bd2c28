/*
 * Picks a fixed list of Modrinth project slugs for the instance's effective loader and installs
 * each one, with its required dependencies, into the game's mods folder. InstallAsync reads the
 * local mods once and skips any slug that already matches a local mod id. For the rest it asks
 * ModrinthApi for versions that fit the game version and loader, expands the first returned
 * version into downloads, and fetches each file that is not already present. Progress goes out
 * through the report callback, and the token is checked before each mod and before each file. The
 * returned count is files downloaded, dependencies included, not mods.
 */
using System.IO;

namespace IxmeTia;

/// <summary>
/// 开启了“综合优化”时要补装的渲染/性能 mod 及其 Modrinth 标识。
/// </summary>
internal static class OptimizationMods
{
    private static readonly (string Slug, string Name)[] Fabric =
    [
        ("sodium", "Sodium"),
        ("iris", "Iris 光影"),
        ("lithium", "Lithium"),
        ("krypton", "Krypton")
    ];

    private static readonly (string Slug, string Name)[] Forge =
    [
        ("embeddium", "Embeddium"),
        ("oculus", "Oculus 光影"),
        ("ferrite-core", "FerriteCore"),
        ("modernfix", "ModernFix")
    ];

    private static readonly (string Slug, string Name)[] NeoForge =
    [
        ("sodium", "Sodium"),
        ("iris", "Iris 光影"),
        ("ferrite-core", "FerriteCore"),
        ("modernfix", "ModernFix")
    ];

    /// <summary>
    /// Loaders other than the three listed map to an empty array, so NamesFor returns nothing and
    /// InstallAsync returns 0 before it creates any folder.
    /// </summary>
    private static (string Slug, string Name)[] For(LoaderKind loader) => loader switch
    {
        LoaderKind.Fabric => Fabric,
        LoaderKind.Forge => Forge,
        LoaderKind.NeoForge => NeoForge,
        _ => []
    };

    public static string[] NamesFor(LoaderKind loader) =>
        For(loader).Select(item => item.Name).ToArray();

    public static async Task<int> InstallAsync(
        GameInstance instance,
        string gameDirectory,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        (string slug, string name)[] list = For(instance.EffectiveLoader);
        if (list.Length == 0)
        {
            return 0;
        }

        string modsDir = Path.Combine(gameDirectory, "mods");
        Directory.CreateDirectory(modsDir);
        // The normalised full path is the reference that the per-file containment check below
        // compares against.
        string modsRoot = Path.GetFullPath(modsDir);
        LocalMod[] mods = new LocalMods(gameDirectory).Read(false);
        // The project set is computed once, before the loop. Files downloaded during this run are
        // caught by the File.Exists check instead, so a dependency shared by two listed mods is
        // fetched only once.
        HashSet<string> projects = await ModrinthApi.GetInstalledProjectsAsync(mods, cancellationToken);

        int installed = 0;
        foreach ((string slug, string name) in list)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A mod already installed under this id (an older or disabled copy) is left alone.
            if (mods.Any(mod => slug.Equals(mod.Id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            report($"正在查询 {name}…");

            ModrinthVersion[] versions =
                await ModrinthApi.GetVersionsAsync(slug, instance.Version, instance.EffectiveLoader, cancellationToken);
            if (versions.Length == 0)
            {
                report($"{name}：没有适配 {instance.Version} 的版本，已跳过");
                continue;
            }

            // 同时取下必需的依赖。
            List<ModrinthDownload> all =
                await ModrinthApi.ExpandDependenciesAsync(versions[0], instance.Version, instance.EffectiveLoader, cancellationToken);

            foreach (ModrinthDownload download in all)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A filename with a separator or '..' resolves somewhere else. For example,
                // 'x/../../a.jar' ends up in the game directory, whose path differs from modsRoot,
                // so the file is skipped.
                string destination = Path.GetFullPath(Path.Combine(modsRoot, download.Filename));
                if (!string.Equals(Path.GetDirectoryName(destination), modsRoot, StringComparison.OrdinalIgnoreCase))
                {
                    report($"{download.Filename}：文件名无效，已跳过");
                    continue;
                }

                // An existing file with the same name, or any installed file of the same Modrinth
                // project, is kept as is. It is neither overwritten nor counted, so a second run
                // installs nothing new and no mod id gets a second jar.
                if (File.Exists(destination) || projects.Contains(download.ProjectId))
                {
                    continue;
                }

                report($"正在下载 {download.Filename}…");
                await ModrinthApi.DownloadAsync(download, destination, cancellationToken);
                installed++;
            }
        }

        return installed;
    }
}
