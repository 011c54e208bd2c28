/*
 * Display records for a file-provenance check: each row formats its source, size and short hash,
 * and the report counts rows by source to build one summary line.
 */
namespace IxmeTia;

// 文件来源体检的一行：来源、文件、所在目录、大小、SHA-1、项目名与官方渠道。
public sealed record FileProvenanceRow(
    ProvenanceKind Kind,
    string FileName,
    string RelativePath,
    string Folder,
    long Size,
    string Hash,
    string Title,
    string ProjectUrl,
    string Note)
{
    public string KindText => Kind switch
    {
        ProvenanceKind.Modrinth => "Modrinth",
        ProvenanceKind.Mojang => "Mojang 官方",
        _ => "未知来源",
    };

    /// <summary>
    /// Size formatting is delegated to StorageReport.Size.
    /// </summary>
    public string SizeText => StorageReport.Size(Size);

    // 前 12 位足以在 Modrinth / CurseForge 搜索；没算哈希（过大或读不出）时如实说明。
    public string HashText => Hash.Length == 0 ? "未计算哈希" : "SHA-1 " + Hash[..Math.Min(12, Hash.Length)];

    public bool IsUnknown => Kind == ProvenanceKind.Unknown;
}

// 一次体检的结果：按来源排好序的行与 Mojang 核验说明。
internal sealed record ProvenanceReport(FileProvenanceRow[] Rows, string VersionNote)
{
    /// <summary>
    /// Also used inside Summary for the unknown-source total.
    /// </summary>
    public int UnknownCount => Rows.Count(row => row.IsUnknown);

    /// <summary>
    /// An empty report gets a fixed message instead of a line of zero counts.
    /// </summary>
    public string Summary => Rows.Length == 0
        ? "没有找到可体检的文件。"
        : $"共 {Rows.Length} 个文件：Modrinth {Rows.Count(row => row.Kind == ProvenanceKind.Modrinth)} · " +
          $"Mojang 官方 {Rows.Count(row => row.Kind == ProvenanceKind.Mojang)} · 未知来源 {UnknownCount}。";
}
