using System.Net.Http;
using System.Text.Json;

namespace IxmeTia;

/// <summary>云端保存的一个设置版本的摘要。</summary>
public sealed record AppSyncVersion(string Id, string Label, DateTimeOffset At, int Bytes = 0);

/// <summary>保存的版本列表与最新版本。</summary>
public sealed record AppSyncList(AppSyncVersion[] Versions, AppSyncVersion? Latest);

/// <summary>保存的一个版本的设置包。</summary>
public sealed record AppSyncSnapshot(string Id, string Label, DateTimeOffset At, JsonElement Payload);
