namespace IxmeTia;

// 安全检查对一个 JAR 的判定。
internal enum JarTrust
{
    Blocked,
    Known,
    Unknown
}
