namespace IxmeTia;

/// <summary>为实例配置离线皮肤的请求：本地皮肤文件（皮肤站角色时为 null）与玩家名。</summary>
internal sealed record OfflineSkinRequest(string? Path, string Name);
