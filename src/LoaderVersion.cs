/*
 * Describes one installable loader version, whose label joins version and description, or shows
 * the version alone when the description is empty.
 */
namespace IxmeTia;

// 加载器可安装版本的条目。DownloadPage 为可选的发布页地址。
internal sealed record LoaderVersion(string Version, string Description, Uri? DownloadPage = null)
{
    public string Label => Description.Length > 0 ? $"{Version}  ·  {Description}" : Version;
}
