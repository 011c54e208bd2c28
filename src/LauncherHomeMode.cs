/*
 * Plain enum. Adding or reordering members shifts which dropdown index selects which mode.
 */
namespace IxmeTia;

// 首页：预设（横幅与卡片）、简洁（仅横幅）、本地网页、在线网页；顺序即下拉框的顺序。
internal enum LauncherHomeMode
{
    Preset,
    Simple,
    Local,
    Online
}
