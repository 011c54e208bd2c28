/*
 * Names the three content-pack kinds the launcher tells apart.
 */
namespace IxmeTia;

// 内容包类型。
public enum ContentPackKind
{
    ResourcePack,
    ShaderPack,
    DataPack
}
