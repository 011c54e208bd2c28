using System;

namespace IxmeTia;

// SERVER APP SECURITY
internal sealed record AppSecurity(
    string[] MaliciousHashes,
    AppSecurityRule[] JavaRules,
    string Advisory = "");

// SERVER APP CRASH RULES
internal sealed record AppCrashRules(
    long Version,
    AppCrashRule[] Rules);

// SERVER APP CRASH RULE
internal sealed record AppCrashRule(
    string Id,
    string Title,
    string Pattern,
    string[] Advice,
    string? ModGroup = null);

// SERVER APP ROOM MOD
internal sealed record AppRoomMod(
    string Id,
    string Version);

// SERVER APP ROOM INFO
internal sealed record AppRoomInfo(
    string Name,
    string Version,
    string Loader,
    AppRoomMod[] Mods,
    string Address = "");

// SERVER APP ROOM CLIENT
internal sealed record AppRoomClient(
    string Version,
    string Loader,
    AppRoomMod[] Mods);

// SERVER APP ROOM CREATED
internal sealed record AppRoomCreated(
    string Code,
    DateTimeOffset ExpiresAt);
