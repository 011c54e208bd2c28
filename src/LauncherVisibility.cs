/*
 * Plain enum. Keep is the first member, so it is also the type's default value.
 */
namespace IxmeTia;

// 游戏运行时启动器窗口的去留。
internal enum LauncherVisibility
{
    Keep,
    Hide,
    Minimize
}
