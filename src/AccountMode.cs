/*
 * Demo also makes GameService start the game in demo mode.
 */
namespace IxmeTia;

// 启动账号的类型。
internal enum AccountMode
{
    Offline,
    Microsoft,
    Demo
}
