/*
 * Signs a player in to a Minecraft Java account through Microsoft and keeps the result as one
 * in-memory session. SignInAsync gets a Microsoft token, either by quietly redeeming a saved
 * refresh token or through a browser PKCE flow that a one-shot loopback HTTP listener completes.
 * It trades that token for an Xbox Live user token, two XSTS tokens and a Minecraft access token,
 * checks ownership and reads the profile, and only then replaces _session. GetGameSession turns
 * the session into launch credentials, and ExportSession/ImportSession carry it across runs as
 * JSON passed through Dpapi. Every request shares one static HttpClient.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CmlLib.Core.Auth;

namespace IxmeTia;

/// <summary>
/// Microsoft 正版账号：浏览器中的 OAuth 授权（PKCE，授权码回到本机回环地址）→ Xbox Live 用户令牌 →
/// XSTS → Minecraft 服务的登录、所有权与玩家资料。刷新令牌与启动令牌经 DPAPI 加密后保存在
/// MicrosoftSessionEncrypted，下次打开启动器时导入。
/// </summary>
internal sealed class UserAccount
{
    /// <summary>
    /// Both the authorize and token URLs are built by appending to this, so the trailing slash is
    /// required.
    /// </summary>
    private const string Authority = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";
    /// <summary>
    /// offline_access is the OAuth scope that makes Microsoft return a refresh token. RedeemAsync
    /// sends the same scope on every grant.
    /// </summary>
    private const string Scope = "XboxLive.signin offline_access";
    private const string MinecraftServices = "https://api.minecraftservices.com/";

    /// <summary>
    /// Shared by every request in this class. The 30-second limit applies to each call separately,
    /// including token redemption.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // Xbox Live wants its field names exactly as documented (PascalCase), not the web default.
    private static readonly JsonSerializerOptions XboxJson = new();

    /// <summary>
    /// Null until a sign-in succeeds or an import yields a usable session. SignInAsync assigns it
    /// only after every step has succeeded, so a failed sign-in leaves the previous session as it
    /// was.
    /// </summary>
    private SavedSession? _session;

    /// <summary>Microsoft（Xbox）名称与 Minecraft 玩家资料；没有登录时为 null。</summary>
    public UserIdentity? Identity => _session?.Identity;

    /// <summary>
    /// First sign-in and renewal alike: a saved refresh token is redeemed quietly first; when
    /// Microsoft refuses it (expired, revoked) the browser asks the player again.
    /// </summary>
    public async Task SignInAsync(CancellationToken cancellationToken)
    {
        // Trimmed, so a value made only of spaces counts as missing.
        string clientId = LauncherData.Load().ClientId.Trim();
        if (clientId.Length == 0)
            throw new InvalidOperationException("没有配置 Microsoft 应用的客户端 ID（launcher.json 中的 ClientId），无法登录正版账号。");

        MicrosoftToken? microsoft = null;
        // A refresh is tried only when a saved session has a non-empty refresh token. With
        // quietly: true an HTTP 400 refusal becomes null, so the browser flow below runs instead;
        // any other failure still throws.
        if (_session is { RefreshToken.Length: > 0 } saved)
            microsoft = await RedeemAsync(clientId, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = saved.RefreshToken },
                quietly: true, cancellationToken);
        // Runs when the refresh gave null or there was nothing to refresh. This flow never returns
        // null; it throws instead.
        microsoft ??= await AuthorizeInBrowserAsync(clientId, cancellationToken);
        // Microsoft may keep the old refresh token valid and send none back.
        string refreshToken = microsoft.RefreshToken ?? _session?.RefreshToken ?? "";

        // The Microsoft access token goes in as an RPS ticket with the "d=" prefix. The returned
        // user token feeds both XSTS requests below.
        XboxToken user = await PostXboxAsync("https://user.auth.xboxlive.com/user/authenticate", new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoft.AccessToken },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        }, cancellationToken);
        // The Xbox Live relying party names the player (gamertag) and gives the xuid; the
        // Minecraft one gives the token that the Minecraft services accept.
        XboxToken xbox = await AuthorizeXstsAsync(user.Token, "http://xboxlive.com", cancellationToken);
        XboxToken minecraftXsts = await AuthorizeXstsAsync(user.Token, "rp://api.minecraftservices.com/", cancellationToken);
        // The gamertag and xuid come from the first claim of the Xbox Live relying-party token,
        // and having no claim at all is an error. A missing user hash below only yields an empty
        // string inside the identity token.
        XboxUser player = xbox.DisplayClaims?.Xui?.FirstOrDefault() ?? throw new InvalidDataException("Xbox Live 没有返回玩家信息。");
        string userHash = minecraftXsts.DisplayClaims?.Xui?.FirstOrDefault()?.Uhs ?? "";

        using HttpResponseMessage login = await Http.PostAsJsonAsync(MinecraftServices + "authentication/login_with_xbox",
            new { identityToken = $"XBL3.0 x={userHash};{minecraftXsts.Token}" }, cancellationToken);
        // Any non-success answer from login_with_xbox throws HttpRequestException here.
        login.EnsureSuccessStatusCode();
        // A reply that lacks an access token is treated as malformed.
        MinecraftToken game = await JsonHttp.ReadAsync<MinecraftToken>(login.Content, cancellationToken) is { AccessToken.Length: > 0 } token
            ? token : throw new InvalidDataException("Minecraft 服务返回了无效的登录令牌。");

        // Both calls use the new Minecraft token. A missing profile (HTTP 404) gives null and does
        // not stop the sign-in.
        bool ownsGame = await OwnsGameAsync(game.AccessToken, cancellationToken);
        MinecraftProfile? profile = await ReadProfileAsync(game.AccessToken, cancellationToken);
        // Checked again so that a cancelled sign-in never overwrites the session after the network
        // calls have finished.
        cancellationToken.ThrowIfCancellationRequested();
        // Expiry is counted from the local clock at this moment: an expires_in of 86400 gives now
        // plus 24 hours. Without a gamertag the account gets the default name. The refresh token
        // may be empty when neither the reply nor the previous session had one, which only
        // disables the quiet refresh next time.
        _session = new SavedSession(refreshToken, new UserIdentity(player.Gtg is { Length: > 0 } tag ? tag : "Microsoft 账号", profile),
            player.Xid ?? "", game.AccessToken, DateTimeOffset.UtcNow.AddSeconds(game.ExpiresIn), ownsGame);
    }

    /// <summary>启动游戏用的正版会话；没有玩家资料、没有游戏或启动令牌将过期时为 null。</summary>
    public MSession? GetGameSession()
    {
        // Read into a local so the checks and the returned credentials use the same session even
        // if _session is replaced meanwhile.
        SavedSession? session = _session;
        // Five minutes of margin, so a token does not lapse while the game is starting.
        if (session?.Identity.Minecraft is not { } profile || !session.OwnsGame || session.GameToken.Length == 0
            || session.GameTokenExpires <= DateTimeOffset.UtcNow.AddMinutes(5))
            return null;
        // The UUID stays in the hyphen-free 32-hex-digit form that IsUuid checked at sign-in or
        // import.
        return new MSession
        {
            Username = profile.Name,
            UUID = profile.Uuid,
            AccessToken = session.GameToken,
            UserType = "msa",
            Xuid = session.Xuid
        };
    }

    /// <summary>加密后的会话文本，没有登录时为 null。</summary>
    public string? ExportSession() => _session is { } session ? Dpapi.Protect(JsonSerializer.Serialize(session)) : null;

    /// <summary>Empty, foreign (another Windows user) or damaged text just leaves no session.</summary>
    public void ImportSession(string text)
    {
        // Cleared first, so every early return and every caught failure leaves no session rather
        // than the previous one.
        _session = null;
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            SavedSession? session = JsonSerializer.Deserialize<SavedSession>(Dpapi.Unprotect(text));
            // A session whose identity has no name is dropped entirely.
            if (session?.Identity is not { Name.Length: > 0 } identity) return;
            // The window shows the UUID through Guid.ParseExact, so anything but 32 hex digits
            // drops the profile instead.
            _session = identity.Minecraft is { } profile && !IsUuid(profile.Uuid)
                ? session with { Identity = identity with { Minecraft = null } }
                : session;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException
                                              or PlatformNotSupportedException or JsonException)
        {
            // Only these decoding failures are logged and swallowed. Any other exception escapes
            // with _session already null.
            LauncherDiagnostics.Write("无法读取保存的正版登录", exception);
        }
    }

    /// <summary>
    /// Clears only the in-memory session; nothing is sent to Microsoft.
    /// </summary>
    public void SignOut() => _session = null;

    /// <summary>用默认浏览器打开网页；只接受 http/https 地址。</summary>
    public static void OpenBrowser(Uri address)
    {
        // Relative URIs and every scheme other than http and https are refused before the shell
        // sees them, because UseShellExecute would otherwise open them with whatever handler is
        // registered.
        if (!address.IsAbsoluteUri || (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("只能在浏览器中打开网页地址。");
        // The handle of the started process, if any, is disposed at once; the browser keeps
        // running.
        Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Authorization-code flow with PKCE. The random verifier stays in this process and only its
    /// SHA-256 challenge goes into the browser URL. The verifier is later sent with the code, so
    /// only this process can redeem it. The state value ties the redirect to this attempt.
    /// </summary>
    private static async Task<MicrosoftToken> AuthorizeInBrowserAsync(string clientId, CancellationToken cancellationToken)
    {
        // Loopback only, on a free port: Microsoft accepts any port for http://localhost.
        TcpListener listener = new(IPAddress.Loopback, 0);
        // Started before the browser opens, so the redirect cannot arrive before anything is
        // listening. The finally block stops it on success, failure and cancellation alike.
        listener.Start();
        try
        {
            // Port 0 above let the OS pick a free port. The identical redirect string must be sent
            // again when the code is redeemed.
            string redirect = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            // 32 random bytes give a 43-character base64url verifier, which is within the 43–128
            // characters PKCE allows.
            string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            string state = Base64Url(RandomNumberGenerator.GetBytes(16));
            // Each value is percent-escaped; the keys are plain ASCII and need no escaping.
            string query = string.Join("&", new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["response_type"] = "code",
                ["redirect_uri"] = redirect,
                ["response_mode"] = "query",
                ["scope"] = Scope,
                ["state"] = state,
                ["code_challenge"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
                ["code_challenge_method"] = "S256",
                ["prompt"] = "select_account"
            }.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
            OpenBrowser(new Uri(Authority + "authorize?" + query));
            // There is no time limit of its own here: only cancellationToken ends the wait if the
            // player never finishes in the browser.
            string code = await ReceiveCodeAsync(listener, state, cancellationToken);
            // Not quiet, so a refused code throws with Microsoft's error description.
            return await RedeemAsync(clientId, new()
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["code_verifier"] = verifier
            }, quietly: false, cancellationToken) ?? throw new InvalidOperationException("Microsoft 拒绝了授权码，请重试。");
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Waits for the browser's redirect. Connections that send nothing (browsers open spare ones),
    /// other paths and a foreign state are answered and skipped.
    /// </summary>
    private static async Task<string> ReceiveCodeAsync(TcpListener listener, string state, CancellationToken cancellationToken)
    {
        // Handles one connection at a time. Each client and stream is disposed at the end of its
        // iteration, including on continue.
        while (true)
        {
            using TcpClient client = await listener.AcceptTcpClientAsync(cancellationToken);
            using NetworkStream stream = client.GetStream();
            string? target;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Each connection gets ten seconds to send its request line, so a spare browser
                // connection that stays silent cannot block the real redirect.
                wait.CancelAfter(TimeSpan.FromSeconds(10));
                // A timeout or broken connection moves on to the next client. When the caller's
                // own token was cancelled, the exception propagates instead.
                try { target = await ReadRequestTargetAsync(stream, wait.Token); }
                catch (Exception exception) when (exception is OperationCanceledException or IOException
                                                      && !cancellationToken.IsCancellationRequested)
                { continue; }
            }
            // Parses the query of a "/?..." target. Keys and values are URL-decoded, a repeated
            // key keeps its first value, and a part without '=' gets an empty value. For example
            // "/?code=a%2Bb&state=xyz" gives code "a+b" and state "xyz". A null target or any
            // other path gives an empty dictionary.
            Dictionary<string, string> query = target is { } path && path.StartsWith("/?", StringComparison.Ordinal)
                ? path[2..].Split('&').Select(part => part.Split('=', 2))
                    .GroupBy(pair => WebUtility.UrlDecode(pair[0]))
                    .ToDictionary(group => group.Key, group => WebUtility.UrlDecode(group.First().ElementAtOrDefault(1) ?? ""))
                : [];
            // A missing state gives null, which never equals the generated value, so favicon
            // requests and stray visits get a 404 and the wait goes on.
            if (query.GetValueOrDefault("state") != state)
            {
                // A spare connection that closed without a request cannot take the answer.
                try { await RespondAsync(stream, "404 Not Found", "", cancellationToken); }
                catch (IOException) { }
                continue;
            }
            // Only a matching state with a non-empty code ends the wait. The browser gets its
            // confirmation page before the code is returned.
            if (query.GetValueOrDefault("code") is { Length: > 0 } code)
            {
                await RespondAsync(stream, "200 OK", "登录完成，可以关闭此页面并返回方境。", cancellationToken);
                return code;
            }
            // A matching state without a code is Microsoft's error redirect. Its description is
            // preferred over the short error code.
            string error = query.GetValueOrDefault("error_description") ?? query.GetValueOrDefault("error") ?? "未知错误";
            await RespondAsync(stream, "200 OK", "登录没有完成，请返回方境重试。", cancellationToken);
            throw new InvalidOperationException("Microsoft 登录没有完成：" + error);
        }
    }

    // Reads up to the end of the request line ("GET /?code=... HTTP/1.1") and returns its target.
    private static async Task<string?> ReadRequestTargetAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // A request whose first line does not fit in 8192 bytes ends the loop and gives null.
        byte[] buffer = new byte[8192];
        int length = 0;
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken);
            if (read == 0) break;
            length += read;
            // Searches all bytes read so far each time, so a line split across several reads is
            // still found.
            int end = Array.IndexOf(buffer, (byte)'\n', 0, length);
            if (end < 0) continue;
            // The line is decoded as ASCII and trimmed of its trailing '\r'. "GET /?code=x&state=y
            // HTTP/1.1" gives "/?code=x&state=y", while a POST or a malformed line gives null.
            string[] parts = Encoding.ASCII.GetString(buffer, 0, end).Trim().Split(' ');
            return parts.Length == 3 && parts[0] == "GET" ? parts[1] : null;
        }
        // Reached when the client closes early (read returns 0) or the buffer fills without a
        // newline.
        return null;
    }

    private static async Task RespondAsync(NetworkStream stream, string status, string message, CancellationToken cancellationToken)
    {
        // The message is HTML-encoded. Content-Length below counts UTF-8 bytes, not characters;
        // each Chinese character in these messages takes three bytes.
        byte[] body = Encoding.UTF8.GetBytes(
            $"<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>方境</title></head><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
        // Connection: close tells the browser not to reuse the socket, which is disposed right
        // after this answer.
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
    }

    /// <summary>Quietly, a refused grant (HTTP 400) gives null; otherwise it throws.</summary>
    private static async Task<MicrosoftToken?> RedeemAsync(string clientId, Dictionary<string, string> grant, bool quietly,
        CancellationToken cancellationToken)
    {
        // Changes the caller's dictionary, adding the two fields every grant needs.
        grant["client_id"] = clientId;
        grant["scope"] = Scope;
        using HttpResponseMessage response = await Http.PostAsync(Authority + "token", new FormUrlEncodedContent(grant), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Only a 400 counts as a refusal in quiet mode. Other statuses, such as 5xx, still
            // throw, so a server failure ends the sign-in instead of falling through to the
            // browser.
            if (quietly && response.StatusCode == HttpStatusCode.BadRequest) return null;
            string error = await response.Content.ReadAsStringAsync(cancellationToken);
            // The raw error body is used unless it is JSON carrying error_description. Only the
            // first line of the result goes into the exception message.
            try
            {
                using JsonDocument document = JsonDocument.Parse(error);
                if (document.RootElement.TryGetProperty("error_description", out JsonElement description))
                    error = description.GetString() ?? error;
            }
            catch (JsonException) { }
            throw new InvalidOperationException($"Microsoft 登录失败（HTTP {(int)response.StatusCode}）：{error.Split('\r', '\n')[0]}");
        }
        return await JsonHttp.ReadAsync<MicrosoftToken>(response.Content, cancellationToken) is { AccessToken.Length: > 0 } token
            ? token : throw new InvalidDataException("Microsoft 返回了无效的令牌。");
    }

    /// <summary>
    /// Sends the single user token in the RETAIL sandbox. SignInAsync calls this twice, with
    /// different relying parties.
    /// </summary>
    private static Task<XboxToken> AuthorizeXstsAsync(string userToken, string relyingParty, CancellationToken cancellationToken)
        => PostXboxAsync("https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { userToken } },
            RelyingParty = relyingParty,
            TokenType = "JWT"
        }, cancellationToken);

    private static async Task<XboxToken> PostXboxAsync(string url, object body, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync(url, body, XboxJson, cancellationToken);
        // XSTS answers account-level refusals with 401, so this status gets a readable message
        // instead of a bare HTTP error.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // XSTS explains a refusal with an XErr code.
            XboxError? error = null;
            // An unreadable body leaves error null, which leads to the generic message.
            try { error = await JsonHttp.ReadAsync<XboxError>(response.Content, cancellationToken); }
            catch (InvalidDataException) { }
            // Known XErr values get their specific message; any other value, or no body, gives the
            // generic refusal.
            throw new InvalidOperationException(error?.XErr switch
            {
                2148916233 => "这个 Microsoft 账号还没有 Xbox 档案，请先在 Minecraft 官网登录一次创建档案。",
                2148916235 => "Xbox Live 在你所在的国家或地区不可用。",
                2148916236 or 2148916237 => "请先在 Xbox 网站完成成人验证。",
                2148916238 => "未成年账号需要由家长加入 Microsoft 家庭组后才能登录。",
                _ => "Xbox Live 拒绝了登录。"
            });
        }
        // Statuses other than 401 that are not successes throw HttpRequestException.
        response.EnsureSuccessStatusCode();
        return await JsonHttp.ReadAsync<XboxToken>(response.Content, cancellationToken) is { Token.Length: > 0 } token
            ? token : throw new InvalidDataException("Xbox Live 返回了无效的令牌。");
    }

    /// <summary>Java 版的游戏所有权（entitlements 中的 product_minecraft / game_minecraft）。</summary>
    private static async Task<bool> OwnsGameAsync(string accessToken, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, MinecraftServices + "entitlements/mcstore");
        request.Headers.Authorization = new("Bearer", accessToken);
        using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        Entitlements? entitlements = await JsonHttp.ReadAsync<Entitlements>(response.Content, cancellationToken);
        // A null reply or a missing item list counts as not owning the game. Either product name
        // is enough.
        return entitlements?.Items?.Any(item => item.Name is "product_minecraft" or "game_minecraft") == true;
    }

    /// <summary>玩家资料；账号还没有 Minecraft 角色（HTTP 404）时为 null。</summary>
    private static async Task<MinecraftProfile?> ReadProfileAsync(string accessToken, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, MinecraftServices + "minecraft/profile");
        request.Headers.Authorization = new("Bearer", accessToken);
        using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken);
        // 404 means the account has no Minecraft character yet, which is not an error. Other
        // failures throw.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        ProfileReply? profile = await JsonHttp.ReadAsync<ProfileReply>(response.Content, cancellationToken);
        // An id that is not 32 hex digits, or an empty name, makes the whole sign-in fail.
        return profile is { Id: { } id, Name: { Length: > 0 } name } && IsUuid(id)
            ? new MinecraftProfile(name, id)
            : throw new InvalidDataException("Minecraft 服务返回了无效的玩家资料。");
    }

    /// <summary>
    /// Accepts only the hyphen-free form: exactly 32 ASCII hex characters, in either case. A
    /// hyphenated 36-character UUID fails.
    /// </summary>
    private static bool IsUuid(string? value) => value is { Length: 32 } && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Unpadded base64url, as PKCE requires: a base64 string "ab+/cd==" becomes "ab-_cd".
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// ExportSession serializes this record, so renaming a member changes the saved JSON, and
    /// sessions exported earlier would then import without that value.
    /// </summary>
    private sealed record SavedSession(string RefreshToken, UserIdentity Identity, string Xuid, string GameToken,
        DateTimeOffset GameTokenExpires, bool OwnsGame);
    /// <summary>
    /// JsonPropertyName maps the snake_case fields of the OAuth token reply.
    /// </summary>
    private sealed record MicrosoftToken(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken);
    private sealed record XboxToken(string Token, XboxClaims? DisplayClaims);
    private sealed record XboxClaims(XboxUser[]? Xui);
    private sealed record XboxUser(string? Uhs, string? Gtg, string? Xid);
    private sealed record XboxError(long XErr);
    /// <summary>
    /// ExpiresIn is in seconds; SignInAsync adds it to the current time to get GameTokenExpires.
    /// </summary>
    private sealed record MinecraftToken(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);
    private sealed record Entitlements(EntitlementItem[]? Items);
    private sealed record EntitlementItem(string? Name);
    private sealed record ProfileReply(string? Id, string? Name);
}

/// <summary>Microsoft 账号的名称，和它的 Minecraft 玩家资料（还没有角色时为 null）。</summary>
internal sealed record UserIdentity(string Name, MinecraftProfile? Minecraft);

/// <summary>Minecraft 玩家：名称与不带连字符的 32 位十六进制 UUID。</summary>
internal sealed record MinecraftProfile(string Name, string Uuid);
