/*
 * Takeover and Reference share one underlying value, so code comparing against either name sees
 * the same mode.
 */
namespace IxmeTia;

// 从其他启动器迁移实例的方式；Reference 即接管原目录。
internal enum MigrationMode
{
    Reference,
    Takeover = Reference,
    Copy,
    HardLink
}
