namespace IxmeTia;

/// <summary>一次 Mod 冲突预扫描的结果（纯数据，便于在后台线程产出后在 UI 线程展示）。</summary>
public sealed record ConflictScanReport(
    ConflictIssue[] Issues,
    int ModCount,
    DateTimeOffset ScannedAt)
{
    /// <summary>是否发现至少一个问题。</summary>
    public bool HasIssues => Issues.Length > 0;

    /// <summary>阻断级（Error）问题数量。</summary>
    public int ErrorCount => Issues.Count(issue => issue.Level == ConflictLevel.Error);

    /// <summary>风险提示级（Warning）问题数量。</summary>
    public int WarningCount => Issues.Count(issue => issue.Level == ConflictLevel.Warning);

    /// <summary>给界面和日志用的一句话摘要。</summary>
    public string Summary => ModCount == 0
        ? "mods 目录为空，没有可扫描的 Mod。"
        : Issues.Length == 0
            ? $"已扫描 {ModCount} 个 Mod，未发现静态冲突。"
            : $"已扫描 {ModCount} 个 Mod：{ErrorCount} 个错误、{WarningCount} 个警告。";
}
