using System;

namespace IxmeTia;

/// <summary>
/// Every field except RecentActions must be supplied; RecentActions defaults to an empty string so
/// reports built without an action history still construct.
/// </summary>
internal sealed record AppErrorReport(
    string InstallationId,
    string Kind,
    string Message,
    string Stack,
    string Source,
    string ErrorId,
    DateTimeOffset OccurredAt,
    string Os,
    string RenderMode,
    string Runtime,
    string Arch,
    string Cpu,
    int MemoryMb,
    string Gpu,
    string Thread,
    string InstanceName,
    string InstanceVersion,
    string InstanceLoader,
    string LogTail,
    string RecentActions = "");

/// <summary>
/// All counters default to zero, so omitted values read as zero rather than unknown.
/// </summary>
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

/// <summary>
/// Pinned defaults to false, so only announcements that set it explicitly are pinned.
/// </summary>
internal sealed record AppAnnouncement(
    string Id,
    string Title,
    string Body,
    DateTimeOffset UpdatedAt,
    bool Pinned = false);
