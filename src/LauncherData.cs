/*
 * Decides where the launcher keeps its data, and loads and saves the settings record there. Root
 * is resolved once, when the type is first used, from an environment variable, a pointer file
 * under LocalRoot, a portable layout, existing data or a writable program folder. Every path
 * property below is built on Root. Load reads launcher.json and falls back to its .bak; if both
 * fail, it archives the bad files and returns defaults instead of throwing. Write creates that
 * .bak itself by serialising to a temporary file and swapping it in with File.Replace.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>
/// 启动器设置文件。设计原则：坏文件不致命、写入必须原子。
/// 只把本启动器真正依赖的资料放进用户数据目录：设置、账号密钥、实例重装日志、
/// Java / 下载 / 资源 / 外观缓存。整合包 zip、导出压缩、截图 aria2 恢复文件
/// 这类内容要给人看、给别的程序识别或用户主动取走，仍按 IxmeTia 既定结构放在
/// 启动器根目录的公开文件夹里，不藏进那份隐藏的账本。
/// </summary>
internal sealed record LauncherData
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. WriteIndented adds
    /// line breaks and indentation to the saved JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// IxmeTia 的运行资料目录。默认位于 %LocalAppData%\IxmeTia，让启动器不再把
    /// 全部 JSON 账本散落到应用根目录。环境变量可把账本指向其他目录；
    /// 用户主动把数据迁到自己选择的文件夹后，也只靠这个轻量指针重新定位。
    /// </summary>
    public static string LocalRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxmeTia");

    /// <summary>
    /// Static initializers run in textual order, so LocalRoot is already set when ResolveRoot runs
    /// here; moving this property above it would make ResolveRoot see a null LocalRoot. The value
    /// is fixed for the life of the process, so SetCustomRoot only takes effect on the next start.
    /// </summary>
    public static string Root { get; } = Path.GetFullPath(ResolveRoot());

    /// <summary>
    /// 记录用户主动选择的数据根目录。Launcher.json 自身属于要迁移的数据，因此不能再由
    /// 它反向指定位置；这个小文件留在用户级目录，作为启动前唯一可读取的路由指针。
    /// </summary>
    public static string DataRootPointer => Path.Combine(LocalRoot, "data-root.txt");

    /// <summary>
    /// 便携模式：数据根就是程序所在目录。
    /// </summary>
    public static bool IsPortable => Root.Equals(ExecutableDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefers the executable's own folder. When ProcessPath is unavailable, it uses
    /// AppContext.BaseDirectory with the trailing separator trimmed, so that "C:\App\" becomes
    /// "C:\App" and the IsPortable comparison with Root can match.
    /// </summary>
    public static string ExecutableDirectory
    {
        get
        {
            string? path = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(path))
                return Path.GetDirectoryName(Path.GetFullPath(path))!;
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    public static string PortableMarker => Path.Combine(ExecutableDirectory, "IxmeTia.portable");

    /// <summary>
    /// Order of precedence: IXMETIA_DATA, then the pointer file, then a portable layout beside the
    /// executable, then existing data in LocalRoot, then a writable executable folder, else
    /// LocalRoot. Returned values may be relative; the caller turns them into full paths.
    /// </summary>
    private static string ResolveRoot()
    {
        // A non-blank variable wins outright, even over a pointer file. Its value is returned
        // untrimmed and may be relative.
        string? overridden = Environment.GetEnvironmentVariable("IXMETIA_DATA");
        if (!string.IsNullOrWhiteSpace(overridden))
            return overridden;
        try
        {
            // A blank or whitespace-only pointer file counts as absent, and a read failure falls
            // through to the next rule instead of stopping startup.
            if (File.Exists(DataRootPointer))
            {
                string pointed = File.ReadAllText(DataRootPointer).Trim();
                if (pointed.Length > 0)
                    return pointed;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Stays empty if the executable folder cannot be determined, which turns off both the
        // portable rule and the writable-folder rule below.
        string exeDir = "";
        try { exeDir = ExecutableDirectory; }
        catch (Exception ex) when (ex is IOException or ArgumentException) { }

        // 便携模式只承认启动器自身布局：已有便携标记或设置文件。
        if (exeDir.Length > 0)
        {
            // Either marker alone makes the program folder the root, even if that folder is not
            // writable.
            bool marked = File.Exists(PortableMarker);
            bool hasLauncherRecord = File.Exists(Path.Combine(exeDir, "launcher.json"));
            if (marked || hasLauncherRecord)
                return exeDir;
        }

        // Once settings exist under LocalRoot, a writable program folder no longer claims the
        // root.
        bool localDataExists = false;
        try { localDataExists = File.Exists(Path.Combine(LocalRoot, "launcher.json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (localDataExists)
            return LocalRoot;

        // This probe writes and deletes a file, so resolving the root can touch the program
        // folder.
        if (exeDir.Length > 0 && IsDirectoryWritable(exeDir))
            return exeDir;

        return LocalRoot;
    }

    /// <summary>
    /// 把路由指针指向用户选择的根目录；传空值则退回默认目录。指针只有数十字节，
    /// 与被迁移的账本分离。
    /// </summary>
    public static void SetCustomRoot(string? path)
    {
        // LocalRoot is created first so the pointer can be written even before any data exists.
        Directory.CreateDirectory(LocalRoot);
        if (string.IsNullOrWhiteSpace(path))
        {
            try { File.Delete(DataRootPointer); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return;
        }
        // The path is stored fully qualified, so a relative argument is resolved against the
        // current directory at the time of this call.
        File.WriteAllText(DataRootPointer, Path.GetFullPath(path));
    }

    /// <summary>
    /// Creates the directory if needed, then writes and deletes a probe file. The listed exceptions
    /// yield false; other exception types propagate.
    /// </summary>
    public static bool IsDirectoryWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, ".ixmetia-write-test");
            File.WriteAllText(probe, "1");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    public static string CatalogPath => Path.Combine(Root, "versions.json");

    /// <summary>未指定 Java 时，启动器按游戏版本准备的 Java 运行时所在目录。</summary>
    [JsonIgnore] public string RuntimePath => Path.Combine(Root, "runtime");
    /// <summary>
    /// ResolveRoot probes the same file name literally, so renaming it here alone would break root
    /// detection.
    /// </summary>
    private static string SettingsPath => Path.Combine(Root, "launcher.json");

    public List<GameInstance> Instances { get; set; } = [];
    public Guid? SelectedInstance { get; set; }
    public string JavaPath { get; set; } = "";
    public string ClientId { get; set; } = "";
    public LaunchSettings Launch { get; init; } = new();
    public DownloadSource DownloadSource { get; init; } = DownloadSource.Auto;
    // 本地 / 公共网络均可正常下载；仅检测在明确的中国大陆公网出口时，用户须主动允许才下载.
    public bool AllowGameDownload { get; init; } = true;

    public DownloadRegionMode DownloadRegion { get; init; }
    public string OfflineSkinPath { get; init; } = "";
    public string MicrosoftSessionEncrypted { get; init; } = "";
    public ThirdPartyAuth ThirdParty { get; init; } = new();

    /// <summary>
    /// 开启后显示“资源广场”（模组/整合包/资源包/存档浏览与导入）。
    /// </summary>
    public bool EnableResourceBrowser { get; init; } = false;

    /// <summary>
    /// CurseForge API Key（DPAPI 加密，按 Windows 用户隔离）。
    /// 缺失或无效时仅禁用 CurseForge 来源，Modrinth 不受影响。
    /// </summary>
    public string CurseForgeKeyEncrypted { get; init; } = "";

    public string InstanceGroupBy { get; init; } = "Manual";

    /// <summary>
    /// 匿名安装标识：为本机生成的随机 GUID，不含账户、邮箱或设备信息。
    /// </summary>
    public string InstallationId { get; init; } = "";

    /// <summary>
    /// JsonIgnore keeps the decrypted key out of launcher.json; only the encrypted form is saved.
    /// </summary>
    [JsonIgnore]
    public string CurseForgeKey
    {
        get
        {
            try { return CurseForgeKeyEncrypted.Length == 0 ? "" : Dpapi.Unprotect(CurseForgeKeyEncrypted); }
            // 破损的加密串不能让启动失败；只禁用 CurseForge。
            catch (CryptographicException) { return ""; }
        }
    }

    /// <summary>统一领取下载闸：中国大陆未允许时禁止全部下载入口，而不是每处单独判断。</summary>
    [JsonIgnore]
    public bool DownloadsAllowed =>
        RegionPolicy.Evaluate(RegionPolicy.IsMainlandChina(), DownloadRegion, AllowGameDownload);

    /// <summary>
    /// 错误报告方式："ask"（默认，每次询问）、"always" 或 "never"。
    /// </summary>
    public string ErrorReporting { get; init; } = "ask";

    /// <summary>
    /// 危险操作前自动建立可恢复快照是默认开启的保护措施；它仍可由高级设置显式关闭。
    /// 启动前世界备份保持独立策略，因此用户可以保留备份而不额外制造同一原因的重复快照。
    /// </summary>
    public bool AutoWorldBackup { get; init; } = true;

    /// <summary>
    /// 每个实例按原因保留的自动快照数量。默认五份。
    /// </summary>
    public int WorldBackupRetention { get; init; } = 5;

    /// <summary>启动游戏和整合包覆盖更新前自动保存配置文件快照；默认开启，可在维护中手动关闭。</summary>
    public bool SafetySnapshot { get; init; } = true;

    /// <summary>配置文件快照每个实例保留的份数。</summary>
    public int SafetySnapshotKeep { get; init; } = 3;

    public string SidebarMode { get; init; } = "expanded";
    public List<string> SidebarOrder { get; init; } = [];
    public List<string> SidebarHidden { get; init; } = [];
    public List<string> HomeLayout { get; init; } = [];
    public List<string> HomeHidden { get; init; } = [];
    public LauncherAppearance Appearance { get; init; } = new();

    /// <summary>
    /// FileShare.None makes any second open of launcher.lock fail with IOException while the
    /// returned stream stays open. Disposing the stream releases the lock.
    /// </summary>
    public static FileStream Lock()
    {
        Directory.CreateDirectory(Root);
        return new(Path.Combine(Root, "launcher.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// Load 绝不能因一个坏 JSON 而抛异常中断启动。
    /// 先读主文件，再读 .bak；都坏时把坏文件重命名为 *.corrupt-时间，然后用默认值。
    public static LauncherData Load()
    {
        string path = SettingsPath;
        string backupPath = path + ".bak";

        // A successful read of the JSON literal null yields a null record, which becomes defaults.
        if (TryReadLauncher(path, out LauncherData? data, out Exception? primaryError))
            return data ?? new();

        if (TryReadLauncher(backupPath, out data, out Exception? backupError))
            return data ?? new();

        // No error on either file means both were simply missing, so a first run gets defaults
        // without archiving or logging.
        Exception? firstError = primaryError ?? backupError;
        if (firstError is null)
            return new();

        // Both files share one stamp, for example launcher.json.corrupt-yyyyMMdd-HHmmss and
        // launcher.json.bak.corrupt-yyyyMMdd-HHmmss. Only files that actually failed are moved.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        if (primaryError is not null) ArchiveCorruptFile(path, stamp);
        if (backupError is not null) ArchiveCorruptFile(backupPath, stamp);

        // 错误写入诊断日志。
        LauncherDiagnostics.Write("配置文件损坏已重置", firstError);
        return new();
    }

    public void Save()
    {
        Write(SettingsPath, this);
    }

    /// <summary>
    /// Unlike Load, this has no fallback. A missing file gives default(T), but malformed JSON or a
    /// read failure throws to the caller.
    /// </summary>
    public static T? Read<T>(string path)
    {
        if (!File.Exists(path))
            return default;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
    }

    /// <summary>
    /// Returns false with a null error when the file is missing, and false with the error when
    /// reading or parsing fails. Other exception types propagate.
    /// </summary>
    private static bool TryReadLauncher(string path, out LauncherData? data, out Exception? error)
    {
        data = null;
        error = null;
        if (!File.Exists(path))
            return false;
        try
        {
            data = JsonSerializer.Deserialize<LauncherData>(File.ReadAllText(path), JsonOptions);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            error = ex;
            return false;
        }
    }

    private static void ArchiveCorruptFile(string path, string stamp)
    {
        try
        {
            if (!File.Exists(path))
                return;
            // Renaming frees the original name for the next Save and keeps the bad copy beside it.
            // A failed rename is ignored.
            File.Move(path, path + ".corrupt-" + stamp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// 原子写入：先写入同目录唯一临时文件，再替换目标。
    /// 已有的旧文件用 File.Replace 备份为 .bak；失败时删除临时文件。
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID keeps separate writes to the same path from sharing one temporary file. Using
        // the same directory keeps Replace and Move on one volume.
        string tmp = path + "." + Guid.NewGuid() + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOptions));
            // File.Replace swaps in the new content and keeps the previous file as .bak, which is
            // the fallback Load reads. On a first save there is nothing to replace, so a plain
            // Move is used.
            if (File.Exists(path))
                File.Replace(tmp, path, path + ".bak");
            else
                File.Move(tmp, path);
        }
        catch
        {
            // Cleanup failures are swallowed so the caller sees the original exception from
            // writing or replacing.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
