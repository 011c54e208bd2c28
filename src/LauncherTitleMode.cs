/*
 * Plain enum. Adding or reordering members shifts which dropdown index selects which title style.
 */
namespace IxmeTia;

// 启动器标题：默认（中英文）、简洁（仅中文）、自定义文字、文件夹中的图片；顺序即下拉框的顺序。
internal enum LauncherTitleMode
{
    Default,
    Simple,
    Text,
    Folder
}
