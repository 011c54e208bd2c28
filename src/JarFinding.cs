/*
 * Two records: one holds the safety scan's verdict on a single mod JAR, and one holds a quarantine
 * index entry. TrustLabel turns the trust value into display text.
 */
namespace IxmeTia;

// 安全检查对一个模组 JAR 的结论：路径、文件名、大小、SHA-1、判定、来源与建议。
internal sealed record JarFinding(
    string Path,
    string FileName,
    long Size,
    string Sha1,
    JarTrust Trust,
    string Source,
    string Advice)
{
    /// <summary>
    /// Every JarTrust value other than Blocked and Known gets the unknown-source label.
    /// </summary>
    public string TrustLabel => Trust switch
    {
        JarTrust.Blocked => "危险",
        JarTrust.Known => "已核验",
        _ => "未知来源",
    };
}

// 隔离区索引（quarantine.json）的一条：隔离区里的文件名、原路径、隔离时间（ISO 8601）与 SHA-1。
internal sealed record QuarantineEntry(
    string FileName,
    string Original,
    string QuarantinedAt,
    string Sha1);
