/*
 * Lowest to highest, so a higher value means a higher priority.
 */
namespace IxmeTia;

// 游戏进程优先级（顺序即设置页下拉框的顺序）。
internal enum GamePriority
{
    Low,
    Normal,
    AboveNormal,
    High
}
