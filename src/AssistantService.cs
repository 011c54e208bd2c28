/*
 * Keeps the assistant's settings in a JSON file under the launcher data root, and falls back to a
 * default endpoint and model with no key when the file is missing, unreadable or malformed. The
 * API key is stored encrypted, as Base64 of Windows per-user data protection output, and must be
 * decrypted with UnprotectKey before it is passed to CompleteAsync. BuildContext gathers an
 * environment snapshot of the instance, active mods, the first crash report, hardware and guardian
 * status. Both answer paths use that snapshot: LocalAnswer matches keywords offline, and
 * CompleteAsync sends the chat history and the snapshot to a chat-completions endpoint.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxmeTia;

internal static class AssistantService
{
    /// <summary>
    /// The path is rebuilt on every access, so it follows whatever LauncherData.Root currently
    /// returns.
    /// </summary>
    private static string SettingsPath => Path.Combine(LauncherData.Root, "assistant.json");

    public static AssistantSettings LoadSettings()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so the ?? still yields
            // the defaults instead of a null settings object.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<AssistantSettings>(File.ReadAllText(SettingsPath)) ?? new("https://api.deepseek.com/v1", "deepseek-chat", "")
                : new AssistantSettings("https://api.deepseek.com/v1", "deepseek-chat", "");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new("https://api.deepseek.com/v1", "deepseek-chat", "");
        }
    }

    /// <returns>False when the file could not be written; the old file then stays in place.</returns>
    public static bool SaveSettings(AssistantSettings settings)
    {
        try
        {
            // The directory is created first so that the first save works on a machine where the
            // data root does not exist yet.
            Directory.CreateDirectory(LauncherData.Root);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static string ProtectKey(string key)
    {
        // An empty key skips encryption and stays empty.
        if (key.Length == 0)
        {
            return "";
        }

        try
        {
            // The CurrentUser scope means only the same Windows user account can decrypt the
            // result. A failure returns the same empty string as a blank key, so the key is
            // silently not stored.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            return "";
        }
    }

    public static string UnprotectKey(AssistantSettings settings)
    {
        if (!settings.HasKey)
        {
            return "";
        }

        try
        {
            // Bad Base64, data from another user, or a non-Windows platform all end in an empty
            // string. Callers cannot tell this apart from having no key at all.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(settings.ProtectedKey), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            return "";
        }
    }

    public static AssistantContext BuildContext(GameInstance? instance, string gameDirectory)
    {
        var mods = 0;
        var latestCrash = "无";
        try
        {
            // Only mods marked Active are counted. If a later step in this try throws, the count
            // already taken is kept and the crash text stays at its default.
            mods = new LocalMods(gameDirectory).Read(false).Count(mod => mod.Active);
            var reports = CrashAnalyzer.ListReports(gameDirectory);
            if (reports.Length > 0)
            {
                // Only the first path returned by ListReports is parsed and diagnosed.
                var report = CrashAnalyzer.Parse(reports[0]);
                if (report is not null && CrashAnalyzer.Diagnose(report) is { } suggestion)
                {
                    latestCrash = $"{suggestion.Title}（{Path.GetFileName(reports[0])}）";
                }
                else if (reports.Length > 0)
                {
                    // A report that cannot be parsed or has no matching diagnosis is reported as a
                    // count. For example, three reports with no diagnosis give the text for 3
                    // reports.
                    latestCrash = $"有 {reports.Length} 份崩溃报告，尚无诊断结论";
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
        }

        var hardware = "未知";
        try
        {
            var info = PerformanceProfile.Read();
            hardware = $"{info.GpuText} / {info.Cpu} / {info.Ram}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }

        // A null instance gives placeholder name, version and loader text. The guardian status
        // call is outside both try blocks, so its exceptions reach the caller.
        return new AssistantContext(
            instance?.Name ?? "未选择实例",
            instance?.Version ?? "-",
            instance?.EffectiveLoader.ToString() ?? "-",
            mods,
            hardware,
            latestCrash,
            GuardianControls.DescribeToday(GuardianControls.Load()));
    }

    /// <summary>根据问题给出无需联网的本地排障建议。</summary>
    public static string LocalAnswer(string question, AssistantContext context)
    {
        // The branches are tested in order and the first match wins. For example, "游戏崩溃内存不足" gets
        // the crash answer, not the memory answer. "卡死" is caught by the memory branch before the
        // bare "卡" of the performance branch, while "显卡" falls through to performance.
        var text = question.ToLowerInvariant();
        var head = $"（本地规则模式）当前实例「{context.InstanceName}」，{context.Loader}，{context.ModCount} 个 Mod；" +
                   $"最近崩溃：{context.LatestCrash}。\n\n";
        if (Contains(text, "崩溃", "闪退", "报错", "错误", "无法启动", "打不开"))
        {
            return head + "崩溃排查顺序：\n1. 点快捷按钮「崩溃报告」查看中文诊断（会读取最新 crash-report 并匹配 54 条远程规则）。\n" +
                   "2. 没有崩溃报告时点「启动体检」，先看 Java 版本、内存与游戏文件是否完整。\n" +
                   "3. 最近装了新 Mod 的话，点「冲突预扫描」检查重复 ID、缺失依赖与版本区间。\n" +
                   "4. 还是不行，用 实例页「Mod 冲突排查」二分定位，或恢复「启动保险」快照回到能用的时刻。";
        }
        if (Contains(text, "内存", "oom", "outofmemory", "卡死", "内存不足"))
        {
            return head + "内存建议：\n· 原版 2–4 GB；100 个 Mod 约 6 GB；150+ 建议 8 GB，并给系统留 2–4 GB。\n" +
                   "· 设置 → 启动配置里确认是 64 位 Java（32 位最多约 1.5 GB）。\n" +
                   "· 打开「性能处方」会自动给出内存与 JVM 建议，并检查分页文件。\n" +
                   "· 同时开浏览器/录屏/多个启动器会挤压内存。";
        }
        if (Contains(text, "卡顿", "掉帧", "帧数", "fps", "性能", "优化", "卡"))
        {
            return head + "性能优化：\n1. 点「画质方案」按显卡档次一键写入推荐渲染距离/画质/光影。\n" +
                   "2. Fabric 用 Sodium + Lithium + FerriteCore；Forge 用 Embeddium。\n" +
                   "3. 渲染距离 16 以内、关闭光线追踪与高分辨率资源包。\n" +
                   "4. 笔记本插电并设为高性能电源计划，Java 指定独显。";
        }
        if (Contains(text, "光影", "画质", "shader", "材质", "资源包"))
        {
            return head + "画质/光影：\n· 点「画质方案」查看按显卡推荐的光影档位与兼容模式。\n" +
                   "· 光影崩溃时先用兼容模式关闭光影，再逐个开启。\n" +
                   "· 资源包/光影有新版本时，在实例页「内容更新」里一键更新。";
        }
        if (Contains(text, "mod", "模组", "冲突", "依赖", "前置"))
        {
            return head + "模组冲突：\n1. 点「冲突预扫描」检查重复 ID、缺失前置、版本区间与加载器不匹配。\n" +
                   "2. 启动崩溃时用「Mod 冲突排查」二分：每轮自动启动，快速缩小到可疑 Mod。\n" +
                   "3. 检查 Fabric API / Forge 版本是否与游戏版本匹配，别混装 Fabric 与 Forge 模组。";
        }
        if (Contains(text, "存档", "世界", "备份", "回档", "启动保险", "快照"))
        {
            return head + "存档安全：\n· 世界页可立即备份/恢复，设置里可开启「退出后自动备份」。\n" +
                   "· 启动保险会在每次启动前自动快照 mods/config，崩溃后一键回滚。\n" +
                   "· 也可以点「创建启动保险快照」立即手动创建一份。";
        }
        if (Contains(text, "java", "版本", "启动失败", "加载器", "fabric", "forge"))
        {
            return head + "Java 与加载器：\n· 1.21+ 用 Java 21，1.18–1.20.4 用 Java 17，1.16.5 及更早用 Java 8。\n" +
                   "· 点「启动体检」检查 Java 路径、版本与游戏文件完整性。\n" +
                   "· 26.x 迁移前先用「升级雷达」确认 Mod 是否支持目标版本。";
        }
        if (Contains(text, "登录", "账号", "正版", "外置", "皮肤"))
        {
            return head + "登录问题：\n· 正版登录在 设置 → 账号；外置登录需要皮肤站地址与账号。\n" +
                   "· 皮肤不显示：检查皮肤站是否可用，或在 皮肤库 里预览/更换。\n" +
                   "· 登录失败请把错误信息发给服务端管理员，不要向任何人提供密码。";
        }
        // The keyword "26" matches any question that contains those two digits, as long as no
        // earlier branch matched.
        if (Contains(text, "更新", "升级", "26", "迁移", "版本升级"))
        {
            return head + "版本迁移：\n· 实例页 →「升级雷达」选择目标版本（如 26.3），会逐个 Mod 判断可升级/不支持。\n" +
                   "· 先升级 Mod 再升级游戏版本，旧文件会自动备份。\n" +
                   "· 迁移前建议先创建「实例快照」，失败可一键回滚。";
        }
        if (Contains(text, "安全", "病毒", "可疑", "来源", "木马", "哈希"))
        {
            return head + "安全检查：\n· 「安全检查」会计算 Mod 哈希并与恶意 jar 黑名单比对。\n" +
                   "· 「文件体检」逐个文件核验来源（Modrinth/Mojang/未知），未知文件会给出官方渠道指引。\n" +
                   "· 未知来源的 jar 不要直接运行，先隔离。";
        }
        if (Contains(text, "家长", "时长", "孩子", "青少年", "限制"))
        {
            return head + "家长模式：\n· 设置 → 其他 → 家长模式设置，可设每日上限、休息提醒与入口过滤。\n" +
                   "· 到限会拦截启动；PIN 保护设置，忘记可删除 guardian.json 后重设。";
        }
        // Questions that match no keyword get a menu of the topics above.
        return head + "我可以帮你排查：崩溃/闪退、内存不足、卡顿掉帧、光影画质、Mod 冲突、存档备份、Java 与版本、登录、升级迁移、安全与来源、家长模式。\n" +
               "直接描述现象即可（例如「启动就崩溃」「装了光影后很卡」），或使用上方快捷工具。";
    }

    /// <summary>
    /// The comparison is already case-insensitive, so the earlier lowercasing mainly affects Latin
    /// keywords such as "oom" and "fps".
    /// </summary>
    private static bool Contains(string text, params string[] keywords)
        => keywords.Any(keyword => text.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    /// <summary>调用兼容 DeepSeek/OpenAI 的 chat 接口。问题会带上实例环境快照，便于给出针对性建议。</summary>
    public static async Task<string> CompleteAsync(AssistantSettings settings, string apiKey,
        IReadOnlyList<(bool User, string Text)> history, AssistantContext context, CancellationToken cancellationToken)
    {
        // A trailing slash is trimmed so that appending "/chat/completions" does not produce a
        // double slash. An endpoint made only of slashes becomes empty and is rejected.
        var endpoint = settings.Endpoint.TrimEnd('/');
        if (endpoint.Length == 0)
        {
            throw new InvalidDataException("未配置 API 端点。");
        }
        // An endpoint typed without http:// or https:// is refused before any request.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidDataException("API 端点无效：" + endpoint);
        }

        // A new client is created and disposed for each call, and a request longer than 60 seconds
        // is cancelled.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // With an empty key no Authorization header is sent, which allows endpoints that need no
        // key.
        if (apiKey.Length > 0)
        {
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
        }

        var messages = new List<object>
        {
            new { role = "system", content = "你是「方境 IxmeTia」Minecraft 启动器的中文排障助手。回答要简洁、分步骤、可执行，优先给出启动器内可点的功能（崩溃报告、启动体检、冲突预扫描、画质方案、启动保险、升级雷达、安全检查、文件体检）。不确定时建议用户用工具检查，不要编造版本号或文件路径。\n\n当前环境：\n" + context.Text }
        };
        // Only the last 20 turns are sent, after the system message. With 25 turns, turns 6 to 25
        // go out. Each User flag becomes the role user or assistant.
        foreach (var (isUser, text) in history.TakeLast(20))
        {
            messages.Add(new { role = isUser ? "user" : "assistant", content = text });
        }

        // An empty model name falls back to the default model. With stream set to false, the whole
        // reply arrives as one JSON body, which is parsed below.
        var body = new
        {
            model = settings.Model.Length == 0 ? "deepseek-chat" : settings.Model,
            messages,
            temperature = 0.3,
            max_tokens = 800,
            stream = false
        };

        using var response = await http.PostAsJsonAsync(endpoint + "/chat/completions", body, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is included in the exception text, cut to 200 characters by Truncate.
            var detail = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidDataException($"API 返回 {(int)response.StatusCode}：{Truncate(detail)}");
        }

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // The reply must have a non-empty string at choices[0].message.content. A missing piece or
        // an empty string falls through to the format error below.
        if (document.RootElement.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0
            && choices[0].TryGetProperty("message", out var message)
            && message.TryGetProperty("content", out var content)
            && content.GetString() is { Length: > 0 } answer)
        {
            return answer;
        }

        throw new InvalidDataException("API 返回格式无法解析。");
    }

    /// <summary>
    /// Strings of max characters or fewer are returned unchanged. A 500-character body becomes its
    /// first 200 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string value, int max = 200)
        => value.Length <= max ? value : value[..max] + "…";
}
