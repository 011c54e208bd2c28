/*
 * Wraps a news item for the template. Title and Body pass through, and HasLink is true only for an
 * absolute HTTPS link. Meta joins the category, the local date and a machine-translation tag.
 */
namespace IxmeTia;

/// <summary>新闻页的一条：模板显示标题、分类与日期、正文，有 HTTPS 链接时给出「阅读全文」。</summary>
internal sealed record NewsEntry(AppNewsItem Item)
{
    public string Title => Item.Title;
    public string Body => Item.Body;
    /// <summary>OpenNewsLinkClicked 读它，只打开绝对 HTTPS 地址。</summary>
    public string? Link => Item.Link;
    /// <summary>
    /// Link itself is not filtered; this flag decides whether the read-more button appears.
    /// </summary>
    public bool HasLink => IsHttps(Item.Link);

    /// <summary>例如「更新 · 2024-05-01 · 机器翻译」；缺的部分不显示。</summary>
    public string Meta => string.Join(" · ", new[]
    {
        Item.Category,
        Item.PublishedAt == default ? null : Item.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd"),
        Item.Translated ? "机器翻译" : null,
    }.Where(part => !string.IsNullOrWhiteSpace(part)));

    private static bool IsHttps(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
