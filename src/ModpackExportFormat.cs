/*
 * The members are ordered differently from ModpackFormat, so values must not be cast between the
 * two enums.
 */
namespace IxmeTia;

// 整合包导出格式。
internal enum ModpackExportFormat
{
    Mrpack,
    CurseForge,
    MultiMc
}
