/*
 * Builds a static conflict report from the active mods in an instance's mods directory without
 * launching the game or changing any file. Analyze reads each active mod's metadata, groups the
 * mods by case-insensitive ID, and collects the virtual IDs they provide. It then checks every
 * mod's depends, dependency IDs, breaks, environment and loader, and sorts the resulting issues
 * into a ConflictScanReport. Version checks go through Satisfies, which sends bracketed Maven
 * ranges to SatisfiesMaven and space-separated Fabric constraints to SatisfiesToken. Those
 * comparisons rest on CompareVersions and the numeric segments extracted by Numbers, and Describe
 * turns a finished report into plain text.
 */
using System.IO;
using System.Text;

namespace IxmeTia;

/// <summary>
/// Mod 冲突预扫描——在启动前只读 mods 目录，不改任何文件。
///
/// 基于 [Mod 元数据（本地安装）](ModDependencies.cs) 里能一致识别的 Fabric / Quilt / Forge /
/// Neo 入口文件做以下检查：
///
/// - <b>重复的 Mod ID</b>：两个文件以同一个 ID 加载，加载器必然报错；
/// - <b>版本区间不满足</b>：某个 Mod 的 <c>depends</c> 指向的 Mod 已安装，但版本不在声明的区间内；
/// - <b>缺少必需依赖</b>：某个 Mod 的 <c>depends</c> 指向的 ID 在 mods 目录里找不到；
/// - <b>不兼容声明</b>：某个 Mod 的 <c>breaks</c> 声明冲突的 ID 已安装，且版本落在声明的区间内；
/// - <b>仅服务端 Mod</b>：元数据声明 <c>environment=server</c>；
/// - <b>加载器不匹配</b>：元数据里写明了加载器，而当前实例又不是它（仅在元数据明确时提示）。
///
/// 注意：这里<b>得不到最终把哪个 Mod 加载起来</b>，报告只说明「存在会冲突的组合」，不替加载器下结论。
/// </summary>
internal static class ModConflictScan
{
    /// <summary>扫描 <paramref name="gameDirectory"/> 的 mods 目录，返回本次报告。</summary>
    public static ConflictScanReport Analyze(string gameDirectory, string loaderKind)
    {
        var issues = new List<ConflictIssue>();

        var mods = new LocalMods(gameDirectory);
        var active = new List<(LocalMod Mod, ModFileDetails Details)>();
        try
        {
            foreach (var mod in mods.Read(removed: false).Where(mod => mod.Active))
            {
                try
                {
                    // A file whose metadata cannot be read is dropped here, so it is not counted
                    // in ModCount and takes part in no check.
                    active.Add((mod, ModDependencies.ReadDetails(mod.Path)));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // 单个文件读不出元数据时跳过，不影响其余 Mod。
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // If listing the directory itself fails, the report is empty and its ModCount of 0
            // makes Summary say the mods directory is empty.
            return new ConflictScanReport([], 0, DateTimeOffset.Now);
        }

        // 按 ID 分组：一个 ID 出现多次就是「重复」。
        var byId = new Dictionary<string, List<(string File, string Version, string Name)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (mod, details) in active)
        {
            var modId = details.Id;
            // A mod with no ID stays in active, so its own dependencies and flags are still
            // checked below. It just cannot be grouped, matched as a dependency or reported as a
            // duplicate.
            if (modId is null || modId.Length == 0)
            {
                continue;
            }

            if (!byId.TryGetValue(modId, out var list))
            {
                byId[modId] = list = [];
            }
            // Name falls back to the file name, while Version may stay null and shows as "?" in
            // the duplicate message.
            list.Add((mod.FileName, details.Version, details.Name ?? mod.FileName));
        }

        // Because the dictionary ignores case, files with IDs "Foo" and "foo" fall into one group
        // and produce a single duplicate error.
        foreach (var (modId, files) in byId.Where(pair => pair.Value.Count > 1))
        {
            issues.Add(new ConflictIssue(
                ConflictLevel.Error,
                "重复的 Mod ID：" + modId,
                $"已安装 {files.Count} 个同 ID 的 Mod（版本：{string.Join("、", files.Select(file => file.Version ?? "?"))}），加载器会只取其一或直接报错。",
                [.. files.Select(file => file.File)]));
        }

        // mods 目录里的 ID 集合（含重复 ID 计一次，便于「依赖已满足」判断）。
        var installedIds = new HashSet<string>(byId.Keys, StringComparer.OrdinalIgnoreCase);

        // 同时把它们「声明提供的虚拟 ID」收集起来：真实 Mod 比虚拟 ID 优先。
        var provided = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // 虚拟 ID -> 提供它的版本
        foreach (var (_, details) in active)
        {
            foreach (var virtualId in details.Provides)
            {
                // A virtual ID is recorded only when no real mod uses it and no earlier mod
                // already provides it, so the first provider in active order wins.
                if (virtualId.Length > 0 && !installedIds.Contains(virtualId) && !provided.ContainsKey(virtualId))
                {
                    provided[virtualId] = details.Version ?? "";
                }
            }
        }

        foreach (var (mod, details) in active)
        {
            var displayName = details.Name is { Length: > 0 } text ? text : mod.FileName;

            // 依赖版本：depends 指向的 Mod 只装了一份且版本不在声明的区间内 → 版本区间不满足。
            foreach (var (modId, versionRange) in details.Depends)
            {
                // A target with no installed real mod is skipped here, because this loop only
                // judges versions of mods that are present.
                if (ModDependencies.IsBuiltin(modId)
                    || !byId.TryGetValue(modId, out var hosts)
                    || provided.ContainsKey(modId))
                {
                    continue;
                }

                // With several copies installed, the duplicate-ID error already covers the target,
                // so no single version is compared. An empty or missing installed version also
                // passes unchecked.
                if (hosts.Count == 1)
                {
                    var installedVersion = hosts[0].Version;
                    if (installedVersion is { Length: > 0 } && !Satisfies(installedVersion, versionRange))
                    {
                        issues.Add(new ConflictIssue(
                            ConflictLevel.Warning,
                            "版本区间不满足：" + modId,
                            $"{displayName} 要求 {modId} {versionRange}，已安装 {installedVersion}。",
                            [mod.FileName, hosts[0].File]));
                    }
                }
            }

            foreach (var modId in details.DependencyIds)
            {
                // A provided virtual ID counts as installed, so depending on an ID that another
                // mod lists in Provides raises no error.
                if (!ModDependencies.IsBuiltin(modId)
                    && !installedIds.Contains(modId)
                    && !provided.ContainsKey(modId))
                {
                    issues.Add(new ConflictIssue(
                        ConflictLevel.Error,
                        "缺少必需依赖：" + modId,
                        displayName + " 要求安装 " + modId + "，mods 目录中没有找到。",
                        [mod.FileName]));
                }
            }

            foreach (var (modId, breakRange) in details.Breaks)
            {
                // The warning fires when any installed copy falls inside the declared range. A
                // missing version is compared as an empty string, whose numbers count as zeros,
                // and an empty or "*" range matches every version.
                if (!ModDependencies.IsBuiltin(modId) && byId.TryGetValue(modId, out var broken)
                    && broken.Any(file => Satisfies(file.Version ?? "", breakRange)))
                {
                    issues.Add(new ConflictIssue(
                        ConflictLevel.Warning,
                        "不兼容声明：" + displayName + " 与 " + modId,
                        displayName + " 在元数据中声明与 " + modId + " 冲突，建议只保留其一。",
                        [mod.FileName, .. byId[modId].Select(file => file.File).Take(2)]));
                }
            }

            // The comparison is ordinal and case-sensitive, so only the exact lowercase value
            // "server" raises this warning.
            if (details.Environment == "server")
            {
                issues.Add(new ConflictIssue(
                    ConflictLevel.Warning,
                    "仅服务端 Mod：" + displayName,
                    "该 Mod 声明 environment=server，通常只应装在服务端，客户端加载可能报错或无效。",
                    [mod.FileName]));
            }

            if (LoaderMismatch(loaderKind, details.Loader))
            {
                issues.Add(new ConflictIssue(
                    ConflictLevel.Warning,
                    "加载器不匹配：" + displayName,
                    $"当前实例加载器为 {loaderKind}，但该 Mod 是为 {details.Loader} 编写的。",
                    [mod.FileName]));
            }
        }

        // OrderBy is stable, so issues with equal level and title keep the order in which they
        // were found. Level order follows the numeric values of ConflictLevel.
        issues = issues.OrderBy(issue => issue.Level).ThenBy(issue => issue.Title, StringComparer.OrdinalIgnoreCase).ToList();
        // ModCount counts mods whose metadata was read, including those without an ID, rather than
        // the number of files in the directory.
        return new ConflictScanReport([.. issues], active.Count, DateTimeOffset.Now);
    }

    /// <summary>加载器种类是否与 Mod 声明明显冲突（两边都已知且不一致时才报）。</summary>
    private static bool LoaderMismatch(string loaderKind, string modLoader)
    {
        // Both sides are lowercased so case never matters. An unknown mod loader, a vanilla
        // instance or an empty kind never count as a mismatch.
        var kind = loaderKind.ToLowerInvariant();
        var mod = modLoader.ToLowerInvariant();
        if (mod == "unknown" || kind is "vanilla" or "")
        {
            return false;
        }

        // The instance kind is matched by substring, so a kind of "neoforge" counts as Forge
        // because it contains "forge". The mod side must equal one of the names exactly. For
        // example, kind "fabric" with mod "forge" returns true, while two unrecognised names
        // return false.
        var kindIsFabric = kind.Contains("fabric") || kind.Contains("quilt");
        var modIsFabric = mod is "fabric" or "quilt";
        var kindIsForge = kind.Contains("forge") || kind.Contains("neoforge");
        var modIsForge = mod is "forge" or "neoforge";

        return (kindIsFabric && modIsForge) || (kindIsForge && modIsFabric);
    }

    /// <summary>
    /// 判断已安装版本是否满足依赖声明的版本区间。
    ///
    /// 这是 <b>尽力而为</b> 的匹配：两边都能解析出数字段时才真正比较，无法解析的一律放行。
    /// NeoForge/Forge 的 Maven 区间（<c>[1.0,2.0)</c>）与 Fabric 的比较区间都覆盖。
    /// </summary>
    internal static bool Satisfies(string version, string? range)
    {
        // A null, blank or "*" range accepts any version.
        if (string.IsNullOrWhiteSpace(range) || range.Trim() is "" or "*")
        {
            return true;
        }

        range = range.Trim();
        // A range opening with "(" or "[" is read as a Maven interval. Otherwise it is split on
        // spaces and every token must hold, so ">=1.2.0 <2.0.0" accepts 1.5 but rejects 2.0.0.
        if (range[0] is '(' or '[')
        {
            return SatisfiesMaven(version, range);
        }

        // Fabric 风格：">=1.2.0 <2.0.0"，多个约束用空格分隔。
        foreach (var token in range.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!SatisfiesToken(version, token.Trim()))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Maven 区间：<c>[1.0,2.0)</c> 或 <c>[1.0.0]</c>（精确）。</summary>
    private static bool SatisfiesMaven(string version, string range)
    {
        var comma = range.IndexOf(',');
        string min;
        string max;
        var includeMin = range[0] == '[';
        bool includeMax;
        // Without a comma, the bracket contents serve as both bounds and both are inclusive, so
        // "[1.0.0]" accepts only versions that compare equal to 1.0.0, such as "1.0".
        if (comma < 0)
        {
            // 单值：精确匹配。
            min = max = range.Trim('[', ']', '(', ')');
            includeMax = includeMin = true;
        }
        else
        {
            // For "[1.0,2.0)" the comma is at index 4, giving min "1.0" with includeMin true.
            // maxPart "2.0)" gives max "2.0" with includeMax false, so 1.9.9 passes and 2.0 is
            // rejected.
            min = range[1..comma].Trim(); // 去掉 '[' 或 '('
            var maxPart = range[(comma + 1)..];
            includeMax = maxPart.Contains(']');
            max = maxPart.Trim('[', ']', '(', ')');
        }

        // An empty bound, as in "[1.0,)" or "(,2.0]", leaves that side of the interval open.
        if (min.Length > 0)
        {
            var comparison = CompareVersions(version, min);
            if (comparison < 0 || (comparison == 0 && !includeMin))
            {
                return false;
            }
        }

        if (max.Length > 0)
        {
            var comparison = CompareVersions(version, max);
            if (comparison > 0 || (comparison == 0 && !includeMax))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Fabric 风格单个约束：<c>&gt;=1.2.0</c>、<c>&lt;2.0.0</c>、<c>=1.0.0</c>、<c>~1.2.0</c>、<c>^1.0.0</c>。</summary>
    private static bool SatisfiesToken(string version, string token)
    {
        if (token.Length == 0)
        {
            return true;
        }

        if (token[0] == '>')
        {
            // ">=" is tested before ">" so that the two-character operator is not read as ">"
            // followed by "=1.2".
            if (token.StartsWith(">=", StringComparison.Ordinal))
            {
                return CompareVersions(version, token[2..].Trim()) >= 0;
            }
            return CompareVersions(version, token[1..].Trim()) > 0;
        }

        if (token[0] == '<')
        {
            if (token.StartsWith("<=", StringComparison.Ordinal))
            {
                return CompareVersions(version, token[2..].Trim()) <= 0;
            }
            return CompareVersions(version, token[1..].Trim()) < 0;
        }

        if (token[0] == '=')
        {
            return VersionMatches(version, token[1..].Trim());
        }

        // For "~1.2.0" the numbers are [1,2,0], which gives ceiling "1.3", so 1.2.9 passes and
        // 1.3.0 fails. A single-segment "~1" gets ceiling "2". An operand with no leading number
        // accepts anything.
        if (token[0] == '~')
        {
            // ~1.2.0：>= 1.2.0 且 < 1.3.0。
            var expected = token[1..].Trim();
            var segments = Numbers(expected);
            if (segments.Length == 0)
            {
                return true;
            }

            var ceiling = segments.Length >= 2
                ? $"{segments[0]}.{segments[1] + 1}"
                : $"{segments[0] + 1}";
            return CompareVersions(version, expected) >= 0 && CompareVersions(version, ceiling) < 0;
        }

        // For "^1.2.0" the ceiling is "2.0", so 1.9 passes and 2.0.0 fails. "^1" likewise gets
        // ceiling "2".
        if (token[0] == '^')
        {
            // ^1.2.0：>= 1.2.0 且 < 2.0。
            var expected = token[1..].Trim();
            var segments = Numbers(expected);
            if (segments.Length == 0)
            {
                return true;
            }

            var ceiling = segments.Length >= 2
                ? $"{segments[0] + 1}.0"
                : $"{segments[0] + 1}";
            return CompareVersions(version, expected) >= 0 && CompareVersions(version, ceiling) < 0;
        }

        // A token with no operator, such as "1.2.x" or "1.2.0", is handled as a wildcard or plain
        // version match.
        return VersionMatches(version, token);
    }

    /// <summary>不带比较符的版本通配：<c>1.2.*</c> / <c>1.2.x</c> 只比较已出现的段。</summary>
    private static bool VersionMatches(string version, string expected)
    {
        if (expected.Length == 0)
        {
            return true;
        }

        // 去掉通配后缀，只检查前缀是否一致。
        var prefix = expected
            .Replace(".x", "", StringComparison.OrdinalIgnoreCase)
            .Replace(".X", "", StringComparison.OrdinalIgnoreCase)
            .Replace("*", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd('.');
        if (prefix.Length == 0)
        {
            return true;
        }

        // A numeric tie counts as a match first, so "1.2" matches "1.2.0".
        if (CompareVersions(version, prefix) == 0)
        {
            return true;
        }

        // The dotted prefix check lets "1.2.x" (prefix "1.2") accept "1.2.7", because "1.2.7."
        // starts with "1.2.". It rejects "1.20", because "1.20." does not.
        return (version + ".").StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the leading digit run of each segment split on ".", "-" and "+", and stops at the
    /// first segment that does not start with a digit or whose digits overflow int. For example,
    /// "1.20.1-beta1" gives [1,20,1] and "2a" keeps 2, while an empty or non-numeric string gives
    /// an empty array.
    /// </summary>
    private static int[] Numbers(string version)
    {
        var list = new List<int>();
        foreach (var segment in version.Split(['.', '-', '+']))
        {
            var index = 0;
            while (index < segment.Length && char.IsDigit(segment[index]))
            {
                index++;
            }

            if (index > 0 && int.TryParse(segment[..index], out var number))
            {
                list.Add(number);
                continue;
            }

            // 非数字段（如 beta1、SNAPSHOT）之后不再继续比较。
            break;
        }

        return [.. list];
    }

    /// <summary>按段比较两个版本号的数值部分（返回 &lt;0 / 0 / &gt;0）。</summary>
    internal static int CompareVersions(string left, string right)
    {
        var leftNumbers = Numbers(left);
        var rightNumbers = Numbers(right);
        // Missing trailing segments count as 0 and only the numbers take part, so "1.2.0-beta" and
        // "1.2.0" compare equal.
        var length = Math.Max(leftNumbers.Length, rightNumbers.Length);
        for (var index = 0; index < length; index++)
        {
            var leftValue = index < leftNumbers.Length ? leftNumbers[index] : 0;
            var rightValue = index < rightNumbers.Length ? rightNumbers[index] : 0;
            if (leftValue != rightValue)
            {
                return leftValue.CompareTo(rightValue);
            }
        }

        // When the numbers tie the versions count as equal, so "1.2" meets ">=1.2.0".
        return 0;
    }

    /// <summary>把报告文本化，供日志或复制用。</summary>
    public static string Describe(ConflictScanReport report)
    {
        var builder = new StringBuilder();
        // The time comes from the report's own ScannedAt, shown in local time, so a copied report
        // shows when it was scanned rather than when it was copied.
        builder.AppendLine($"模组冲突预扫描 · {report.ScannedAt.LocalDateTime:yyyy-MM-dd HH:mm}");
        builder.AppendLine(report.Summary);
        foreach (var issue in report.Issues)
        {
            builder.AppendLine($"[{issue.LevelText}] {issue.Title}");
            builder.AppendLine($"    {issue.Detail}");
            // An issue with no files gets no file line.
            if (issue.FileText.Length > 0)
            {
                builder.AppendLine($"    文件：{issue.FileText}");
            }
        }

        return builder.ToString();
    }
}
