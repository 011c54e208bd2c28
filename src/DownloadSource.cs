/*
 * The chosen source is handed to MirrorHttpHandler when GameService builds its HTTP client.
 */
namespace IxmeTia;

// 下载源：自动切换、官方、BMCLAPI 镜像。
internal enum DownloadSource
{
    Auto,
    Official,
    Mirror
}
