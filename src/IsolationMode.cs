/*
 * Plain enum with five values and no logic of its own; other code decides what each choice means.
 */
namespace IxmeTia;

// 版本隔离：哪些实例使用自己的游戏目录。
internal enum IsolationMode
{
    All,
    Shared,
    Mods,
    NonRelease,
    ModsAndNonRelease,
}
