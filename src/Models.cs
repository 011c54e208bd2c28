using System;

namespace IxmeTia;

internal sealed record AppSecurity(
    string[] MaliciousHashes,
    AppSecurityRule[] JavaRules,
    string Advisory = "");

internal sealed record AppCrashRules(
    long Version,
    AppCrashRule[] Rules);

internal sealed record AppCrashRule(
    string Id,
    string Title,
    string Pattern,
    string[] Advice,
    string? ModGroup = null);

internal sealed record AppRoomMod(
    string Id,
    string Version);

internal sealed record AppRoomInfo(
    string Name,
    string Version,
    string Loader,
    AppRoomMod[] Mods,
    string Address = "");

internal sealed record AppRoomClient(
    string Version,
    string Loader,
    AppRoomMod[] Mods);

internal sealed record AppRoomCreated(
    string Code,
    DateTimeOffset ExpiresAt);
