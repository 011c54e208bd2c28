/*
 * Record for one pack found on disk, with state and size text derived for display.
 */
namespace IxmeTia;

sealed record LocalPack(
    string Path, string FileName, bool IsFolder, bool Enabled, long Bytes, bool Removed)
{
    public string? PackFormat { get; init; }
    public string State => Removed ? "已移出" : Enabled ? "已启用" : "未启用";
    public bool Active => Enabled && !Removed;
    /// <summary>
    /// Uses binary units with up to two decimals: 1,572,864 bytes gives 1.5 MB, 2,048 gives 2 KB,
    /// and 1,000 stays 1000 B.
    /// </summary>
    public string Size => Bytes >= 1_048_576 ? $"{Bytes / 1_048_576.0:0.##} MB"
        : Bytes >= 1024 ? $"{Bytes / 1024.0:0.##} KB" : $"{Bytes} B";
}
