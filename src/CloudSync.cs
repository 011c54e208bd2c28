/*
 * Builds a settings payload from the launcher data, turns it into JSON and back, and merges a
 * received payload into existing data. The sync code that identifies the user is kept in a file
 * under the launcher root, protected with Dpapi. Capture and Serialize produce the outgoing JSON,
 * and Parse and Apply consume incoming JSON. Apply works on non-destructive record copies, and any
 * missing or invalid field leaves the current value in place. LoadCode also upgrades a plaintext
 * code file that passes the format check by rewriting it encrypted.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>按同步码同步到云端的设置包。无需登录，同步码是唯一凭据。</summary>
/// <remarks>
/// 同步：外观、启动设置、下载源·地区、世界备份（自动·保留份数）、
/// 启动保险（安全快照·份数）、错误报告、侧边栏模式·顺序·隐藏、主页布局。
///
/// 不同步：账号、窗口位置·大小、实例等未放进载荷的其余一切。
/// </remarks>
public sealed record SyncPayload
{
    /// <summary>
    /// Every property is nullable, so a payload without a field leaves the matching setting
    /// untouched in Apply. Appearance and Launch stay as raw JSON until Apply deserializes them, so
    /// one malformed section is skipped without rejecting the rest.
    /// </summary>
    public JsonElement? Appearance { get; init; }
    public JsonElement? Launch { get; init; }
    public string? DownloadSource { get; init; }
    public string? DownloadRegion { get; init; }
    public bool? AutoWorldBackup { get; init; }
    public int? WorldBackupRetention { get; init; }
    public bool? SafetySnapshot { get; init; }
    public int? SafetySnapshotKeep { get; init; }
    public string? ErrorReporting { get; init; }
    public string? SidebarMode { get; init; }
    public List<string>? SidebarOrder { get; init; }
    public List<string>? SidebarHidden { get; init; }
    public List<string>? HomeLayout { get; init; }
}

/// <summary>
/// 以「同步码」代替登录的同步（单一凭据）。
/// 同步码即凭据，持有它的设备在任何地方都能取得设置——请妥善保管同步码。
/// </summary>
internal static class CloudSync
{
    /// <summary>Web 默认序列化选项，属性名不区分大小写。</summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Uses the same directory that SaveCode creates before writing, so the path is valid once
    /// anything has been saved.
    /// </summary>
    private static string CodePath => Path.Combine(LauncherData.Root, "sync-code.txt");

    /// <summary>同步码格式检查：8 到 64 个字符，且只含允许的字符（字母数字·
    /// 下划线·短横线）。<see cref="CloudSync.CreateCode"/> 生成的同步码总能通过。</summary>
    private static bool LooksLikeSyncCode(string value)
        => value.Length is >= 8 and <= 64 &&
           value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

    /// <summary>已保存的同步码。旧的明文文件还在时，确认是同步码格式后返回，
    /// 并改存为加密版本。</summary>
    public static string LoadCode()
        => LoadCode(out _);

    /// <summary>loadFailed 为 true 表示同步码文件存在，但无法读取或解密。</summary>
    public static string LoadCode(out bool loadFailed)
    {
        // A missing file or an empty file counts as "no code", not as a failure. Only a file that
        // exists but cannot be read, decrypted or recognised sets loadFailed.
        loadFailed = false;
        try
        {
            if (!File.Exists(CodePath)) return "";
            string raw = File.ReadAllText(CodePath).Trim();
            if (raw.Length == 0) return "";
            try
            {
                // This is the normal path: the file holds Dpapi-protected text, and the decrypted
                // code is trimmed again.
                return Dpapi.Unprotect(raw).Trim();
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                or FormatException or PlatformNotSupportedException or ArgumentException)
            {
                // 未经 DPAPI 保护的文件——确认是同步码格式后立即在磁盘上加密（迁移）
                if (LooksLikeSyncCode(raw))
                {
                    // If this silent save fails, the plaintext file stays as it is, and the same
                    // migration is attempted again on the next load.
                    SaveCode(raw);
                    return raw;
                }
                // The content is neither decryptable nor shaped like a code, so it is reported as
                // a failure rather than returned as the code.
                loadFailed = true;
                return "";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Covers errors from both the existence check and the read.
            loadFailed = true;
        }
        return "";
    }

    /// <summary>用 DPAPI 加密后保存同步码。空同步码保存为空文件。
    /// 保存失败时静默忽略。</summary>
    public static void SaveCode(string code)
    {
        try
        {
            Directory.CreateDirectory(LauncherData.Root);
            // A whitespace-only code is written as an empty file, which LoadCode later reads back
            // as no code without flagging a failure.
            string trimmed = code.Trim();
            File.WriteAllText(CodePath, trimmed.Length == 0 ? "" : Dpapi.Protect(trimmed));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>新同步码——"CV-" 后接 16 个 Crockford 式字符（不含 0·1·I·O）。</summary>
    public static string CreateCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 不含 0·1·I·O（Crockford 式）
        var bytes = new byte[16];
        // Uses a cryptographic random source because the code is the only credential.
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        var chars = new char[bytes.Length];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = alphabet[bytes[i] % alphabet.Length];
        return "CV-" + new string(chars);
    }

    /// <summary>
    /// Enums are sent as their names, which Apply matches case-insensitively. The lists are copied
    /// with ToList so the payload does not share list instances with data.
    /// </summary>
    public static SyncPayload Capture(LauncherData data) => new()
    {
        Appearance = JsonSerializer.SerializeToElement(data.Appearance, Options),
        Launch = JsonSerializer.SerializeToElement(data.Launch, Options),
        DownloadSource = data.DownloadSource.ToString(),
        DownloadRegion = data.DownloadRegion.ToString(),
        AutoWorldBackup = data.AutoWorldBackup,
        WorldBackupRetention = data.WorldBackupRetention,
        SafetySnapshot = data.SafetySnapshot,
        SafetySnapshotKeep = data.SafetySnapshotKeep,
        ErrorReporting = data.ErrorReporting,
        SidebarMode = data.SidebarMode,
        SidebarOrder = data.SidebarOrder.ToList(),
        SidebarHidden = data.SidebarHidden.ToList(),
        HomeLayout = data.HomeLayout.ToList()
    };

    public static string Serialize(SyncPayload payload) => JsonSerializer.Serialize(payload, Options);

    public static SyncPayload? Parse(string json)
    {
        try
        {
            // Malformed JSON and the literal null both return null, so callers must check before
            // calling Apply.
            return JsonSerializer.Deserialize<SyncPayload>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 只覆盖收到内容中无害的值。无效的值不清空，保留现有值。
    /// 账号·窗口·实例本就不在载荷里，不会被改动。
    /// </summary>
    public static LauncherData Apply(LauncherData data, SyncPayload payload)
    {
        // Each accepted field replaces the value only in a with-copy, so the caller's data object
        // is never modified.
        var result = data;
        if (payload.Appearance is { } appearance)
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<LauncherAppearance>(appearance, Options);
                if (parsed is not null) result = result with { Appearance = parsed };
            }
            catch (JsonException) { }
        }
        if (payload.Launch is { } launch)
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<LaunchSettings>(launch, Options);
                if (parsed is not null) result = result with { Launch = parsed };
            }
            catch (JsonException) { }
        }
        // A null or unrecognised name makes TryParse return false, and the current source or
        // region is kept.
        if (Enum.TryParse<DownloadSource>(payload.DownloadSource, ignoreCase: true, out var source))
            result = result with { DownloadSource = source };
        if (Enum.TryParse<DownloadRegionMode>(payload.DownloadRegion, ignoreCase: true, out var region))
            result = result with { DownloadRegion = region };
        if (payload.AutoWorldBackup is { } autoBak)
            result = result with { AutoWorldBackup = autoBak };
        // Out-of-range counts are clamped rather than rejected: 0 becomes 1 and 50 becomes 20.
        if (payload.WorldBackupRetention is { } retention)
            result = result with { WorldBackupRetention = Math.Clamp(retention, 1, 20) };
        if (payload.SafetySnapshot is { } safety)
            result = result with { SafetySnapshot = safety };
        // Rounds down to an allowed value, for example 7 becomes 5, 12 becomes 10 and 2 becomes 3.
        if (payload.SafetySnapshotKeep is { } safetyKeep)
            // 经同步传来的值对齐到允许值（3·5·10）
            result = result with { SafetySnapshotKeep = NearestSafetySnapshotKeep(safetyKeep) };
        // Null or empty strings are ignored so the current value is never blanked out.
        if (payload.ErrorReporting is { Length: > 0 } er)
            result = result with { ErrorReporting = er };
        if (payload.SidebarMode is { Length: > 0 } sm)
            result = result with { SidebarMode = sm };
        // An empty order is ignored, while an empty hidden list is applied because it means that
        // nothing is hidden.
        if (payload.SidebarOrder is { Count: > 0 } order)
            result = result with { SidebarOrder = order.ToList() };
        if (payload.SidebarHidden is { } hidden)
            result = result with { SidebarHidden = hidden.ToList() };   // 空列表表示「全部显示」
        // An empty home layout is accepted as is, unlike the sidebar order.
        if (payload.HomeLayout is { } layout)
            result = result with { HomeLayout = layout.ToList() };
        return result;
    }

    /// <summary>把保留份数对齐到允许值（3·5·10）中不超过它的最大值（小于 3 取 3）。</summary>
    private static int NearestSafetySnapshotKeep(int keep)
        => keep >= 10 ? 10 : keep >= 5 ? 5 : 3;
}
