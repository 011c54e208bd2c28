using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>클라우드 인증 코드에 동기화할 설정 묶음. 로그인 없는 단일 자격 증명 방식이다.</summary>
/// <remarks>
/// 동기화하는 것: 외형, 실행 설정, 다운로드 소스·지역, 세계 백업(자동·보관 개수),
/// 특별 보호(안전 스냅샷·개수), 오류 보고, 사이드바 모드·순서·숨김, 홈 화면 배치.
///
/// 동기화하지 않는 것: 계정, 창 위치·크기, 인스턴스 등 페이로드에 담기지 않는 나머지 모두.
/// </remarks>
public sealed record SyncPayload
{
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
/// 로그인 대신 쓰는 ‘인증 코드’ 동기화(단일 자격 증명).
/// 코드가 곧 자격 증명이라 코드가 있는 기기는 어디서나 설정을 받는다 — 코드를 안전하게 보관할 것.
/// </summary>
internal static class CloudSync
{
    /// <summary>웹 기본 직렬화 옵션에 속성 이름 대소문자 무시.</summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private static string CodePath => Path.Combine(LauncherData.Root, "sync-code.txt");

    /// <summary>인증 코드 구조 검사. 8자 이상 64자 이하 그리고 허용 문자(영숫자·
    /// 밑줄·하이픈)만. <see cref="CloudSync.CreateCode"/>가 만든 코드는 항상 통과한다.</summary>
    private static bool LooksLikeSyncCode(string value)
        => value.Length is >= 8 and <= 64 &&
           value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

    /// <summary>저장된 인증 코드. 예전의 평문 파일이 남아 있으면 코드 구조인지 확인해 넘긴 뒤
    /// 암호화본으로 바꿔 저장한다.</summary>
    public static string LoadCode()
        => LoadCode(out _);

    /// <summary>loadFailed가 true면 코드 파일은 있는데 읽거나 복호화하지 못한 것이다.</summary>
    public static string LoadCode(out bool loadFailed)
    {
        loadFailed = false;
        try
        {
            if (!File.Exists(CodePath)) return "";
            string raw = File.ReadAllText(CodePath).Trim();
            if (raw.Length == 0) return "";
            try
            {
                return Dpapi.Unprotect(raw).Trim();
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                or FormatException or PlatformNotSupportedException or ArgumentException)
            {
                // DPAPI 보호 안 된 파일 — 코드 구조인지 확인한 뒤 디스크 즉시 암호화(마이그레이션)
                if (LooksLikeSyncCode(raw))
                {
                    // Rewriting here replaces the plain file with the encrypted form, so the next
                    // load takes the Dpapi path.
                    SaveCode(raw);
                    return raw;
                }
                loadFailed = true;
                return "";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read or access errors on an existing file also set loadFailed, which lets callers
            // tell this case apart from having no file at all.
            loadFailed = true;
        }
        return "";
    }

    /// <summary>인증 코드를 DPAPI로 암호화해 저장한다. 빈 코드는 빈 파일로 남긴다.
    /// 저장 실패는 조용히 넘긴다.</summary>
    public static void SaveCode(string code)
    {
        try
        {
            Directory.CreateDirectory(LauncherData.Root);
            string trimmed = code.Trim();
            // An empty code is written as an empty file, which LoadCode reads back as "" without
            // setting loadFailed.
            File.WriteAllText(CodePath, trimmed.Length == 0 ? "" : Dpapi.Protect(trimmed));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>새 인증 코드 — "CV-" 뒤에 Crockford식(0·1·I·O 제외) 16자.</summary>
    public static string CreateCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 0·1·I·O 제외(Crockford식)
        var bytes = new byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        var chars = new char[bytes.Length];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = alphabet[bytes[i] % alphabet.Length];
        // The result is 19 characters with only letters, digits and a hyphen, so it always
        // satisfies LooksLikeSyncCode.
        return "CV-" + new string(chars);
    }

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

    /// <summary>
    /// Uses the same web-default options as Parse, so camelCase names round-trip and the reader
    /// accepts any letter case.
    /// </summary>
    public static string Serialize(SyncPayload payload) => JsonSerializer.Serialize(payload, Options);

    public static SyncPayload? Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<SyncPayload>(json, Options);
        }
        catch (JsonException)
        {
            // Invalid JSON yields null rather than throwing, so callers must treat null as
            // "nothing to apply".
            return null;
        }
    }

    /// <summary>
    /// 받은 내역의 무해한 값만 덮어쓴다. 잘못된 값은 비우지 않고 기존 값을 유지한다.
    /// 계정·창·인스턴스는 애초에 페이로드에 없으니 건드릴 일이 없다.
    /// </summary>
    public static LauncherData Apply(LauncherData data, SyncPayload payload)
    {
        var result = data;
        if (payload.Appearance is { } appearance)
        {
            try
            {
                // A malformed Appearance or Launch block is caught per section, so one bad section
                // does not stop the remaining settings from applying.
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
        // TryParse fails on null or unknown names, leaving the current value; matching ignores
        // case, so "mirror" and "Mirror" both parse.
        if (Enum.TryParse<DownloadSource>(payload.DownloadSource, ignoreCase: true, out var source))
            result = result with { DownloadSource = source };
        if (Enum.TryParse<DownloadRegionMode>(payload.DownloadRegion, ignoreCase: true, out var region))
            result = result with { DownloadRegion = region };
        if (payload.AutoWorldBackup is { } autoBak)
            result = result with { AutoWorldBackup = autoBak };
        if (payload.WorldBackupRetention is { } retention)
            result = result with { WorldBackupRetention = Math.Clamp(retention, 1, 20) };
        if (payload.SafetySnapshot is { } safety)
            result = result with { SafetySnapshot = safety };
        if (payload.SafetySnapshotKeep is { } safetyKeep)
            // 동기화 경유값은 허용값(3·5·10)으로 맞춘다
            result = result with { SafetySnapshotKeep = NearestSafetySnapshotKeep(safetyKeep) };
        // Empty strings count as absent here, so they never replace the current value.
        if (payload.ErrorReporting is { Length: > 0 } er)
            result = result with { ErrorReporting = er };
        if (payload.SidebarMode is { Length: > 0 } sm)
            result = result with { SidebarMode = sm };
        // An empty order list is ignored, unlike SidebarHidden and HomeLayout, where an empty list
        // is applied.
        if (payload.SidebarOrder is { Count: > 0 } order)
            result = result with { SidebarOrder = order.ToList() };
        if (payload.SidebarHidden is { } hidden)
            result = result with { SidebarHidden = hidden.ToList() };   // 빈 목록은 '전부 노출'이라는 뜻
        if (payload.HomeLayout is { } layout)
            result = result with { HomeLayout = layout.ToList() };
        return result;
    }

    /// <summary>보관 개수를 허용값(3·5·10) 중 넘지 않는 가장 큰 값으로 맞춘다(3 미만은 3).</summary>
    private static int NearestSafetySnapshotKeep(int keep)
        => keep >= 10 ? 10 : keep >= 5 ? 5 : 3;
}
