/*
 * Custom makes the launch pass the settings' width and height; Default passes zero for both.
 */
namespace IxmeTia;

// 游戏窗口大小：默认，或自定义宽高。
internal enum GameWindowMode
{
    Default,
    Custom
}
