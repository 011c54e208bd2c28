namespace IxmeTia;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

/// <summary>
/// 首启引导清单中的一项任务及其显示状态。
/// </summary>
internal sealed record OnboardingTask(string Title, string Detail, bool Done, string ActionLabel, OnboardingAction Action)
{
    /// <summary>
    /// Done and pending items differ both by icon and by colour, so both properties must change
    /// together.
    /// </summary>
    public string StatusIcon => Done ? "✔" : "○";

    public string StatusColor => Done ? "#8FD18A" : "#E8C87A";

    public bool HasAction => Action is not (OnboardingAction.None or OnboardingAction.Complete);
}

/// <summary>
/// 常见问题场景与其对应的启动器入口。
/// </summary>
internal sealed record HelpScenario(string Title, string Detail, string ActionLabel, OnboardingAction Action);

/// <summary>
/// 首启引导完成状态。
/// </summary>
internal sealed class OnboardingState
{
    public bool Completed { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    private static string FilePath => System.IO.Path.Combine(LauncherData.Root, "onboarding.json");

    public static OnboardingState Load()
    {
        try
        {
            // A missing or unreadable file, bad JSON, or a literal null all fall back to a
            // not-completed state.
            return !File.Exists(FilePath)
                ? new OnboardingState()
                : JsonSerializer.Deserialize<OnboardingState>(File.ReadAllText(FilePath)) ?? new OnboardingState();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new OnboardingState();
        }
    }

    /// <summary>
    /// Failures are swallowed so losing this flag never blocks the launcher.
    /// </summary>
    public static void Save(OnboardingState state)
    {
        try
        {
            Directory.CreateDirectory(LauncherData.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 完成状态写入失败时不阻断主启动链路。
        }
    }
}

/// <summary>
/// 新手引导和问题处置场景的本地目录。
/// </summary>
internal static class HelpScenarios
{
    /// <summary>
    /// Order here sets display order; the last entry's None reopens the guide.
    /// </summary>
    public static readonly HelpScenario[] All =
    [
        new("游戏启动失败 / 闪退", "先做一次启动前体检，自动检查 Java、内存、磁盘与文件完整性。", "启动体检", OnboardingAction.Preflight),
        new("游戏卡顿、帧数低", "读取硬件画像，给出内存、独显与优化模组处方。", "性能处方", OnboardingAction.Performance),
        new("存档丢失 / 想回档", "在世界页查看备份时间线，可恢复到任意一次备份。", "打开世界页", OnboardingAction.Worlds),
        new("皮肤不显示", "检查皮肤库或换个皮肤，并确认已配置 CustomSkinLoader。", "打开皮肤库", OnboardingAction.Skins),
        new("报毒 / 来源可疑的模组", "核对模组来源，危险文件可一键隔离。", "安全检查", OnboardingAction.Security),
        new("想和朋友一起玩", "创建私密房间，把房号或邀请链接发给朋友。", "多人联机", OnboardingAction.Multiplayer),
        new("换了电脑 / 从其他启动器搬过来", "扫描已有 .minecraft，引用、复制或硬链接迁移。", "打开迁移", OnboardingAction.Migrate),
        new("启动器界面/功能不熟", "查看首启引导任务，按步骤完成上手。", "新手引导", OnboardingAction.None)
    ];
}
