using System.Net.Http;
using System.Text.Json;

namespace IxmeTia;

/// <summary>클라우드에 보관된 설정 버전 하나의 요약.</summary>
public sealed record AppSyncVersion(string Id, string Label, DateTimeOffset At, int Bytes = 0);

/// <summary>보관된 버전 목록과 최신 버전.</summary>
public sealed record AppSyncList(AppSyncVersion[] Versions, AppSyncVersion? Latest);

/// <summary>보관된 버전 하나의 설정 묶음.</summary>
public sealed record AppSyncSnapshot(string Id, string Label, DateTimeOffset At, JsonElement Payload);
