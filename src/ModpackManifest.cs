using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>Modrinth 整合包（.mrpack）里的 modrinth.index.json。</summary>
internal sealed record ModpackManifest(
    string Name,
    [property: JsonPropertyName("versionId")] string VersionId,
    Dictionary<string, string> Dependencies,
    ModpackFile[] Files);

/// <summary>清单里的一个文件：相对游戏目录的路径、校验值、下载地址；env.client 为 unsupported 时客户端不装。</summary>
internal sealed record ModpackFile(
    string Path,
    ModrinthHashes? Hashes,
    string[]? Downloads,
    Dictionary<string, string>? Env);

/// <summary>一次整合包更新的结果：未变化而跳过、重新下载、写入的覆盖文件，以及不在新包里的 Mod。</summary>
internal sealed record ModpackUpdateResult(int Skipped, int Downloaded, int Overrides, string[] NotInPack);
