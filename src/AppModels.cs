/*
 * Immutable records carry launcher data: feature switches, a catalog of servers and modpacks,
 * releases, community counters, skins, announcements, and assistant settings and context. Optional
 * constructor parameters supply defaults for omitted values.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>
/// Every switch defaults to true, so an argument-free instance enables all three features.
/// </summary>
internal sealed record AppFeatures(bool ResourceBrowser = true, bool ModpackCatalog = true, bool CrashTelemetry = true);

internal sealed record AppCatalog(AppServer[] Servers, AppModpack[] Modpacks);
internal sealed record AppServer(string Name, string Address, string Description = "");
internal sealed record AppModpack(string Name, string McVersion, string DownloadUrl, string Description = "");
internal sealed record AppRelease(string Version, string Notes, string DownloadUrl);

internal sealed record AppCommunityStats(
    int Installs = 0,
    int ActiveWeek = 0,
    int ActiveToday = 0,
    int Rooms = 0,
    int News = 0);

internal sealed record AppSkin(
    string Name,
    string Description = "",
    string Url = "");

internal sealed record AppSkinRoster(
    AppSkin[] Skins);

internal sealed record AppAnnouncement(
    string Id,
    string Title,
    string Body,
    DateTimeOffset UpdatedAt,
    bool Pinned = false);

internal sealed record AssistantSettings(string Endpoint = "https://api.deepseek.com/v1",
    string Model = "deepseek-chat", string ProtectedKey = "")
{
    /// <summary>
    /// True for any non-empty ProtectedKey; the content itself is not checked.
    /// </summary>
    public bool HasKey => ProtectedKey.Length > 0;
}

internal sealed record AssistantContext(string InstanceName, string Version, string Loader, int ModCount,
    string Hardware, string LatestCrash, string GuardianSummary)
{
    /// <summary>
    /// Produces three lines, instance details, then hardware, then latest crash, followed by
    /// GuardianSummary as given; e.g. ModCount 12 yields "已安装 12 个 Mod".
    /// </summary>
    public string Text =>
        $"当前实例：{InstanceName}（{Version}，{Loader}），已安装 {ModCount} 个 Mod。\n" +
        $"硬件：{Hardware}\n最近崩溃：{LatestCrash}\n{GuardianSummary}";
}
