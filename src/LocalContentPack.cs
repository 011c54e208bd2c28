/*
 * Describes an installed data, resource or shader pack with display text derived from its kind and
 * byte size, and pairs such a pack with its Modrinth update result.
 */
using System.Buffers;
using System.IO;

namespace IxmeTia;

/// <summary>
/// 已安装的数据包、资源包或光影包。
/// </summary>
public sealed record LocalContentPack(
    ContentPackKind Kind,
    string Path,
    string FileName,
    long Bytes,
    string Description,
    string PackFormat)
{
    /// <summary>光影包对应的目录;默认为空。</summary>
    public string BaseDirectory { get; init; } = "";

    public string KindText => Kind switch
    {
        ContentPackKind.ResourcePack => "资源包",
        ContentPackKind.ShaderPack => "光影",
        _ => "数据包",
    };

    /// <summary>
    /// Uses 1024-based units with up to two decimals, so 1536 bytes gives 1.5 KB and 1023 gives
    /// 1023 B.
    /// </summary>
    public string SizeText =>
        Bytes >= 1024 * 1024 ? $"{Bytes / 1024.0 / 1024.0:0.##} MB"
        : Bytes >= 1024 ? $"{Bytes / 1024.0:0.##} KB"
        : $"{Bytes} B";
}

/// <summary>一个已安装内容包对应的 Modrinth 更新结果。</summary>
public sealed record ContentUpdateRow(
    LocalContentPack Pack,
    string StatusText,
    string MatchedTitle,
    ModrinthDownload? Download,
    string LatestVersionLabel,
    bool HasUpdate);
