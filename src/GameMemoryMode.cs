/*
 * The three ways the launcher can decide how much memory the game gets.
 */
namespace IxmeTia;

// 游戏内存：自动、按实例设置、或全局自定义。
internal enum GameMemoryMode
{
    Automatic,
    Instance,
    Custom
}
