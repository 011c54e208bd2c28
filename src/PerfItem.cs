/*
 * A performance check row: its level picks the icon, colour and status text, and a button shows
 * only when an action is set.
 */
namespace IxmeTia;

internal sealed record PerfItem(
    string Title,
    string Detail,
    PreflightLevel Level,
    PerfAction Action = PerfAction.None,
    string ActionLabel = "")
{
    public bool HasAction => Action != PerfAction.None;
    /// <summary>
    /// Levels other than Warning and Error get the tick, green and 正常.
    /// </summary>
    public string Icon => Level switch
    {
        PreflightLevel.Warning => "⚠",
        PreflightLevel.Error => "✖",
        _ => "✔"
    };
    public string Color => Level switch
    {
        PreflightLevel.Warning => "#E8C87A",
        PreflightLevel.Error => "#FF7A8A",
        _ => "#8FD18A"
    };
    public string Status => Level switch
    {
        PreflightLevel.Warning => "建议优化",
        PreflightLevel.Error => "必须修复",
        _ => "正常"
    };
}
