/*
 * DetectFormat returns one of these after checking the archive in Mrpack, MultiMc, CurseForge
 * order.
 */
namespace IxmeTia;

// 整合包导入格式。
internal enum ModpackFormat
{
    Mrpack,
    MultiMc,
    CurseForge
}
