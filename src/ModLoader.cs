/*
 * Lists the loader kinds an instance can use, with None meaning vanilla.
 */
namespace IxmeTia;

// 游戏实例使用的加载器。
internal enum ModLoader
{
    None,       // 无加载器(原版)
    Fabric,
    Forge,
    NeoForge,
    Quilt
}
