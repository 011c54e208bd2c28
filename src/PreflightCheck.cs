/*
 * Builds the list of preflight results for one game instance before launch. Each entry pairs a
 * category label, a message, a severity level and an optional fix action with its button text. Run
 * goes through a fixed sequence of checks: installed files, the configured Java and its major
 * version, the game directory, free disk space, memory allocation, 32-bit Java limits, path
 * characters and path length, mod jars and recent crash reports. Each check appends at most one
 * item. The Java detection result is carried forward, so the version and bit-width checks add
 * nothing when detection did not succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxmeTia;

/// <summary>
/// 启动前自检：把常见的启动失败点，在游戏启动前一次性列给玩家。
/// </summary>
internal static class PreflightCheck
{
    /// <summary>
    /// Items come back in the order the checks run, which is the order the window shows.
    /// gameDirectory drives the directory, disk, path-character, mods and crash checks, while
    /// instance.GameDirectory locates the version files.
    /// </summary>
    public static PreflightItem[] Run(
        GameInstance instance,
        string gameDirectory,
        string javaPath,
        int memoryMb,
        int recommendedMemoryMb)
    {
        var items = new List<PreflightItem>();

        string? version = instance.InstalledVersion;
        if (string.IsNullOrEmpty(version))
        {
            items.Add(new PreflightItem("游戏文件", "尚未安装，首次启动会自动下载安装。", PreflightLevel.Warning, PreflightFix.None));
        }
        else
        {
            string versionJson = Path.Combine(instance.GameDirectory, "versions", version, $"{version}.json");
            if (!File.Exists(versionJson))
            {
                items.Add(new PreflightItem("游戏文件", $"缺少版本文件 {version}.json，需要修复安装。", PreflightLevel.Error, PreflightFix.Reinstall, "修复安装"));
            }
            else
            {
                // The client jar is demanded only for a vanilla loader whose installed version
                // equals the requested one; otherwise an existing version json is enough. Example:
                // Vanilla, Version "1.20.1", InstalledVersion "1.20.1" and no
                // versions/1.20.1/1.20.1.jar gives an Error with Reinstall.
                bool needsClientJar = instance.EffectiveLoader == LoaderKind.Vanilla
                    && version == instance.Version
                    && !File.Exists(Path.Combine(instance.GameDirectory, "versions", instance.Version, $"{instance.Version}.jar"));

                items.Add(needsClientJar
                    ? new PreflightItem("游戏文件", $"缺少客户端 {instance.Version}.jar，需要修复安装。", PreflightLevel.Error, PreflightFix.Reinstall, "修复安装")
                    : new PreflightItem("游戏文件", "版本文件与客户端文件齐全。", PreflightLevel.Ok, PreflightFix.None));
            }
        }

        int? detectedMajor = null;
        JavaRuntimeInfo? javaInfo = null;
        // Whitespace and surrounding double quotes are stripped, so a quoted pasted path still
        // resolves. A null javaPath becomes empty and lands in the unspecified branch.
        string javaTrimmed = (javaPath ?? "").Trim().Trim('"');

        if (javaTrimmed.Length == 0)
        {
            items.Add(new PreflightItem("Java 运行时", "未指定 Java，启动时将使用启动器自动准备的 Java。", PreflightLevel.Warning, PreflightFix.JavaSettings, "选择 Java"));
        }
        else if (!File.Exists(javaTrimmed))
        {
            items.Add(new PreflightItem("Java 运行时", $"配置的 Java 不存在：{javaTrimmed}。请重新选择，或清空该项改用自动准备。", PreflightLevel.Error, PreflightFix.JavaSettings, "选择 Java"));
        }
        else if (JavaRuntimeDetector.TryDetect(javaTrimmed, out var info))
        {
            // Only this branch fills javaInfo and detectedMajor, so the version and 32-bit checks
            // below run only after a successful detection.
            javaInfo = info;
            detectedMajor = info.Major;
            items.Add(new PreflightItem("Java 运行时", $"Java {info.Major}{BitWidthLabel(info)} · {javaTrimmed}", PreflightLevel.Ok, PreflightFix.None));
        }
        else
        {
            items.Add(new PreflightItem("Java 运行时", $"无法运行或识别该 Java：{javaTrimmed}。请重新选择可用的 java.exe / javaw.exe。", PreflightLevel.Error, PreflightFix.JavaSettings, "选择 Java"));
        }

        int requiredMajor = JavaRuntimeDetector.RequiredJavaMajor(instance.Version);
        if (detectedMajor is int major)
        {
            // Below the requirement is an Error, and more than 8 above it is only a Warning. With
            // requiredMajor 17: Java 8 errors, Java 21 is Ok, and Java 26 warns because 26 > 25.
            if (major < requiredMajor)
            {
                items.Add(new PreflightItem("Java 版本", $"Minecraft {instance.Version} 建议 Java {requiredMajor}+，当前为 Java {major}，可能无法启动。", PreflightLevel.Error, PreflightFix.JavaSettings, "选择 Java"));
            }
            else if (major > requiredMajor + 8)
            {
                items.Add(new PreflightItem("Java 版本", $"当前 Java {major} 高于游戏推荐版本（Java {requiredMajor}+），一般可用；若启动失败可换低版本。", PreflightLevel.Warning, PreflightFix.JavaSettings, "选择 Java"));
            }
            else
            {
                items.Add(new PreflightItem("Java 版本", $"Java {major} 满足 Java {requiredMajor}+ 要求。", PreflightLevel.Ok, PreflightFix.None));
            }
        }

        // A missing directory counts as Ok and skips the writability probe.
        if (!Directory.Exists(gameDirectory))
        {
            items.Add(new PreflightItem("游戏目录", "实例目录不存在，启动前会自动创建。", PreflightLevel.Ok, PreflightFix.None));
        }
        else if (!LauncherData.IsDirectoryWritable(gameDirectory))
        {
            items.Add(new PreflightItem("游戏目录", "目录不可写，可能无法保存存档与日志。", PreflightLevel.Error, PreflightFix.OpenGameDirectory, "查看目录"));
        }
        else
        {
            items.Add(new PreflightItem("游戏目录", "目录可读写。", PreflightLevel.Ok, PreflightFix.None));
        }

        try
        {
            // The root is taken from the full path, so a relative gameDirectory is first resolved
            // against the current directory. The fallback root is used only when GetPathRoot
            // returns null.
            string root = Path.GetPathRoot(Path.GetFullPath(gameDirectory)) ?? "C:\\";
            var drive = new DriveInfo(root);
            // A drive that is not ready adds no item, and the listed exceptions are swallowed, so
            // the disk entry can be absent from the result.
            if (drive.IsReady)
            {
                long free = drive.AvailableFreeSpace;
                // The threshold is 1536 MiB: 1,000 MiB free gives a Warning, and 5 GiB free gives
                // Ok with the root and the formatted size.
                if (free < 1536L * 1024 * 1024)
                {
                    items.Add(new PreflightItem("磁盘空间", $"剩余 {Bytes(free)}，可能不足以保存存档/日志（建议至少 2 GB）。", PreflightLevel.Warning, PreflightFix.None));
                }
                else
                {
                    items.Add(new PreflightItem("磁盘空间", $"{root} 剩余 {Bytes(free)}。", PreflightLevel.Ok, PreflightFix.None));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
        }

        // When PhysicalMemoryMb returns 0, the 80% comparison is skipped, so any allocation of
        // 1024 MB or more is Ok. With 16384 MB physical the limit is 13107.2, so 14000 MB errors
        // and 8192 MB is Ok.
        int totalPhysicalMb = PhysicalMemoryMb();
        if (memoryMb < 1024)
        {
            items.Add(new PreflightItem("内存分配", $"当前分配 {memoryMb} MB，过小容易崩溃或加载卡顿。", PreflightLevel.Warning, PreflightFix.MemoryAdjust, "调整为推荐值"));
        }
        else if (totalPhysicalMb > 0 && memoryMb > totalPhysicalMb * 0.8)
        {
            items.Add(new PreflightItem("内存分配", $"当前分配 {memoryMb} MB，超过物理内存的 80%，可能导致系统卡死。", PreflightLevel.Error, PreflightFix.MemoryAdjust, $"调整为 {recommendedMemoryMb} MB"));
        }
        else
        {
            items.Add(new PreflightItem("内存分配", $"{memoryMb} MB（物理内存 {totalPhysicalMb} MB）。", PreflightLevel.Ok, PreflightFix.None));
        }

        // The property pattern is false for null javaInfo or for Is32Bit false, and exactly 1536
        // MB still passes.
        if (javaInfo is { Is32Bit: true } && memoryMb > 1536)
        {
            items.Add(new PreflightItem(
                "Java 位宽",
                "当前使用 32 位 Java，最多只能分配约 1.5 GB 内存；" +
                $"当前设置 {memoryMb} MB，游戏可能因内存分配失败而无法启动。" +
                "请更换 64 位 Java，或把分配内存降到 1536 MB 以下。",
                PreflightLevel.Error,
                PreflightFix.JavaSettings,
                "更换 64 位 Java"));
        }

        // Any UTF-16 code unit above 127 counts, so a single accented letter or CJK character
        // triggers the warning.
        bool nonAscii = gameDirectory.Any(character => character > 127);
        if (nonAscii)
        {
            items.Add(new PreflightItem("路径字符", "游戏目录包含中文或特殊字符，极少数旧版可能乱码；如遇问题可换英文路径。", PreflightLevel.Warning, PreflightFix.None));
        }
        else
        {
            items.Add(new PreflightItem("路径字符", "路径均为英文/数字。", PreflightLevel.Ok, PreflightFix.None));
        }

        // Windows 的 MAX_PATH 是 260 字符。游戏会创建 mods/、versions/xxx/、saves/ 等一长串子路径。
        // 数据目录越深，文件就越容易撞到这个上限，导致个别文件创建失败——崩溃日志里什么都看不出来。
        try
        {
            // The game directory and, when a version is installed, versions/<version> under
            // instance.GameDirectory are both measured, and the longer decides: above 260 is an
            // Error, 241–260 a Warning, 240 or less Ok. Any of the caught exceptions drops the
            // item.
            string fullGameDirectory = Path.GetFullPath(gameDirectory);
            string fullVersionDirectory = string.IsNullOrEmpty(version)
                ? fullGameDirectory
                : Path.Combine(Path.GetFullPath(instance.GameDirectory), "versions", version);
            int longestPath = Math.Max(fullGameDirectory.Length, fullVersionDirectory.Length);

            if (longestPath > 260)
            {
                items.Add(new PreflightItem(
                    "路径长度",
                    $"游戏目录或版本目录长度达到 {longestPath} 字符（超过 260），部分文件可能无法创建或读取。"
                    + "建议把数据目录移动到更短的路径（例如 D:\\Minecraft）后重试。",
                    PreflightLevel.Error,
                    PreflightFix.OpenGameDirectory,
                    "查看目录"));
            }
            else if (longestPath > 240)
            {
                items.Add(new PreflightItem(
                    "路径长度",
                    $"游戏目录或版本目录长度达到 {longestPath} 字符（接近 260 上限），个别文件可能创建失败。"
                    + "建议移动数据目录或缩短路径。",
                    PreflightLevel.Warning,
                    PreflightFix.OpenGameDirectory,
                    "查看目录"));
            }
            else
            {
                items.Add(new PreflightItem("路径长度", $"路径长度 {longestPath} 字符，未接近 Windows 260 字符上限。", PreflightLevel.Ok, PreflightFix.None));
            }
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
        }

        string modsDirectory = Path.Combine(gameDirectory, "mods");
        if (Directory.Exists(modsDirectory))
        {
            // Only top-level *.jar files are enumerated, and the Exists filter drops entries that
            // no longer exist when checked.
            var modFiles = Directory.EnumerateFiles(modsDirectory, "*.jar")
                .Select(path => new FileInfo(path))
                .Where(file => file.Exists)
                .ToArray();

            // A zero length is the only damage signal. The message counts all empty jars but names
            // at most the first three, so five empty jars report 5 and list three names.
            var suspicious = modFiles.Where(file => file.Length == 0).ToArray();
            if (suspicious.Length > 0)
            {
                items.Add(new PreflightItem("模组文件", $"发现 {suspicious.Length} 个 0 字节的 jar（可能下载中断）：{string.Join("、", suspicious.Take(3).Select(file => file.Name))}", PreflightLevel.Warning, PreflightFix.OpenMods, "查看模组"));
            }
            else
            {
                items.Add(new PreflightItem("模组文件", modFiles.Length == 0 ? "未安装额外模组。" : $"检测到 {modFiles.Length} 个模组文件，未发现明显损坏。", PreflightLevel.Ok, PreflightFix.None));
            }
        }

        string crashDirectory = Path.Combine(gameDirectory, "crash-reports");
        if (Directory.Exists(crashDirectory))
        {
            // A report is recent when it was last written within three days of local now. The item
            // appears only if at least one report is recent, so no entry means none were found or
            // the folder is missing.
            var recentCrashes = Directory.EnumerateFiles(crashDirectory, "*.txt")
                .Select(path => new FileInfo(path))
                .Where(file => file.Exists && file.LastWriteTime > DateTime.Now.AddDays(-3))
                .ToArray();

            if (recentCrashes.Length > 0)
            {
                items.Add(new PreflightItem("最近崩溃", $"近三天有 {recentCrashes.Length} 份崩溃报告，可先查看是否有已知问题。", PreflightLevel.Warning, PreflightFix.OpenCrashReports, "查看报告"));
            }
        }

        return items.ToArray();
    }

    /// <summary>
    /// Returns an empty suffix when the detector could not tell the bit width, leaving just the
    /// major version and path in the Java line.
    /// </summary>
    private static string BitWidthLabel(JavaRuntimeInfo info)
    {
        if (!info.BitWidthKnown)
        {
            return "";
        }

        return info.Is64Bit ? "（64 位）" : "（32 位）";
    }

    /// <summary>
    /// 读取物理内存总量（MB），读不到返回 0。
    /// </summary>
    public static int PhysicalMemoryMb()
    {
        try
        {
            // TotalAvailableMemoryBytes is the memory the GC reports as available, which can
            // reflect a process limit rather than installed RAM. The value is truncated to whole
            // MB, so 17,179,869,184 bytes gives 16384, and a non-positive value maps to 0.
            var info = GC.GetGCMemoryInfo();
            long totalBytes = info.TotalAvailableMemoryBytes;
            return totalBytes > 0 ? (int)(totalBytes / (1024 * 1024)) : 0;
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Chooses the largest unit the value reaches, using 1024 steps and at most one decimal:
    /// 1,610,612,736 bytes is "1.5 GB", and 524,288 is "512 KB".
    /// </summary>
    private static string Bytes(long value)
    {
        return value >= 1024L * 1024 * 1024
            ? $"{value / (1024.0 * 1024 * 1024):0.#} GB"
            : value >= 1024 * 1024
                ? $"{value / (1024.0 * 1024):0.#} MB"
                : $"{value / 1024.0:0.#} KB";
    }
}
