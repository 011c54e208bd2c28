/*
 * Packs a desktop game instance into a zip for phone launchers. It first collects the mods and
 * config trees, a few loose settings files and, optionally, resource and shader packs, maps each
 * to an entry under .minecraft/ and sorts them by entry path. The archive is written to a sibling
 * .tmp file, together with a generated instance.json and an import guide, then moved over the
 * destination. The finally block deletes any leftover temp file, so a failed or cancelled export
 * leaves no partial zip at the target path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxmeTia;

/// <summary>
/// 【方境 IxmeTia / IxmeTia】手机端整合包导出。
/// 把一个桌面实例打成可直接投喂给手机启动器（FCL「导入整合包」/ Zalith Launcher 2「导入实例」）
/// 的 zip：.minecraft 内容按桌面版目录布局原样放入（mods/config/options.txt/servers.dat 等），
/// 并附带 instance.json（实例元数据）与 UTF-8 编码的导入说明.txt（导入指引）。
/// </summary>
internal static class MobileExport
{
    /// <summary>
    /// 始终导出的目录；存档等其余内容不入包。
    /// </summary>
    private static readonly string[] ContentFolders =
    {
        "mods",
        "config"
    };

    /// <summary>
    /// Taken from the game directory root only when present; missing ones are skipped without
    /// error.
    /// </summary>
    private static readonly string[] LooseFiles =
    {
        "options.txt",
        "servers.dat",
        "servers.dat_old",
        "usercache.json"
    };

    /// <param name="destinationZip">输出 zip 绝对路径（已存在则覆盖）。</param>
    /// <param name="includePacks">是否打包 resourcepacks/shaderpacks。</param>
    /// <param name="report">进度回调（当前文件 / 序号 / 总数）。</param>
    /// <returns>输出路径。</returns>
    public static async Task<string> ExportAsync(
        GameInstance instance,
        string destinationZip,
        bool includePacks,
        Action<GameProgress> report,
        CancellationToken cancellationToken)
    {
        var gameDir = instance.GameDirectory;
        // 先枚举要入包的源文件，再一次性算总数给进度条（避免边扫边打总数的视觉跳变）。
        var files = new List<(string Source, string Entry)>();
        foreach (var folder in ContentFolders)
        {
            var root = Path.Combine(gameDir, folder);
            if (!Directory.Exists(root)) continue;
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Entry names are relative to the game directory and use forward slashes, so
                // gameDir\mods\sub\a.jar becomes .minecraft/mods/sub/a.jar whatever the host
                // separator.
                var relative = Path.GetRelativePath(gameDir, file).Replace('\\', '/');
                files.Add((file, ".minecraft/" + relative));
            }
        }

        foreach (var loose in LooseFiles)
        {
            var file = Path.Combine(gameDir, loose);
            if (File.Exists(file)) files.Add((file, ".minecraft/" + loose));
        }

        if (includePacks)
        {
            foreach (var pack in new[] { "resourcepacks", "shaderpacks" })
            {
                var root = Path.Combine(gameDir, pack);
                if (!Directory.Exists(root)) continue;
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relative = Path.GetRelativePath(gameDir, file).Replace('\\', '/');
                    files.Add((file, ".minecraft/" + relative));
                }
            }
        }

        // 稳定顺序：条目按路径排序。
        files.Sort((left, right) => string.Compare(left.Entry, right.Entry, StringComparison.Ordinal));

        // 先写同目录临时 zip：任何中途异常都自动清理，绝不把半截 zip 留给玩家当成导出成功。
        var staging = destinationZip + ".tmp";
        try
        {
            // The archive must be disposed before the move so its central directory is written and
            // the file handle released; moving inside this block would relocate an unfinished zip.
            using (var zip = ZipFile.Open(staging, ZipArchiveMode.Create))
            {
                long done = 0;
                // With three collected files, total is 5, counting the two generated entries
                // written after the file loop.
                long total = files.Count + 2; // 源文件 + instance.json + 导入说明.txt

                foreach (var (source, entry) in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Fastest compression keeps large mod jars quick to pack. Each entry stream is
                    // closed at the end of its iteration before the next entry is created, because
                    // a ZipArchive in Create mode allows only one open entry at a time.
                    var archiveEntry = zip.CreateEntry(entry, CompressionLevel.Fastest);
                    await using var output = archiveEntry.Open();
                    await using var input = File.OpenRead(source);
                    await input.CopyToAsync(output, cancellationToken);
                    done++;
                    report(new GameProgress(Path.GetFileName(source), done, total));
                }

                // modCount counts every collected file under mods at any depth, not only jars.
                // loaderVersion becomes an empty string when unset, and exportedAt uses the
                // round-trip ISO 8601 format with the local offset.
                var meta = new Dictionary<string, object?>
                {
                    ["name"] = instance.Name,
                    ["version"] = instance.Version,
                    ["loader"] = instance.EffectiveLoader.ToString(),
                    ["loaderVersion"] = instance.LoaderVersion ?? "",
                    ["javaMajor"] = JavaRuntimeDetector.RequiredJavaMajor(instance.Version),
                    ["exportedAt"] = DateTimeOffset.Now.ToString("o"),
                    ["tool"] = "IxmeTia " + AppFeed.Version,
                    ["modCount"] = files.Count(item => item.Entry.StartsWith(
                        ".minecraft/mods/", StringComparison.Ordinal)),
                    ["includesPacks"] = includePacks
                };
                var metaEntry = zip.CreateEntry("instance.json", CompressionLevel.Optimal);
                await using (var output = metaEntry.Open())
                {
                    await JsonSerializer.SerializeAsync(
                        output, meta, new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
                }

                var readmeEntry = zip.CreateEntry("导入说明.txt", CompressionLevel.Optimal);
                // The guide is written as UTF-8 with a byte-order mark; disposing the writer also
                // closes the entry stream before the archive closes.
                await using (var writer = new StreamWriter(readmeEntry.Open(), new UTF8Encoding(true)))
                {
                    await writer.WriteAsync(BuildReadme(instance, includePacks));
                }
            }

            // overwrite: true replaces an existing zip at the destination; after a successful move
            // the staging path no longer exists, so the cleanup below finds nothing to delete.
            File.Move(staging, destinationZip, overwrite: true);
            return destinationZip;
        }
        finally
        {
            try
            {
                if (File.Exists(staging)) File.Delete(staging);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // staging 已毁不影响结果；若这里抛掩盖了真正的导出失败，
                // 用户会看到一条清理错误而非原因，所以不得传播。
            }
        }
    }

    /// <summary>
    /// Builds the import guide from instance details, the Java major from JavaRuntimeDetector, a
    /// local timestamp and step lists for both phone launchers. The packs mention is added only
    /// when includePacks is true.
    /// </summary>
    private static string BuildReadme(GameInstance instance, bool includePacks)
    {
        var javaMajor = JavaRuntimeDetector.RequiredJavaMajor(instance.Version);
        var builder = new StringBuilder();
        builder.AppendLine("方境 IxmeTia · 手机端导入说明");
        builder.AppendLine("=====================================");
        builder.AppendLine();
        builder.AppendLine($"实例：{instance.Name}");
        builder.AppendLine($"Minecraft 版本：{instance.Version}");
        builder.AppendLine($"加载器：{instance.EffectiveLoader}"
            + (string.IsNullOrEmpty(instance.LoaderVersion) ? "" : " " + instance.LoaderVersion));
        builder.AppendLine($"推荐 Java：{javaMajor}+（手机启动器里选择对应 Java 版本，Fabric 一般选 Java {javaMajor}）");
        builder.AppendLine($"导出时间：{DateTime.Now:yyyy-MM-dd HH:mm}");
        builder.AppendLine();
        builder.AppendLine("【FCL（Fold Craft Launcher）】");
        builder.AppendLine("1. 把本 zip 通过数据线 / 文件管理器传到手机；");
        builder.AppendLine("2. 打开 FCL → 版本列表 → 右上角菜单 → 「导入整合包」→ 选择本 zip；");
        builder.AppendLine("3. 导入后选择该实例，在「设置」里选 Java 版本与渲染器（Fabric 推荐 Vulkan/GL4ES 按机型尝试）；");
        builder.AppendLine("4. 首次启动会解压并补全游戏文件，请耐心等待。");
        builder.AppendLine();
        builder.AppendLine("【Zalith Launcher 2 / ZL2】");
        builder.AppendLine("1. 把 zip 传到手机；");
        builder.AppendLine("2. ZL2 → 实例 → 导入 → 选择本 zip（或解压后把 .minecraft 目录放到启动器实例目录）；");
        builder.AppendLine("3. 选择对应 Java 版本后启动。");
        builder.AppendLine();
        builder.AppendLine("【注意】");
        builder.AppendLine("- 本包已包含 mods、config、options.txt 与服务器列表" + (includePacks ? "、资源包与光影" : "") + "；");
        builder.AppendLine("- 手机端性能有限：Sodium/Iris 等优化模组建议保留，光影按机型谨慎启用；");
        builder.AppendLine("- 皮肤站/正版登录在手机启动器里需要单独配置，本包不包含账号信息；");
        builder.AppendLine("- 存档（saves）默认不导出，如需跨端存档请在「世界」页单独备份后手动拷贝。");
        return builder.ToString();
    }
}
