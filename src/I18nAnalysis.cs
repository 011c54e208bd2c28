/*
 * Holds pack coverage results and candidate pack downloads, and derives display strings from their
 * fields.
 */
namespace IxmeTia;

/// <summary>汉化包同本地模組的覆蓋分析。</summary>
internal sealed record I18nAnalysis(
    int Total,                 // 本地已啟用的模組數
    int Covered,               // 其中被汉化包覆蓋的數量
    string[] Uncovered,        // 仍是英文的模組 id
    int Namespaces,            // 汉化包裡的 namespace 總數
    string PackPath)           // 汉化包路徑
{
    /// <summary>
    /// Integer division truncates, so 2 of 3 gives 66%; a zero total skips the division and shows a
    /// dash.
    /// </summary>
    public string CoverageLabel => Total == 0 ? "—" : $"{Covered * 100 / Total}%";
    public string Summary => $"汉化包覆盖 {Covered} / {Total} 个已启用模组（{CoverageLabel}），语言包内共 {Namespaces} 个命名空间。";
}

/// <summary>可候选的汉化资产。</summary>
internal sealed record I18nAsset(string Name, string Url, long Bytes, string Tag, DateTimeOffset PublishedAt)
{
    /// <summary>
    /// Below 1 MB it shows whole KB, at least 1, and 1572864 bytes gives 1.5 MB.
    /// </summary>
    public string Size => Bytes >= 1024 * 1024 ? $"{Bytes / (1024.0 * 1024):0.#} MB" : $"{Math.Max(1, Bytes / 1024)} KB";
    public string Label => $"{Name} · {Size} · {Tag}";
}
