using System.Net;
using System.Text.RegularExpressions;

namespace IxmeTia;

// 自定义主页（本地或在线网页）以纯文字显示在主页卡片里：去掉脚本、样式与标签，保留段落换行。
internal static class HomePageText
{
    private const int MaxInput = 512 * 1024;
    private const int MaxText = 8000;
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(2);

    public static string FromHtml(string html)
    {
        var text = html.Length > MaxInput ? html[..MaxInput] : html;
        text = Regex.Replace(text, @"<!--.*?-->|<(script|style|head|template|noscript)\b[^>]*>.*?</\1\s*>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline, Limit);
        // Block ends become line breaks and list items get a bullet, so the page keeps its shape.
        text = Regex.Replace(text, @"<br\s*/?>|</(p|div|h[1-6]|tr|table|ul|ol|section|article|header|footer|blockquote|pre)\s*>", "\n",
            RegexOptions.IgnoreCase, Limit);
        text = Regex.Replace(text, @"<li\b[^>]*>", "\n• ", RegexOptions.IgnoreCase, Limit);
        text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", "", RegexOptions.None, Limit));
        var lines = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = Regex.Replace(raw, @"[\s\u00A0]+", " ", RegexOptions.None, Limit).Trim();
            // Runs of blank lines shrink to one, and none is kept at the start.
            if (line.Length > 0 || (lines.Count > 0 && lines[^1].Length > 0)) lines.Add(line);
        }
        var result = string.Join("\n", lines).TrimEnd();
        return result.Length > MaxText ? result[..MaxText] + "…" : result;
    }
}
