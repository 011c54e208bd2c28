using System;

namespace IxmeTia;

/// <summary>
/// One entry of the news feed.
/// </summary>
internal sealed record AppNewsItem(string Id, string Title, string Body, bool Translated = false,
    string Category = null, string Link = null, string ImageUrl = null,
    DateTimeOffset PublishedAt = default);

/// <summary>
/// The news feed.
/// </summary>
internal sealed record AppNewsRoster(AppNewsItem[] Items);
