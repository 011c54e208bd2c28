/*
 * Describes one preflight check result. It pairs a severity level with an optional fix action and
 * derives its display color, status text, icon and fix-button visibility from them.
 */
namespace IxmeTia;

/// <summary>
/// 启动前自检单条提示的修复能力（仅既有逻辑可安全自动修复的项提供）。
/// </summary>
internal enum PreflightFix
{
    None,
    FreeMemory,
    RepairInstance,
    CreateInstance,
    Reinstall,
    MemoryAdjust,
    JavaSettings,
    OpenGameDirectory,
    OpenMods,
    OpenCrashReports
}

/// <summary>
/// 启动前自检的一条提示：标题、详情、级别，可选修复动作与按钮文案。
/// </summary>
internal sealed record PreflightItem(string Title, string Detail, PreflightLevel Level, PreflightFix Fix = PreflightFix.None, string FixLabel = "")
{
    /// <summary>
    /// Any level other than Warning or Error maps to the green OK look; Status and Icon use the
    /// same split.
    /// </summary>
    public string Color => Level switch
    {
        PreflightLevel.Warning => "#E8C87A",
        PreflightLevel.Error => "#FF7A8A",
        _ => "#8FD18A"
    };

    public string Status => Level switch
    {
        PreflightLevel.Warning => "建议检查",
        PreflightLevel.Error => "必须修复",
        _ => "正常"
    };

    /// <summary>
    /// True for every fix except None, which is the default.
    /// </summary>
    public bool HasFix => Fix != PreflightFix.None;

    public string Icon => Level switch
    {
        PreflightLevel.Warning => "⚠",
        PreflightLevel.Error => "✖",
        _ => "✔"
    };
}
