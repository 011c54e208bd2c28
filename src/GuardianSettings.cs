/*
 * Holds parental guard settings as an immutable record, where HasPin is true only when both the
 * PIN salt and the hash are non-empty.
 */
namespace IxmeTia;

/// <summary>
/// 家长守护设置：每日时长上限、提醒间隔、隐藏多人游戏 / 皮肤 / 评论入口，以及管理员 PIN 的盐与哈希。
/// </summary>
internal sealed record GuardianSettings(
    bool Enabled = false,
    int DailyLimitMinutes = 0,
    int ReminderMinutes = 60,
    bool HideMultiplayer = true,
    bool HideSkins = false,
    bool HideComments = true,
    string PinSalt = "",
    string PinHash = "")
{
    public bool HasPin => PinSalt.Length > 0 && PinHash.Length > 0;
}
