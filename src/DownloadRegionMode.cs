/*
 * Auto defers to a regional check; the other two override it.
 */
namespace IxmeTia;

// 地区下载策略：按地区判断、总是允许、总是禁止。
internal enum DownloadRegionMode
{
    Auto,
    AlwaysAllow,
    AlwaysBlock
}
