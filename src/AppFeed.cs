/*
 * Wraps the launcher's HTTP service: bootstrap feed, signed config, crash rules, rooms, news,
 * stats, skins, comments and reports, plus downloads of modpacks and skins to disk. Small JSON
 * calls share the Http client, whose 8-second timeout and 256 KiB buffer cap suit short replies.
 * The two downloads use Transfer and stream into a uniquely named staging file, which is moved
 * over the destination only after checks pass. Most reads turn failure into null, an empty array
 * or false, while writes that must land call EnsureSuccessStatusCode and throw.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxmeTia;

internal static class AppFeed
{
    // 公钥只能验签，不能发布配置。
    private const string ConfigPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0Lg/zWuu8HRx8Qy875zpkkfzEDPILYCmMAJPhmzIHwHi5FiFpM3poGIgF4TD0eLgH+NPrqFBVGExlKha+0I8ng==";
    /// <summary>
    /// Must equal the envelope's KeyId exactly (ordinal, case-sensitive), or the config is
    /// discarded before any signature work.
    /// </summary>
    private const string ConfigKeyId = "ecdsa-p256-1";
    /// <summary>
    /// Used only for the verified config payload; case-insensitive names let camelCase JSON bind to
    /// the record's PascalCase parameters.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Client for short JSON calls. Redirects are refused, so a 3xx reaches callers as a
    /// non-success status instead of being followed. Replies over 256 KiB (262144 bytes) fail when
    /// buffered.
    /// </summary>
    internal static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        BaseAddress = new Uri("https://api.launcher.example/Minecraft/"),
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 256 * 1024
    };
    /// <summary>
    /// Client for large downloads: ten minutes per request and no buffer cap, because callers read
    /// with ResponseHeadersRead and stream the body. Redirects are not followed here either.
    /// </summary>
    internal static readonly HttpClient Transfer = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        BaseAddress = new Uri("https://api.launcher.example/Minecraft/"),
        Timeout = TimeSpan.FromMinutes(10)
    };

    public static string Version { get; } = typeof(AppFeed).Assembly.GetName().Version?.ToString(3) ?? "0.2.0";

    public static async Task<AppFeedResult> ReadAsync(CancellationToken cancellationToken)
    {
        // The version is escaped into the query string, and a null body is turned into an
        // exception, so callers get either a result or a throw.
        return await JsonHttp.GetAsync<AppFeedResult>(Http, "v1/bootstrap?version=" + Uri.EscapeDataString(Version), cancellationToken)
            ?? throw new HttpRequestException("启动器服务返回了空响应。");
    }

    public static async Task<AppConfigPayload?> TryReadSignedConfigAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.GetAsync("v1/config", cancellationToken);
        // Any failure status yields null, so callers keep whatever config they already have.
        if (!response.IsSuccessStatusCode) return null;
        AppSignedConfig? envelope = await JsonHttp.ReadAsync<AppSignedConfig>(response.Content, cancellationToken);
        // The limits apply to the base64 text before decoding: 65536 characters decode to at most
        // 49152 payload bytes. A wrong key id, an empty field or an oversized field returns null
        // without verifying.
        if (envelope == null || envelope.KeyId != ConfigKeyId || envelope.Payload.Length is 0 or > 65536 ||
            envelope.Signature.Length is 0 or > 512) return null;
        byte[] payloadBytes = Convert.FromBase64String(envelope.Payload);
        byte[] signature = Convert.FromBase64String(envelope.Signature);
        using ECDsa key = ECDsa.Create();
        // The embedded key is SubjectPublicKeyInfo DER in base64. The signature is checked over
        // the decoded payload bytes exactly as received, before any JSON parsing.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ConfigPublicKey), out _);
        // VerifyData with these arguments hashes with SHA-256 and expects the fixed-width r||s
        // signature form, which is 64 bytes for P-256. A signature that does not match returns
        // null rather than throwing.
        if (!key.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256)) return null;
        return JsonSerializer.Deserialize<AppConfigPayload>(payloadBytes, PayloadOptions);
    }

    public static async Task<AppCrashRules?> TryReadCrashRulesAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.GetAsync("v1/crash-rules", cancellationToken);
        // A failure status yields null; on success the parsed body is returned as is, and that may
        // also be null.
        return response.IsSuccessStatusCode ? await JsonHttp.ReadAsync<AppCrashRules>(response.Content, cancellationToken) : null;
    }

    public static async Task<AppRoomCreated> CreateRoomAsync(AppRoomInfo room, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/rooms", room, cancellationToken);
        // Throws on any failure status, and a success with an empty body also throws, so a
        // returned value always has content.
        response.EnsureSuccessStatusCode();
        return await JsonHttp.ReadAsync<AppRoomCreated>(response.Content, cancellationToken)
            ?? throw new HttpRequestException("服务没有返回房号。");
    }

    public static async Task<AppRoomSummary[]> ListRoomsAsync(CancellationToken cancellationToken)
    {
        // A null roster or a roster without Rooms gives an empty array, so callers can enumerate
        // without null checks.
        return (await JsonHttp.GetAsync<AppRoster>(Http, "v1/rooms", cancellationToken))?.Rooms ?? Array.Empty<AppRoomSummary>();
    }

    public static async Task<AppJoinResult?> JoinRoomAsync(string code, AppRoomClient client, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync($"v1/rooms/{code}/join", client, cancellationToken);
        // A 404 means there is no room with this code and returns null; other failure statuses
        // throw.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await JsonHttp.ReadAsync<AppJoinResult>(response.Content, cancellationToken);
    }

    public static async Task<bool> HeartbeatRoomAsync(string code, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.PostAsync($"v1/rooms/{code}/heartbeat", null, cancellationToken);
        // Only a 404 means the room is gone (false); every other failure status throws.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
        response.EnsureSuccessStatusCode();
        return true;
    }

    public static async Task<bool> CloseRoomAsync(string code, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.DeleteAsync($"v1/rooms/{code}", cancellationToken);
        // Failure statuses give false instead of throwing, so closing a room that is already gone
        // does not raise.
        return response.IsSuccessStatusCode;
    }

    public static async Task<AppNewsItem[]> ReadNewsAsync(CancellationToken cancellationToken)
    {
        return (await JsonHttp.GetAsync<AppNewsRoster>(Http, "v1/news", cancellationToken))?.Items ?? Array.Empty<AppNewsItem>();
    }

    public static async Task DownloadModpackAsync(string url, string destination, CancellationToken cancellationToken)
    {
        // Only absolute https URLs pass; relative, http or file URLs are rejected before any
        // request is sent.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("整合包地址无效。");
        using HttpResponseMessage response = await Transfer.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Caps a declared Content-Length at 4 GiB (4294967296 bytes). A reply without the header
        // is not size-checked here.
        if (response.Content.Headers.ContentLength is > 4L * 1024 * 1024 * 1024) throw new InvalidDataException("整合包文件过大。");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A GUID in "N" form adds 32 hex digits, so concurrent downloads to the same destination
        // never share a staging file; CreateNew fails rather than reuse one.
        string staging = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            await using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream output = new(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                await input.CopyToAsync(output, cancellationToken);
                // Flushing inside the using block puts the bytes in the file before its length is
                // checked below.
                await output.FlushAsync(cancellationToken);
            }
            // Files under 64 bytes are treated as truncated; the check runs only after the output
            // stream is closed.
            if (new FileInfo(staging).Length < 64) throw new InvalidDataException("下载的整合包文件不完整。");
            // Overwrite is true, so an existing modpack is replaced only here, after the download
            // has finished and passed the check.
            File.Move(staging, destination, true);
        } finally {
            // After a successful move the staging path no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file. Delete errors are swallowed so
            // they never hide the original exception.
            try { File.Delete(staging); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static async Task<AppCommunityStats?> ReadStatsAsync(CancellationToken cancellationToken)
    {
        return await JsonHttp.GetAsync<AppCommunityStats>(Http, "v1/stats", cancellationToken);
    }

    public static async Task<AppSkin[]> ReadSkinsAsync(CancellationToken cancellationToken)
    {
        return (await JsonHttp.GetAsync<AppSkinRoster>(Http, "v1/skins", cancellationToken))?.Skins ?? Array.Empty<AppSkin>();
    }

    /// <summary>
    /// Downloads a skin from the library into destination: https only, at most the size
    /// OfflineSkinSetup reads, staged in a temporary file and moved into place only when it is a
    /// PNG of a skin's size, so a bad download never replaces the earlier file.
    /// </summary>
    public static async Task DownloadSkinAsync(string url, string destination, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("皮肤地址无效。");
        using HttpResponseMessage response = await Transfer.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared length over the limit is rejected before any byte is read.
        if (response.Content.Headers.ContentLength is > OfflineSkinSetup.MaxSkinBytes) throw new InvalidDataException("皮肤文件过大。");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string staging = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            await using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream output = new(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0) {
                    // Counted as it arrives, since a reply without Content-Length is not checked above.
                    if (output.Length + read > OfflineSkinSetup.MaxSkinBytes) throw new InvalidDataException("皮肤文件过大。");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            // Checked on the closed staging file, so a wrong or partial file is deleted in finally
            // and destination keeps its earlier contents.
            if (!OfflineSkinSetup.IsSkinPng(staging)) throw new InvalidDataException("下载的文件不是 Minecraft 皮肤 PNG。");
            File.Move(staging, destination, true);
        } finally {
            try { File.Delete(staging); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static string RoomShareUrl(string code)
    {
        // Builds the link from the code as given, without escaping it.
        return "https://api.launcher.example/Minecraft/room/" + code;
    }

    public static async Task<bool> ReportErrorAsync(AppErrorReport report, CancellationToken cancellationToken)
    {
        // AppVersion and LauncherVersion both carry Version. Only network errors and cancellation,
        // including the client timeout, become false; other exceptions still reach the caller.
        try {
            using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/reports", new {
                report.InstallationId, AppVersion = Version, report.Kind, report.Message, report.Stack,
                report.Os, report.RenderMode, report.ErrorId, report.OccurredAt, LauncherVersion = Version,
                report.Runtime, report.Arch, report.Cpu, report.MemoryMb, report.Gpu, report.Thread,
                report.Source, report.InstanceName, report.InstanceVersion, report.InstanceLoader,
                report.LogTail, report.RecentActions
            }, cancellationToken);
            return response.IsSuccessStatusCode;
        } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) {
            return false;
        }
    }

    public static async Task<bool> ReportLauncherErrorAsync(string installationId, string message,
                                                            string stack, CancellationToken cancellationToken,
                                                            string kind = "launcher")
    {
        // A lighter report with only the launcher's own context; RenderMode is read from
        // App.HardwareAcceleration at send time. Failures give false, as in ReportErrorAsync.
        try {
            using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/reports", new {
                InstallationId = installationId, AppVersion = Version, Kind = kind,
                Message = message, Stack = stack, Os = Environment.OSVersion.VersionString,
                RenderMode = App.HardwareAcceleration ? "Hardware" : "Software"
            }, cancellationToken);
            return response.IsSuccessStatusCode;
        } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) {
            return false;
        }
    }

    public static async Task ReportInstallationAsync(string installationId, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/installations",
            new { InstallationId = installationId, AppVersion = Version }, cancellationToken);
        // Unlike the error reports, installation and crash reports throw on failure, which leaves
        // retrying or logging to the caller.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Source is "crash" when a crash report exists and "game" otherwise; the exit code is sent
    /// unchanged.
    /// </summary>
    public static async Task ReportCrashAsync(string installationId, int exitCode, bool hasCrashReport, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/crashes",
            new { InstallationId = installationId, AppVersion = Version, ExitCode = exitCode, Source = hasCrashReport ? "crash" : "game" }, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    // 留言区：按游标分页读取，发表一条。
    public static async Task<AppCommentPage> ReadCommentsAsync(string? after, CancellationToken cancellationToken)
    {
        // No cursor reads the newest page. A missing page or list becomes an empty page, never null.
        string path = after is { Length: > 0 } ? "v1/comments?after=" + Uri.EscapeDataString(after) : "v1/comments";
        // For example, after = "a b" requests v1/comments?after=a%20b.
        AppCommentPage? page = await JsonHttp.GetAsync<AppCommentPage>(Http, path, cancellationToken);
        // The with-expression keeps the page's other members and replaces only a null Items.
        return page is null ? new AppCommentPage(Array.Empty<AppComment>())
            : page with { Items = page.Items ?? Array.Empty<AppComment>() };
    }

    public static async Task<AppComment> PostCommentAsync(string installationId, string author, string body,
                                                                CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/comments",
            new { InstallationId = installationId, AppVersion = Version, Author = author, Body = body }, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The stored message comes back, with Pending set while it waits for review.
        return await JsonHttp.ReadAsync<AppComment>(response.Content, cancellationToken)
            ?? throw new HttpRequestException("服务没有返回留言。");
    }
}

/// <summary>
/// Bootstrap reply; Update, Features and Catalog are nullable, so the service may omit them.
/// </summary>
internal sealed record AppFeedResult(AppAnnouncement[] Announcements, AppRelease? Update, AppFeatures? Features, AppCatalog? Catalog);
/// <summary>
/// Payload and Signature are base64 text, and KeyId must match ConfigKeyId before either is
/// decoded.
/// </summary>
internal sealed record AppSignedConfig(string Payload, string Signature, string KeyId);
/// <summary>
/// IssuedAt is 0 when the payload omits it.
/// </summary>
internal sealed record AppConfigPayload(AppFeatures? Features, AppCatalog? Catalog, AppSecurity? Security, long IssuedAt = 0);
internal sealed record AppSecurityRule(string Title, string Detail = "");
