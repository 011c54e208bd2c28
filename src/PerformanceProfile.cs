/*
 * Probes the machine's RAM, CPU name, display adapters and Windows version through Win32 and the
 * registry. It then turns those figures, the instance's mod count and its configured heap into a
 * list of advice items. Read builds a HardwareInfo from GlobalMemoryStatusEx, the registry and
 * EnumerateGpus. Recommend feeds that into RecommendMemoryMb and HasGpuPreference to choose each
 * item. ApplyGpuPreference and BuildJvmPrescription carry out the GPU and JVM items. The GPU write
 * and the GPU check resolve the same executable path, so a written preference is found on the next
 * check.
 */
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace IxmeTia;

/// <summary>硬件探测 + 启动前性能处方（提示 / 优化）。</summary>
internal static class PerformanceProfile
{
    /// <summary>
    /// Mirrors the native MEMORYSTATUSEX layout field for field; sequential layout keeps the order
    /// the API fills in, so reordering or retyping a field would shift every value after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MemoryStatus
    {
        /// <summary>
        /// Must hold the struct's byte size before the call; Read sets it from Marshal.SizeOf, as
        /// the API requires.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        /// <summary>
        /// Total physical memory in bytes, which Read converts to whole megabytes.
        /// </summary>
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>读取当前机器的 CPU、内存、显卡与系统描述（注册表 + Win32，无 WMI 依赖）。</summary>
    public static HardwareInfo Read()
    {
        // Stays 0 when the API call fails or reports no memory; Recommend treats 0 as unknown RAM
        // and then never raises the over-75% warning.
        var ramMb = 0;
        var mem = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (GlobalMemoryStatusEx(ref mem) && mem.TotalPhys > 0)
        {
            // Integer division floors to whole MiB: 17,045,651,456 bytes gives 16256 MB.
            ramMb = (int)(mem.TotalPhys / (1024UL * 1024UL));
        }

        // Only the first processor entry is read. A missing value yields the empty default, and a
        // blocked read makes SafeRead return null, which the ?? also turns into an empty string.
        var cpu = SafeRead(() => Microsoft.Win32.Registry
            .GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "")
            ?.ToString()?.Trim()) ?? "";

        // HasDedicatedGpu is true when any listed adapter name passes IsDedicated; with no
        // adapters it is false.
        var gpus = EnumerateGpus();
        var hasDedicated = gpus.Any(gpu => IsDedicated(gpu.Name));
        return new HardwareInfo(cpu, ramMb, gpus, DescribeOs(), hasDedicated);
    }

