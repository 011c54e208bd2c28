/*
 * Unknown has the highest value, so it sorts after Modrinth and Mojang.
 */
namespace IxmeTia;

// 文件来源；按此顺序排序。
public enum ProvenanceKind
{
    Modrinth,
    Mojang,
    Unknown
}
