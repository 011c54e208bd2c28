/*
 * Holds the launch options as an init-only record and works out what a launch needs from them:
 * whether an offline name is allowed, which directory the game runs in, how much memory it gets,
 * and which process priority class it uses. Only the automatic memory mode looks outside the
 * record and the instance it is given, asking the GC how much memory is available.
 */
using System.Diagnostics;
using System.IO;

namespace IxmeTia;

// 游戏启动设置的纯逻辑部分：校验离线昵称、决定游戏目录、解析实际内存，以及
// 把优先级设置换成进程优先级。
internal sealed record LaunchSettings
{
    // 帐号模式，以及离线模式时使用的昵称。
    public AccountMode Account { get; init; }
    /// <summary>
    /// The default name passes ValidOfflineName, since it is six ASCII letters.
    /// </summary>
    public string OfflineName { get; init; } = "Player";

    // 隔离模式：决定哪些版本使用各自独立的游戏目录。
    public IsolationMode Isolation { get; init; }

    // 窗口标题与版本标签。
    public string WindowTitle  { get; init; } = "";
    public string VersionLabel { get; init; } = "";

    // 游戏运行时启动器窗口的显示策略。
    public LauncherVisibility Visibility { get; init; }

    // 游戏进程优先级。
    public GamePriority Priority { get; init; } = GamePriority.Normal;

    // 游戏窗口模式与宽高。
    public GameWindowMode WindowMode { get; init; }
    public int Width  { get; init; } = 1280;
    public int Height { get; init; } = 720;

    // 内存模式、内存大小与 JVM 相关选项。
    public GameMemoryMode MemoryMode { get; init; }
    /// <summary>
    /// Only the Custom memory mode reads this, clamped to 512..65536. Automatic ignores it, and the
    /// other modes use the instance's own MemoryMb, or 4096 when there is no instance.
    /// </summary>
    public int  MemoryMb { get; init; } = 4096;
    public bool CollectMemoryBeforeLaunch { get; init; }
    public bool UseOptimizedGc { get; init; } = true;
    public string JvmArguments { get; init; } = "";

    // 离线昵称的校验：3..16 位的字母、数字或下划线。
    public static bool ValidOfflineName(string name)
        => name is { Length: >= 3 and <= 16 } && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    // 实际使用的游戏目录：选定了目录或需要隔离时用实例自己的目录，否则用共享目录。
    public string GameDirectory(GameInstance instance, string catalogType)
    {
        var versionType = instance.VersionType ?? catalogType;    // 版本类型（实例没有时用归类类型）
        // A null type counts as release, so only a known type other than "release" marks a version
        // as non-release. For example, "snapshot" gives true, and under NonRelease that instance
        // gets its own directory.
        var nonRelease = versionType is not null and not "release";
        // A non-blank GameDirectoryOverride still selects the instance directory even when this
        // gives false, as in Shared mode.
        var isolate = Isolation switch
        {
            IsolationMode.Shared => false,
            IsolationMode.Mods   => instance.EffectiveLoader != LoaderKind.None,
            IsolationMode.NonRelease => nonRelease,
            IsolationMode.ModsAndNonRelease => instance.EffectiveLoader != LoaderKind.None || nonRelease,
            _ => true  // 其余模式：全部隔离
        };
        // 共享目录位于启动器数据目录下的 shared-game
        return isolate || !string.IsNullOrWhiteSpace(instance.GameDirectoryOverride) ? instance.GameDirectory : Path.Combine(LauncherData.Root, "shared-game");
    }

    // 实际生效的最大内存(MB)：自动模式取可用内存的 1/4（按 256 对齐），限制在 1024 到 4096 之间
    // （无实例或有加载器时上限为 6144）。
    public int ResolveMemory(GameInstance instance) => MemoryMode switch
    {
        GameMemoryMode.Automatic => (int)Math.Clamp(
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024 * 4) / 256 * 256,
            1024, instance is null || instance.EffectiveLoader != LoaderKind.None ? 6144 : 4096),
        GameMemoryMode.Custom => Math.Clamp(MemoryMb, 512, 65536),
        _ => Math.Clamp(instance?.MemoryMb ?? 4096, 512, 65536)
    };

    /// <summary>
    /// Low maps to BelowNormal rather than Idle. Any value not listed, Normal included, gives
    /// Normal.
    /// </summary>
    public ProcessPriorityClass ProcessPriority => Priority switch
    {
        GamePriority.Low => ProcessPriorityClass.BelowNormal,
        GamePriority.AboveNormal => ProcessPriorityClass.AboveNormal,
        GamePriority.High => ProcessPriorityClass.High,
        _ => ProcessPriorityClass.Normal
    };
}
