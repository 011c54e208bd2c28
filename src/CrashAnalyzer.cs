/*
 * Reads game crash report text files and turns them into advice. Parse scans each line once and
 * collects the description, the first exception line, the last Caused by line, a capped list of
 * stack frames, and mod ids found in MOD sections and System Details. Diagnose then joins the
 * exception, root cause and stack into one lowercase string. It tries the built-in rules in order,
 * then the remote rules set by SetRemoteRules, and returns the first hit. SuspectMods compares the
 * ids of installed jars with the report text that comes before System Details. The remote rule
 * array is static state that each SetRemoteRules call replaces as a whole.
 */
using System.Text.RegularExpressions;

namespace IxmeTia;

/// <summary>崩溃报告解析与智能诊断：识别报错模式并给出针对性建议。</summary>
internal static class CrashAnalyzer
{
    private static readonly Regex DescriptionLine = new("^Description:\\s*(.+)$", RegexOptions.Compiled);
    private static readonly Regex TimeLine = new("^Time:\\s*(.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a whole line that is a dotted, qualified type name ending in Exception, Error or
    /// Throwable, with an optional ": message" after it. For example,
    /// "java.lang.NullPointerException: x" matches, but a bare "Exception" with no dot does not.
    /// </summary>
    private static readonly Regex ExceptionLine = new("^[a-zA-Z_$][\\w$]*(\\.[\\w$]+)+(Exception|Error|Throwable)(:\\s.*)?$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the id from a section header such as "-- MOD examplemod --"; the id cannot contain
    /// whitespace.
    /// </summary>
    private static readonly Regex ModSection = new("^-- MOD (\\S+) --$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the parenthesised id in a line such as "Example Mod (examplemod)"; tried before the
    /// Fabric form. Words with a ':' are left out, so "Operating System: Windows 10 (amd64)" is
    /// no mod.
    /// </summary>
    private static readonly Regex SystemDetailMod = new("^\\s*(?:[^\\s(:]+\\s+)+\\(([a-zA-Z0-9_.-]+)\\)", RegexOptions.Compiled);
    // Fabric lists its mods two tabs deep; one-tab details such as "Memory: …" are no mods.
    private static readonly Regex FabricModsLine = new("^\\t\\t\\s*([a-zA-Z0-9_.-]+):\\s", RegexOptions.Compiled);

    /// <summary>（模式，建议，可选：模式中用于捕获模组名的命名组），纯数据，便于后续从索引下发更新。</summary>
    internal sealed record CrashRuleDefinition(string Id, string Title, string Pattern, string[] Advice, string? ModGroup = null);

    /// <summary>
    /// Built-in rule whose Pattern is matched against the lowercased corpus in Diagnose. When
    /// ModGroup names a capture group, that group's text fills {mod} in the advice.
    /// </summary>
    private sealed record CrashRule(string Pattern, CrashSuggestion Suggestion, string? ModGroup = null)
    {
        /// <summary>
        /// Replaces every {mod} placeholder using ordinal comparison; advice lines without a
        /// placeholder pass through unchanged.
        /// </summary>
        public string[] BuildAdvice(string mod) => Suggestion.Advice.Select(line => line.Replace("{mod}", mod, StringComparison.Ordinal)).ToArray();
    }

    /// <summary>
    /// Remote rules paired with their compiled regexes; the array is empty until SetRemoteRules
    /// runs. Diagnose reads whichever array is current when its second loop starts.
    /// </summary>
    private static (CrashRuleDefinition Def, Regex Regex)[] _remoteRules = Array.Empty<(CrashRuleDefinition, Regex)>();

    /// <summary>已从远端索引加载的规则数量。</summary>
    public static int RemoteRuleCount => _remoteRules.Length;

    /// <summary>应用来自远端索引的规则包；非法条目被静默丢弃。</summary>
    public static void SetRemoteRules(IEnumerable<CrashRuleDefinition> rules)
    {
        var compiled = new List<(CrashRuleDefinition, Regex)>();
        foreach (var rule in rules)
        {
            // An entry is dropped when its title is blank or over 80 chars, its pattern is blank
            // or over 400 chars, or its advice has zero or more than six lines. For example, a
            // rule with 7 advice lines is never compiled.
            var unsafeEntry = string.IsNullOrWhiteSpace(rule.Title) || rule.Title.Length > 80
                || string.IsNullOrWhiteSpace(rule.Pattern) || rule.Pattern.Length > 400
                || rule.Advice.Length > 6 || rule.Advice.Length == 0;
            if (unsafeEntry)
            {
                continue;
            }
            try
            {
                // Remote patterns are compiled case-insensitive, with a one-second match timeout
                // for each match call.
                compiled.Add((rule, new Regex(rule.Pattern, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1))));
            }
            catch (ArgumentException)
            {
                // 跳过损坏的正则条目
            }
        }
        // Replaces the previous set entirely, so passing an empty sequence clears all remote
        // rules.
        _remoteRules = compiled.ToArray();
    }

    /// <summary>
    /// Order matters because Diagnose returns the first match. For example, a corpus containing
    /// both "noclassdeffounderror" and "outofmemoryerror" yields the memory advice. Patterns are
    /// lowercase because the corpus is lowercased, which also means captured mod names come back in
    /// lowercase.
    /// </summary>
    private static readonly CrashRule[] Rules =
    {
        new("glfw error 65542|does not appear to support opengl|pixel format not accelerated",
            new("显卡驱动不支持 OpenGL", new[]
            {
                "更新显卡驱动到最新版本。",
                "在带图形加速的 Windows 会话中启动（远程桌面可能受限）。",
                "老旧显卡可尝试更新到官方最后支持的驱动。"
            })),
        new("outofmemoryerror",
            new("内存不足（OutOfMemoryError）", new[]
            {
                "提高分配内存：设置 → 启动选项，或实例页的内存上限。",
                "减少同时启用的模组、光影与高清资源包。",
                "长期内存越涨越高可能来自模组内存泄漏，可分批排查。"
            })),
        new("missing fabric api|unsupported platform version",
            new("Fabric API 缺失或版本不符", new[]
            {
                "安装与游戏版本匹配的 Fabric API。",
                "从 Mod 管理页确认 API 已启用（无 .disabled 后缀）。"
            })),
        new("could not find required mod: (?<mod>[\\w.\\-]+) requires",
            new("缺少 Fabric 前置依赖", new[]
            {
                "模组 {mod} 声明的前置模组缺失或版本不符。",
                "安装其发布页标注的必需依赖，并确认版本区间。"
            }), "mod"),
        new("mod '(?<mod>[^']+)'.*requires '[^']+'.*but it is missing",
            new("缺少 Fabric 前置依赖", new[]
            {
                "模组 {mod} 声明的前置模组缺失。",
                "安装其发布页标注的必需依赖，并确认版本区间。"
            }), "mod"),
        new("loader.*crash: caught exception from (?<mod>[^ (]+)",
            new("模组加载时崩溃", new[]
            {
                "模组 {mod} 在加载阶段抛出异常。",
                "更新该模组到适配当前版本的最新版，或暂时禁用它。"
            }), "mod"),
        new("failed loading config file .*for modid (?<mod>[\\w.\\-]+)",
            new("模组配置文件损坏", new[]
            {
                "模组 {mod} 的配置文件无法解析。",
                "删除其生成的配置后重进游戏，或恢复之前的配置备份。"
            }), "mod"),
        new("duplicatemods|duplicate mods|found a duplicate mod",
            new("存在重复的模组文件", new[]
            {
                "同一模组的多个版本同时在 Mod 目录中。",
                "在 Mod 管理页搜索同名项并禁用或移出旧版本。"
            })),
        new("mixin.*failed|invalidinjectionexception|mixintransformererror|mixinapplyerror",
            new("Mixin 注入失败（模组冲突）", new[]
            {
                "两个模组修改了同一处游戏代码导致冲突。",
                "查看堆栈中出现的模组名，逐个禁用定位冲突方。",
                "更新冲突模组可能已修复兼容问题。"
            })),
        new("the fabric rendering api is not available.*install indium",
            new("Sodium 缺少 Indium", new[]
            {
                "Sodium 需要安装 Indium 才能兼容部分渲染模组。",
                "安装与版本匹配的 Indium，或移除依赖渲染 API 的模组。"
            })),
        new("nosuchmethoderror|nosuchfielderror|incompatibleclasschangeerror|abstractmethoderror",
            new("模组与游戏或加载器版本不匹配", new[]
            {
                "检查堆栈中提到的模组是否有适配此游戏版本的更新。",
                "确认加载器版本（Forge/Fabric/NeoForge）与模组要求一致。"
            })),
        new("classnotfoundexception|noclassdeffounderror",
            new("缺少前置依赖", new[]
            {
                "确认所有前置模组（API 与库）已安装并已启用。",
                "部分模组需要其他模组作为依赖，留意其发布页说明。"
            })),
        new("missing or unsupported mandatory dependencies",
            new("缺少必需依赖（Forge/NeoForge）", new[]
            {
                "报告下方列出了缺失的 Mod ID 与期望版本区间。",
                "安装对应版本的前置模组后重试。"
            })),
        new("unsupportedclassversionerror",
            new("Java 版本过低", new[]
            {
                "1.17 起需要 Java 17，1.20.5 起需要 Java 21。",
                "在实例页为该实例指定更高版本的 Java，或清空以使用自动模式。"
            })),
        new("zipexception|zipfile|invalidpathexception",
            new("资源或存档文件损坏", new[]
            {
                "从备份恢复存档，或重新下载损坏的模组。",
                "尝试用「校验 / 修复」重新检查游戏资源。"
            })),
        new("ticking entity|ticking block entity",
            new("某个实体或方块逻辑崩溃", new[]
            {
                "通常是堆栈中提到的模组导致的实体/方块异常。",
                "更新该模组，或暂时禁用并重试。"
            })),
        new("nosuchfileexception|filenotfoundexception",
            new("文件缺失", new[]
            {
                "用实例页的「校验 / 修复」重新下载缺失的游戏文件。",
                "检查杀毒软件是否拦截了游戏文件。"
            })),
        new("connection reset|socketexception|timed out",
            new("网络连接中断", new[]
            {
                "服务器连接被重置或超时，稍后重试。",
                "检查网络、代理与防火墙设置。"
            })),
    };

    /// <summary>
    /// Returns the full paths of *.txt files in crash-reports, newest write time first. A missing
    /// folder, or an IO or access error, gives an empty array.
    /// </summary>
    public static string[] ListReports(string gameDirectory)
    {
        try
        {
            var directory = Path.Combine(gameDirectory, "crash-reports");
            return !Directory.Exists(directory)
                ? Array.Empty<string>()
                : Directory.EnumerateFiles(directory, "*.txt").OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns null for a missing file, for a file over 4,194,304 bytes, or on IO or access errors.
    /// Otherwise each line goes through several independent checks.
    /// </summary>
    public static CrashReportInfo? Parse(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > 4_194_304)
            {
                return null;
            }

            var lines = File.ReadAllLines(path);
            string? description = null, mainException = null, rootCause = null;
            var stack = new List<string>();
            var mods = new List<string>();
            var inSystemDetails = false;

            foreach (var line in lines)
            {
                // Only the first Description line is kept; later ones are ignored.
                if (description is null)
                {
                    var descMatch = DescriptionLine.Match(line);
                    if (descMatch.Success)
                    {
                        description = descMatch.Groups[1].Value.Trim();
                    }
                }

                var modSectionMatch = ModSection.Match(line);
                if (modSectionMatch.Success)
                {
                    mods.Add(modSectionMatch.Groups[1].Value);
                }

                // System Details mode starts at its header and ends at the next line beginning
                // with "--". Mod ids are looked for only in between, while MOD section headers are
                // matched anywhere in the file.
                if (line.StartsWith("-- System Details --", StringComparison.Ordinal))
                {
                    inSystemDetails = true;
                }
                else if (inSystemDetails && line.StartsWith("--", StringComparison.Ordinal))
                {
                    inSystemDetails = false;
                }
                else if (inSystemDetails)
                {
                    // The parenthesised form is tried first. A Fabric line such as
                    // "\t\tfabric-api: Fabric API 0.1" fails it, because its first word contains
                    // ':', so it falls through and yields "fabric-api".
                    var m = SystemDetailMod.Match(line);
                    if (m.Success)
                    {
                        mods.Add(m.Groups[1].Value);
                    }
                    else
                    {
                        var fabricMatch = FabricModsLine.Match(line);
                        if (fabricMatch.Success)
                        {
                            mods.Add(fabricMatch.Groups[1].Value);
                        }
                    }
                }

                // The first line anywhere in the file that matches ExceptionLine becomes
                // mainException; it need not be in the stack.
                if (mainException is null && ExceptionLine.IsMatch(line))
                {
                    mainException = line.Trim();
                }
                // Each Caused by line overwrites the previous one, so rootCause ends as the last
                // one in the file.
                if (line.StartsWith("Caused by:", StringComparison.Ordinal))
                {
                    rootCause = line.Trim();
                }
                // Frames are kept up to 40 stack lines; every Caused by is kept and reading goes on.
                if ((line.StartsWith("\tat ", StringComparison.Ordinal) && stack.Count < 40) || line.StartsWith("Caused by:", StringComparison.Ordinal))
                {
                    stack.Add(line.Trim());
                }
            }

            // The time comes from the local LastWriteTime. Mod ids are de-duplicated ignoring
            // case, so "-- MOD examplemod --" and "ExampleMod (examplemod)" give one entry.
            return new CrashReportInfo(
                path,
                new DateTimeOffset(info.LastWriteTime),
                description ?? "（未找到描述）",
                mainException,
                rootCause,
                stack.ToArray(),
                mods.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static CrashSuggestion? Diagnose(CrashReportInfo report)
    {
        // Null MainException or RootCause joins as an empty string, so a report without them still
        // has its stack searched.
        var corpus = (report.MainException + "\n" + report.RootCause + "\n" + string.Join("\n", report.StackLines)).ToLowerInvariant();
        foreach (var rule in Rules)
        {
            // Each built-in pattern is matched through the static Regex.Match with a one-second
            // timeout.
            var match = Regex.Match(corpus, rule.Pattern, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
            if (!match.Success)
            {
                continue;
            }

            if (rule.ModGroup is not null)
            {
                // A captured name is used only if it is 1–64 chars after trimming. Otherwise, for
                // example with an empty capture, the rule's advice is returned with its literal
                // {mod}.
                var modName = match.Groups[rule.ModGroup].Value.Trim();
                if (modName.Length > 0 && modName.Length <= 64)
                {
                    return new CrashSuggestion(rule.Suggestion.Title, rule.BuildAdvice(modName));
                }
            }
            return rule.Suggestion;
        }
        // 远端更新的规则作为第二层（内置规则优先）
        foreach (var (def, regex) in _remoteRules)
        {
            var match = regex.Match(corpus);
            if (!match.Success)
            {
                continue;
            }
            // Uses "该模组" when ModGroup is unset, when the group did not take part in the match, or
            // when the trimmed name is empty or longer than 64 chars. For example, a 70-char
            // capture becomes "该模组".
            var mod = def.ModGroup is not null && match.Groups[def.ModGroup].Success
                ? match.Groups[def.ModGroup].Value.Trim() : "该模组";
            if (mod.Length is > 64 or 0)
            {
                mod = "该模组";
            }
            return new CrashSuggestion(def.Title, def.Advice.Select(line => line.Replace("{mod}", mod, StringComparison.Ordinal)).ToArray());
        }
        // When nothing matched, generic advice is given only if a main exception was found;
        // otherwise the result is null.
        return report.MainException is null ? null : new CrashSuggestion("未匹配到已知错误模式", new[]
        {
            "查看堆栈中提到的 Mod 名称，尝试禁用后重试。",
            "将完整报告分享给模组作者或社区求助。",
            "点击「复制关键信息」可带上这份摘要。"
        });
    }

    /// <summary>扫描实例 mods/ 目录中已安装的模组 ID（含已禁用的 .jar.disabled）。</summary>
    public static string[] InstalledModIds(string gameDirectory)
    {
        try
        {
            var modDir = Path.Combine(gameDirectory, "mods");
            // Looks only at files directly in mods that end in .jar or .jar.disabled. It takes
            // each id from ModMetadata.Read, skips null ids, and keeps one copy per id ignoring
            // case.
            return Directory.Exists(modDir)
                ? Directory.EnumerateFiles(modDir)
                    .Where(path => path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                    .Select(path => ModMetadata.Read(path).Id)
                    .Where(id => id is not null)
                    .Cast<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns installed mod ids whose lowercase form appears as a plain substring in the report
    /// text. A missing report file gives an empty text to search.
    /// </summary>
    public static string[] SuspectMods(CrashReportInfo report, string gameDirectory)
    {
        var haystack = File.Exists(report.FilePath) ? File.ReadAllText(report.FilePath).ToLowerInvariant() : "";
        // System Details lists every loaded mod, so only the text before it is searched.
        var details = haystack.IndexOf("-- system details --", StringComparison.Ordinal);
        // If the System Details marker is absent, the whole file is searched.
        if (details >= 0) haystack = haystack[..details];
        return InstalledModIds(gameDirectory).Where(id => haystack.Contains(id.ToLowerInvariant(), StringComparison.Ordinal)).ToArray();
    }
}
