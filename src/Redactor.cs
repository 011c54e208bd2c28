/*
 * Masks sensitive parts of log text in four regex passes. Windows drive paths become a
 * placeholder, secret-named URL parameters and key/value assignments lose only their value, and
 * any remaining long Base64-like run is replaced whole. Each pass works on the previous output, so
 * paths are already replaced before the secret patterns scan the text.
 */
using System.Text.RegularExpressions;

namespace IxmeTia;

/// <summary>
/// 崩溃日志脱敏：上传给开发者或贴到论坛前，先把 Windows 用户名、token 等去掉。
/// 纯字符串处理，不依赖任何外部环境变量，便于单元测试。
/// </summary>
internal static class Redactor
{
    private const string PathPlaceholder = "<路径>";
    private const string SecretPlaceholder = "***";
    private const string TokenPlaceholder = "<已隐藏>";

    /// <summary>
    /// 对文本做完整脱敏：先处理路径，再处理常见的密钥赋值形式，最后兜底遮蔽超长 token。
    /// </summary>
    public static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        string result = WindowsPath.Replace(text, PathPlaceholder);
        // $1 keeps the delimiter and the parameter name, so "?access_token=abc&x=1" becomes
        // "?access_token=***&x=1".
        result = UrlSecret.Replace(result, $"$1{SecretPlaceholder}");
        // ${prefix} keeps the key, separator and spacing. A quoted value is replaced together with
        // its quotes, so "token": "abc" becomes "token": ***.
        result = KeyValueSecret.Replace(result, $"${{prefix}}{SecretPlaceholder}");
        // This pass runs last to catch values without a recognizable key. A match needs 32 or more
        // letters, digits, + or / between word boundaries, so a bare 40-character hex hash is
        // replaced as well.
        result = LongToken.Replace(result, TokenPlaceholder);
        return result;
    }

    // C:\Users\<name>\... 以及用户名本身。一次匹配整段路径，避免把
    // "<路径>\Users\某用户" 这种「路径开头已替换、结尾用户名还在」的残缺结果漏出来。
    private static readonly Regex WindowsPath = new(
        @"\b[A-Za-z]:[\\/](?:[^\\/:*?""<>|\r\n]*[\\/])*(?:[^\\/:*?""<>|\r\n,;()\[\]{}，。；：！？、 ]| (?![ \t]*[A-Za-z]:[\\/]))*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // 登录链接里的 accessToken 等参数，遮蔽参数值，保留参数名。
    private static readonly Regex UrlSecret = new(
        @"([?&](?:access[_-]?token|refresh[_-]?token|token|api[_-]?key|apikey|key|secret|password|passwd|pwd|signature|sig|code)=)[^&#\s]*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // accessToken=xxx、"token": "xxx" 这类泄露；匹配到换行为止，避免吞掉后续日志。
    private static readonly Regex KeyValueSecret = new(
        @"(?<prefix>\b(?:access[_-]?token|refresh[_-]?token|id[_-]?token|token|api[_-]?key|apikey|secret|password|passwd|pwd|key)\b""?\s*(?::|=|：)\s*)(?<value>""[^""\r\n]*""|'[^'\r\n]*'|[^\s,;&}\]\r\n]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // 32 位以上的连续 Base64 风格字符串，多为漏到日志里的裸 token。
    private static readonly Regex LongToken = new(
        @"\b[A-Za-z0-9+/]{32,}={0,2}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
