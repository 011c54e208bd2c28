/*
 * Builds short-lived HttpClient instances that send requests through MirrorHttpHandler with the
 * current download-source setting and a two-minute timeout, and fetches JSON with them, treating a
 * null result as invalid data.
 */
namespace IxmeTia;

/// <summary>
/// 外置登录用到的下载：authlib-injector 的最新版本信息与 jar，按下载源设置走官方或镜像。
/// </summary>
internal static class ThirdPartyClient
{
    public const string AuthlibLatestUrl = "https://authlib-injector.yushi.moe/artifact/latest.json";

    public static HttpClient New() => new(new MirrorHttpHandler(LauncherData.Load().DownloadSource))
    {
        Timeout = TimeSpan.FromMinutes(2)
    };

    public static async Task<T> GetJsonAsync<T>(string url, CancellationToken cancellationToken)
    {
        using HttpClient http = New();
        return await JsonHttp.GetAsync<T>(http, url, cancellationToken)
            ?? throw new InvalidDataException("authlib-injector 返回了空响应。");
    }
}
