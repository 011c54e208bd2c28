/*
 * Holds one conflict-check finding and formats its level and file list for display.
 */
using System.Linq;

namespace IxmeTia;

/// <summary>
/// 冲突检查的一条结果：级别、标题、说明与涉及的文件。
/// </summary>
public sealed record ConflictIssue(
    ConflictLevel Level,
    string Title,
    string Detail,
    string[] Files)
{
    public string LevelText => Level switch
    {
        ConflictLevel.Warning => "警告",
        ConflictLevel.Error => "错误",
        _ => "提示"
    };

    /// <summary>
    /// Shows at most four names, so six files give four names followed by a note of 6 files.
    /// </summary>
    public string FileText => Files.Length == 0
        ? ""
        : string.Join("、", Files.Take(4)) + (Files.Length > 4 ? $" 等 {Files.Length} 个文件" : "");
}