    /// <summary>从显卡设备类注册表直接读每块显卡的名称与驱动，跳过虚拟显示适配器。</summary>
    private static GpuInfo[] EnumerateGpus()
    {
        // Declared outside the try so adapters already added survive an exception partway through
        // the loop.
        var gpus = new List<GpuInfo>();
        try
        {
            using var displayClass = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (displayClass == null) return [];

            foreach (var sub in displayClass.GetSubKeyNames())
            {
                // Only purely numeric subkeys are treated as adapter entries; any other subkey
                // name is skipped.
                if (!sub.All(char.IsDigit)) continue;

                using var key = displayClass.OpenSubKey(sub);
                var name = key?.GetValue("DriverDesc")?.ToString();
                // Entries without a description can't be named or classified, so they are dropped
                // before the name filter.
                if (string.IsNullOrWhiteSpace(name)) continue;

                // 跳过虚拟 / 远程显示适配器
                if (name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Remote Display", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Idd", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Oray", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Parsec", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("虚拟", StringComparison.Ordinal) ||
                    name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A missing driver version becomes an empty string, which PerformanceWindow checks
                // on the first adapter before it shows a driver line.
                var driver = key?.GetValue("DriverVersion")?.ToString() ?? "";
                gpus.Add(new GpuInfo(name.Trim(), driver));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // 读取失败则返回已收集的列表
        }
        return gpus.ToArray();
    }

    /// <summary>按名称判断是否为独立显卡。</summary>
    private static bool IsDedicated(string name)
    {
        // Dedicated hints are checked first, so a name matching both lists counts as dedicated,
        // and a name matching neither also counts as dedicated because only an integrated hint
        // returns false. Example: "NVIDIA GeForce RTX 3060" returns true, while "Intel(R) UHD
        // Graphics 620" misses every dedicated hint, hits "Intel" and returns false.
        string[] dedicatedHints = ["NVIDIA", "GeForce", "RTX", "GTX", "Radeon", "RX", "Arc", "Intel Arc"];
        string[] integratedHints = ["Intel", "UHD", "Iris", "Vega", "Radeon Graphics", "AMD Radeon(TM) Graphics"];
        if (dedicatedHints.Any(hint => name.Contains(hint, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        return !integratedHints.Any(hint => name.Contains(hint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>从注册表读 Windows 版本名 + Build 号。</summary>
    private static string DescribeOs()
    {
        // The empty default and the fallback both collapse to an empty product name, which
        // switches the result to the build-only form.
        var productName = SafeRead(() => Microsoft.Win32.Registry
            .GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "")
            ?.ToString(), "") ?? "";
        // The build number comes from Environment.OSVersion rather than the registry; with an
        // empty product name and build 22631 the result is "Windows Build 22631".
        var build = System.Environment.OSVersion.Version.Build.ToString();
        return productName.Length > 0 ? $"{productName}（Build {build}）" : $"Windows Build {build}";
    }

    /// <summary>
    /// Runs a registry read and maps only security, I/O and access-denied exceptions to the
    /// fallback, which is null by default; any other exception still propagates.
    /// </summary>
    private static string? SafeRead(Func<string?> read, string? fallback = null)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return fallback;
        }
    }

    /// <summary>按实例 mod 数量与物理内存推荐 JVM 堆大小（MB）。</summary>
    public static int RecommendMemoryMb(HardwareInfo hardware, int modCount)
    {
        // A quarter of physical RAM, held between 2048 and 8192 MB. For example, 16384 MB of RAM
        // gives 4096, 8192 gives 2048 and 65536 gives 8192. Unknown RAM (0) gives 2048.
        var rec = Math.Clamp(hardware.RamMb / 4, 2048, 8192);
        // Above 150 mods the floor rises to 4096. Since rec is already at most 8192, this only
        // lifts values below 4096; for example, 8192 MB of RAM with 200 mods gives 4096.
        if (modCount > 150)
        {
            rec = Math.Clamp(rec, 4096, 10240);
        }
        return rec;
    }

    /// <summary>生成 G1GC 调优的 JVM 参数处方（按内存和模组数量加减）。</summary>
    public static string BuildJvmPrescription(int memoryMb, int modCount)
    {
        var parts = new List<string>
        {
            "-XX:+UseG1GC",
            "-XX:+ParallelRefProcEnabled",
            "-XX:MaxGCPauseMillis=200",
            "-XX:+UnlockExperimentalVMOptions",
            "-XX:+DisableExplicitGC",
            "-XX:G1NewSizePercent=30",
            "-XX:G1MaxNewSizePercent=40",
            "-XX:G1HeapRegionSize=8M",
            "-XX:G1ReservePercent=20",
            "-XX:G1HeapWastePercent=5",
            "-XX:G1MixedGCCountTarget=4",
            "-XX:InitiatingHeapOccupancyPercent=15",
            "-XX:G1MixedGCLiveThresholdPercent=90",
            "-XX:G1RSetUpdatingPauseTimePercent=5",
            "-XX:SurvivorRatio=32",
            "-XX:+PerfDisableSharedMem",
            "-XX:MaxTenuringThreshold=1"
        };
        // AlwaysPreTouch makes the JVM touch every heap page at startup; it is added only for
        // heaps of 6144 MB or more.
        if (memoryMb >= 6144)
        {
            parts.Add("-XX:+AlwaysPreTouch");
        }
        // Uses the same over-150-mod threshold as RecommendMemoryMb and Recommend.
        if (modCount > 150)
        {
            parts.Add("-XX:+UseStringDeduplication");
        }
        return string.Join(" ", parts);
    }

    /// <summary>为 Java 写入「高性能 GPU 首选项」（台式机 / 笔记本双显卡）。</summary>
    public static bool ApplyGpuPreference(string javaPath, out string message)
    {
        var exe = javaPath;
        try
        {
            // Prefers javaw.exe in the same directory. A malformed path leaves exe as given
            // instead of failing, and the existence check below then decides.
            var javaw = Path.Combine(Path.GetDirectoryName(javaPath) ?? "", "javaw.exe");
            if (File.Exists(javaw))
            {
                exe = javaw;
            }
        }
        catch (Exception pathEx) when (pathEx is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        if (!File.Exists(exe))
        {
            message = "找不到 Java 可执行文件，无法写入独显首选项。";
            return false;
        }

        try
        {
            // CreateSubKey opens the per-user key or creates it when absent, so a first write on a
            // machine without the key still works.
            using var reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\DirectX\UserGpuPreferences");
            if (reg == null)
            {
                message = "无法打开图形首选项注册表项。";
                return false;
            }
            // The executable's full path is the value name, so the preference applies to that
            // exact file; HasGpuPreference resolves the same path to look it up.
            reg.SetValue(exe, "GpuPreference=2;", RegistryValueKind.String);
            message = $"已把 {Path.GetFileName(exe)} 设为「高性能」GPU（{exe}）。重启游戏生效。";
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            message = "写入图形首选项失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>生成当前实例的性能处方列表。</summary>
    public static PerfItem[] Recommend(GameInstance instance, HardwareInfo hardware, int modCount, int memoryMb, string javaPath)
    {
        var items = new List<PerfItem>();

        var recMem = RecommendMemoryMb(hardware, modCount);
        // The too-small case wins; only a heap at or above the recommendation is tested against
        // 75% of RAM. Example: 8192 MB of RAM with no mods recommends 2048, so a 7000 MB heap
        // exceeds 6144 and gets the too-large warning. Both warnings use the recommendation as the
        // adjust target.
        if (memoryMb < recMem)
        {
            items.Add(new PerfItem("内存分配偏小", $"当前 {memoryMb} MB，按硬件与模组数量建议 {recMem} MB。",
                PreflightLevel.Warning, PerfAction.AdjustMemory, $"调整为 {recMem} MB"));
        }
        else if (memoryMb > hardware.RamMb * 0.75 && hardware.RamMb > 0)
        {
            items.Add(new PerfItem("内存分配过大", $"当前 {memoryMb} MB，超过物理内存 75%，可能导致系统卡顿。",
                PreflightLevel.Warning, PerfAction.AdjustMemory, $"调整为 {recMem} MB"));
        }
        else
        {
            items.Add(new PerfItem("内存分配", $"{memoryMb} MB，符合当前硬件建议。", PreflightLevel.Ok, PerfAction.None, ""));
        }

        // With two or more adapters the item is either a warning or an OK item. A single adapter
        // skips the preference check. The integrated-only warning needs at least one adapter and
        // none counted as dedicated. With no adapters, no GPU item is added.
        if (hardware.Gpus.Length >= 2 && !HasGpuPreference(javaPath))
        {
            items.Add(new PerfItem("双显卡未指定高性能 GPU",
                $"检测到 {hardware.Gpus.Length} 个显卡（{hardware.GpuText}）。Windows 可能用核显启动游戏，导致帧数很低。",
                PreflightLevel.Warning, PerfAction.GpuPreference, "写入独显首选项"));
        }
        else if (hardware.Gpus.Length >= 2)
        {
            items.Add(new PerfItem("双显卡优先级", "已为 Java 设置高性能 GPU。", PreflightLevel.Ok, PerfAction.None, ""));
        }
        else if (!hardware.HasDedicatedGpu && hardware.Gpus.Length > 0)
        {
            items.Add(new PerfItem("仅检测到核显", "未检测到独立显卡；建议降低渲染距离、关闭光影，或使用 Sodium 等优化模组。",
                PreflightLevel.Warning, PerfAction.None, ""));
        }

        // Added on every call, whatever JVM flags are already in use.
        items.Add(new PerfItem("JVM 参数处方",
            $"按 {memoryMb} MB 内存应用 G1GC 调优参数（暂停目标、区域大小、字符串去重），减少卡顿与内存抖动。",
            PreflightLevel.Warning, PerfAction.ApplyJvm, "应用 JVM 处方"));

        // Only Fabric, Forge and NeoForge instances get the install action; every other loader
        // value falls through to the vanilla message.
        if (instance.EffectiveLoader is LoaderKind.Fabric or LoaderKind.Forge or LoaderKind.NeoForge)
        {
            items.Add(new PerfItem("优化模组",
                $"当前为 {instance.EffectiveLoader} 实例，可一键安装 {string.Join(" / ", OptimizationMods.NamesFor(instance.EffectiveLoader))} 提升帧数。",
                PreflightLevel.Warning, PerfAction.InstallMods, "安装优化模组"));
        }
        else
        {
            items.Add(new PerfItem("优化模组", "原版实例无法直接安装优化模组；可使用 OptiFine 或改用 Fabric 实例。",
                PreflightLevel.Ok, PerfAction.None, ""));
        }

        // Above 150 mods the warning offers to open the mod list; with zero mods no mod-count item
        // is added.
        if (modCount > 150)
        {
            items.Add(new PerfItem("模组数量较多",
                $"当前 {modCount} 个模组，建议内存 ≥ 4 GB 并使用 Sodium/Lithium 等优化模组。",
                PreflightLevel.Warning, PerfAction.OpenMods, "查看模组"));
        }
        else if (modCount > 0)
        {
            items.Add(new PerfItem("模组数量", $"{modCount} 个模组，属于正常范围。", PreflightLevel.Ok, PerfAction.None, ""));
        }

        return items.ToArray();
    }

    /// <summary>检查 Java 是否已设为高性能 GPU 首选项。</summary>
    private static bool HasGpuPreference(string javaPath)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\DirectX\UserGpuPreferences");
            // An absent key or an empty path reports no preference, which makes Recommend show the
            // dual-GPU warning.
            if (key == null || javaPath.Length == 0) return false;
            var dir = Path.GetDirectoryName(javaPath) ?? "";
            // Resolves the executable the same way ApplyGpuPreference does, so the value name
            // written there is the one read here.
            var exe = File.Exists(Path.Combine(dir, "javaw.exe")) ? Path.Combine(dir, "javaw.exe") : javaPath;
            // Only a string value containing GpuPreference=2 counts as set; a missing value or
            // other content returns false.
            if (key.GetValue(exe) is string v)
                return v.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase);
            // Only this Java's own entry counts, not one set for another Java install.
            return false;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
