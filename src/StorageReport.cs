/*
 * Records for a storage tally: labelled entries with byte sizes, suggestions, duplicate jar names
 * and a cleanable total; Size formats byte counts.
 */
namespace IxmeTia;

// 我的数据目录的空间盘点：只统计、不删除；SafeToClean 标出可安全清理的条目。
internal sealed record StorageEntry(
    string Label,
    string Path,
    long Bytes,
    string Detail,
    bool SafeToClean);

internal sealed record StorageReport(
    long TotalBytes,
    StorageEntry[] Entries,
    StorageEntry[] Instances,
    string[] Suggestions,
    string[] DuplicateJars,
    long CleanableBytes)
{
    /// <summary>
    /// Picks the largest 1024-based unit reached, e.g. 1536 gives "1.5 KB" and 1048575 gives "1024
    /// KB".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1_073_741_824.0:0.##} GB",
        >= 1024L * 1024 => $"{bytes / 1_048_576.0:0.#} MB",
        >= 1024L => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes} B"
    };
}
