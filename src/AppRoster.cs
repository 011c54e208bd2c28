using System;

namespace IxmeTia;

/// <summary>
/// A summary made with only the first four values has ModCount 0, ExpiresAt
/// default(DateTimeOffset), and an empty Address; callers must treat these as unset.
/// </summary>
internal sealed record AppRoomSummary(string Code, string Name, string Version, string Loader,
    int ModCount = 0, DateTimeOffset ExpiresAt = default, string Address = "");

/// <summary>A list of rooms.</summary>
internal sealed record AppRoster(AppRoomSummary[] Rooms);

/// <summary>One side of a version / loader comparison</summary>
internal sealed record AppRoomSide(string Room, string Client);

/// <summary>The verdict of joining a room.</summary>
internal sealed record AppJoinResult(bool Compatible, AppRoomSide Version, AppRoomSide Loader,
    string[] Missing, string[] Extra, string[] Different, AppRoomSummary Room = null);
