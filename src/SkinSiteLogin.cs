/*
 * Signs in to the skin site and keeps that login usable. SignInAsync fetches the site's OpenID
 * configuration and requests a device code. It hands the verification address to the caller, polls
 * the token endpoint, and reads the chosen role from the ID token. SwitchRoleAsync either reloads
 * the account's roles into the shared Roles list and renews the current role, or moves straight to
 * another role. Both paths go through RefreshAsync, which rejects any reply naming a different
 * role, and every result carries the role's properties from the session endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>
/// 方境皮肤站登录。授权网页、OAuth 与跳转都归皮肤站：启动器按站点的 OpenID 配置申请设备授权
/// （RFC 8628），把授权网址交给界面，然后轮询令牌端点。令牌就是所选角色的 Yggdrasil accessToken，
/// 角色写在 ID 令牌的 selectedProfile 里；之后的续期与换角色走站点的 Yggdrasil API。
/// </summary>
internal static class SkinSiteLogin
{
    private const string Site = "https://auth-portal.example/";
    private const string ApiRoot = Site + "api/yggdrasil/";
    // 皮肤站为方境登记的公开客户端（设备授权不用密钥）。
    private const string ClientId = "ixmetia";
    private const string Scope = "openid Yggdrasil.PlayerProfiles.Select Yggdrasil.PlayerProfiles.Read Yggdrasil.Server.Join";

    /// <summary>
    /// Redirects are returned as they are, not followed, so a redirect from the token endpoint ends
    /// in the error branch with its HTTP status.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>最近一次读到的账号下全部角色，供角色选择框列出。</summary>
    public static IReadOnlyList<SkinSiteRole> Roles { get; private set; } = [];

    /// <summary>
    /// onAuthorizationReady receives the HTTPS verification address, plus the user code when the
    /// site gave no complete address. Polling starts only after the returned task completes.
    /// </summary>
    public static async Task<ThirdPartyLoginResult> SignInAsync(Func<Uri, string?, Task> onAuthorizationReady,
        CancellationToken cancellationToken)
    {
        SiteConfiguration site = await ReadConfigurationAsync(cancellationToken);
        using HttpResponseMessage asked = await Http.PostAsync(site.DeviceAuthorizationEndpoint,
            new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = ClientId, ["scope"] = Scope }), cancellationToken);
        asked.EnsureSuccessStatusCode();
        DeviceAuthorization device = await JsonHttp.ReadAsync<DeviceAuthorization>(asked.Content, cancellationToken)
            ?? throw new InvalidDataException("皮肤站没有返回授权信息。");
        // verification_uri_complete is preferred. The chosen address must be absolute HTTPS, and a
        // device code must be present, before anything is shown.
        if (!Uri.TryCreate(device.VerificationUriComplete ?? device.VerificationUri, UriKind.Absolute, out Uri? address)
            || address.Scheme != Uri.UriSchemeHttps || device.DeviceCode is not { Length: > 0 })
            throw new InvalidDataException("皮肤站返回的授权地址无效。");
        // Without the complete address the user types user_code on the page, so it is shown with it.
        await onAuthorizationReady(address, device.VerificationUriComplete is null ? device.UserCode : null);

        // RFC 8628: poll no faster than the interval (5 s by default), 5 s slower after slow_down.
        TimeSpan interval = TimeSpan.FromSeconds(Math.Max(device.Interval, 5));
        // A missing or zero expires_in falls back to 900 s. An interval of 0 becomes 5 s, while 8
        // stays 8 s.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(device.ExpiresIn > 0 ? device.ExpiresIn : 900);
        while (true)
        {
            // The wait comes before each poll, so the first token request goes out one interval
            // after the address is handed over.
            await Task.Delay(interval, cancellationToken);
            // Expiry is checked after the wait, so no poll is sent once the deadline has passed.
            if (DateTimeOffset.UtcNow > deadline) throw new TimeoutException("授权已过期，请重新登录皮肤站。");
            using HttpResponseMessage reply = await Http.PostAsync(site.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = device.DeviceCode,
                ["client_id"] = ClientId
            }), cancellationToken);
            // The body is parsed before the status is checked, because error replies also carry
            // JSON with error and error_description.
            TokenReply? token = await JsonHttp.ReadAsync<TokenReply>(reply.Content, cancellationToken);
            if (reply.IsSuccessStatusCode)
            {
                // Both tokens must be non-empty. The access token is what gets stored, while the
                // ID token only supplies the role.
                if (token is not { AccessToken.Length: > 0, IdToken.Length: > 0 })
                    throw new InvalidDataException("皮肤站返回的令牌无效。");
                (string id, string name) = ReadSelectedProfile(token.IdToken);
                // A new sign-in may be another account: its roles are read again on demand.
                Roles = [];
                // Each sign-in makes a fresh client token of 32 hex digits. There are no saved
                // properties yet, so [] is the fallback.
                return new ThirdPartyLoginResult(token.AccessToken, Guid.NewGuid().ToString("N"), id, name,
                    await ReadPropertiesAsync(id, "[]", cancellationToken));
            }
            switch (token?.Error)
            {
                case "authorization_pending": continue;
                // Each slow_down adds 5 s for the rest of the loop, so after two of them a 5 s
                // interval becomes 15 s.
                case "slow_down": interval += TimeSpan.FromSeconds(5); continue;
                case "access_denied": throw new InvalidOperationException("已在皮肤站取消授权。");
                case "expired_token": throw new TimeoutException("授权已过期，请重新登录皮肤站。");
                // Any other failure reports, in this order, the error description, the error code
                // or the HTTP status.
                default: throw new InvalidOperationException(token?.ErrorDescription ?? token?.Error ?? $"HTTP {(int)reply.StatusCode}");
            }
        }
    }

    /// <summary>读取账号下的角色（Roles），并为当前角色续期登录。</summary>
    public static async Task<ThirdPartyLoginResult> SwitchRoleAsync(ThirdPartyAuth profile, CancellationToken cancellationToken)
    {
        SiteConfiguration site = await ReadConfigurationAsync(cancellationToken);
        using HttpRequestMessage request = new(HttpMethod.Get, site.UserinfoEndpoint);
        request.Headers.Authorization = new("Bearer", profile.AccessToken);
        using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken);
        // A 401 or 403 from userinfo means the stored access token is no longer accepted. It is
        // raised as SkinSiteSessionExpiredException so the caller can ask for a new authorization.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SkinSiteSessionExpiredException("皮肤站登录已过期，请重新授权后选择角色。");
        response.EnsureSuccessStatusCode();
        UserInfo? info = await JsonHttp.ReadAsync<UserInfo>(response.Content, cancellationToken);
        // Only roles with a 32-character id and a non-empty name are kept. A null reply or a null
        // list leaves Roles empty.
        Roles = info?.AvailableProfiles?.Where(role => role is { Id.Length: 32, Name.Length: > 0 }).ToArray() ?? [];
        return await RefreshAsync(profile, null, cancellationToken);
    }

    /// <summary>把登录换到账号下的另一个角色。</summary>
    public static Task<ThirdPartyLoginResult> SwitchRoleAsync(ThirdPartyAuth profile, SkinSiteRole role,
        CancellationToken cancellationToken) => RefreshAsync(profile, role, cancellationToken);

    /// <summary>
    /// Yggdrasil refresh, binding the given role when there is one. A refused token (403) or one
    /// that may no longer choose a role (400) can only be replaced by a new site authorization.
    /// </summary>
    private static async Task<ThirdPartyLoginResult> RefreshAsync(ThirdPartyAuth profile, SkinSiteRole? role,
        CancellationToken cancellationToken)
    {
        string accessToken = profile.AccessToken;
        // An empty stored token cannot be refreshed, so it is reported as an expired session
        // without sending a request.
        if (accessToken.Length == 0)
            throw new SkinSiteSessionExpiredException("皮肤站登录已失效，请重新授权。");
        var body = new Dictionary<string, object?>
        {
            ["accessToken"] = accessToken,
            ["clientToken"] = profile.ClientToken,
            ["requestUser"] = true
        };
        // The anonymous object serialises as an id and a name, the shape selectedProfile takes in
        // a Yggdrasil request.
        if (role is not null) body["selectedProfile"] = new { id = role.Id, name = role.Name };
        using HttpResponseMessage response = await Http.PostAsJsonAsync(ApiRoot + "authserver/refresh", body, cancellationToken);
        // A 400 is grouped with 401 and 403. The message depends on whether a role switch was
        // requested.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SkinSiteSessionExpiredException(role is null
                ? "皮肤站登录已过期，请重新授权。"
                : "当前登录不能再换角色，请重新授权并在网页中选择角色。");
        response.EnsureSuccessStatusCode();

        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        JsonElement root = document.RootElement;
        // This is the role that must come back: the requested one, or the saved profile when only
        // renewing.
        string expected = role?.Id ?? profile.ProfileUuid;
        string token = root.TryGetProperty("accessToken", out JsonElement issued) ? issued.GetString() ?? "" : "";
        // With no selectedProfile object in the reply, the expected id and the known name are
        // kept. When one is present, its id replaces them and must still equal expected.
        string id = expected, name = role?.Name ?? profile.ProfileName;
        if (root.TryGetProperty("selectedProfile", out JsonElement selected) && selected.ValueKind == JsonValueKind.Object)
        {
            id = selected.TryGetProperty("id", out JsonElement value) ? value.GetString() ?? "" : "";
            if (selected.TryGetProperty("name", out JsonElement newName) && newName.GetString() is { Length: > 0 } text) name = text;
        }
        // A role other than the one asked for is never saved silently.
        if (token.Length == 0 || id != expected || id.Length != 32 || name.Length == 0)
            throw new InvalidDataException("皮肤站返回的角色信息无效。");
        // A new clientToken from the server replaces the stored one only when it is non-empty.
        string clientToken = root.TryGetProperty("clientToken", out JsonElement client) && client.GetString() is { Length: > 0 } c
            ? c : profile.ClientToken;
        // A plain renewal falls back to the saved properties. A switched role falls back to [], so
        // the old role's properties are not carried over.
        return new ThirdPartyLoginResult(token, clientToken, id, name,
            await ReadPropertiesAsync(id, role is null ? profile.UserProperties : "[]", cancellationToken));
    }

    /// <summary>
    /// The configuration is fetched on every sign-in and role read. A null body, or any endpoint
    /// that is not absolute HTTPS, throws.
    /// </summary>
    private static async Task<SiteConfiguration> ReadConfigurationAsync(CancellationToken cancellationToken)
    {
        SiteConfiguration? site = await JsonHttp.GetAsync<SiteConfiguration>(Http, Site + ".well-known/openid-configuration", cancellationToken);
        // Every endpoint must stay on HTTPS: tokens are sent to them.
        if (site is null || !new[] { site.DeviceAuthorizationEndpoint, site.TokenEndpoint, site.UserinfoEndpoint }
                .All(url => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps))
            throw new InvalidDataException("皮肤站的授权配置无效。");
        return site;
    }

    /// <summary>
    /// The selectedProfile claim of the ID token. The token came straight from the token endpoint
    /// over HTTPS, so its payload is read without checking the signature (OpenID Connect 3.1.3.7).
    /// </summary>
    private static (string Id, string Name) ReadSelectedProfile(string idToken)
    {
        // An ID token has header, payload and signature separated by dots, and only the middle
        // part is decoded.
        string[] parts = idToken.Split('.');
        try
        {
            string payload = parts.Length == 3 ? parts[1].Replace('-', '+').Replace('_', '/') : "";
            // The payload is padded to a multiple of 4: a 22-character payload gets two = signs,
            // and a 24-character one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using JsonDocument document = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Only a selectedProfile object with a 32-character id and a non-empty name is
            // accepted. Anything else falls through to the throw.
            if (document.RootElement.TryGetProperty("selectedProfile", out JsonElement profile)
                && profile.ValueKind == JsonValueKind.Object
                && profile.TryGetProperty("id", out JsonElement id) && id.GetString() is { Length: 32 } uuid
                && profile.TryGetProperty("name", out JsonElement name) && name.GetString() is { Length: > 0 } text)
                return (uuid, text);
        }
        catch (Exception exception) when (exception is FormatException or JsonException) { }
        // This is reached for bad base64, bad JSON, a wrong part count, or a missing or incomplete
        // claim.
        throw new InvalidDataException("皮肤站没有返回所选角色。");
    }

    /// <summary>角色的 properties（材质等）原文；站点不给时用 fallback。</summary>
    private static async Task<string> ReadPropertiesAsync(string uuid, string fallback, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.GetAsync(
            ApiRoot + "sessionserver/session/minecraft/profile/" + uuid + "?unsigned=false", cancellationToken);
        // Any failed status returns the fallback, so an unavailable profile endpoint does not stop
        // sign-in or refresh.
        if (!response.IsSuccessStatusCode) return fallback;
        try
        {
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // Returns the properties array as raw JSON text, exactly as the site sent it.
            return document.RootElement.TryGetProperty("properties", out JsonElement properties)
                   && properties.ValueKind == JsonValueKind.Array ? properties.GetRawText() : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// JsonPropertyName maps the snake_case OAuth field names onto these records.
    /// </summary>
    private sealed record SiteConfiguration(
        [property: JsonPropertyName("device_authorization_endpoint")] string DeviceAuthorizationEndpoint,
        [property: JsonPropertyName("token_endpoint")] string TokenEndpoint,
        [property: JsonPropertyName("userinfo_endpoint")] string UserinfoEndpoint);
    /// <summary>
    /// A missing Interval or ExpiresIn reads as 0, which SignInAsync replaces with 5 s and 900 s.
    /// </summary>
    private sealed record DeviceAuthorization(
        [property: JsonPropertyName("device_code")] string DeviceCode,
        [property: JsonPropertyName("user_code")] string? UserCode,
        [property: JsonPropertyName("verification_uri")] string? VerificationUri,
        [property: JsonPropertyName("verification_uri_complete")] string? VerificationUriComplete,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("interval")] int Interval);
    private sealed record TokenReply(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("id_token")] string? IdToken,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("error_description")] string? ErrorDescription);
    private sealed record UserInfo(SkinSiteRole[]? AvailableProfiles);
}

/// <summary>皮肤站账号下的一个角色。</summary>
internal sealed record SkinSiteRole(string Id, string Name)
{
    /// <summary>
    /// Returns Name, so controls that display items through ToString show the role name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>保存的皮肤站登录不能再读取或切换角色，只能重新授权。</summary>
internal sealed class SkinSiteSessionExpiredException(string message) : Exception(message);
