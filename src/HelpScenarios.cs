namespace IxmeTia;

/// <summary>
/// 常见问题场景与其对应的启动器入口。
/// </summary>
internal sealed record HelpScenario(string Title, string Detail, string ActionLabel, OnboardingAction Action);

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
