/*
 * Talks to a Yggdrasil-style authentication server through one shared HttpClient that never
 * follows redirects. ResolveAsync turns a user-typed address into an HTTPS API root ending in a
 * slash, following at most three API-location headers. Every other method appends a fixed endpoint
 * path to that root. AuthenticateAsync exchanges an account and password for tokens and a bound
 * profile, ValidateAsync checks a stored token without changing it, RefreshAsync asks for a new
 * token for the same profile, and GetSkinUrlAsync reads the skin address from the session profile.
 * Login failures throw with the server's message, while validate, refresh and skin lookup report
 * most failures as false or null.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using CmlLib.Core;
using CmlLib.Core.Installer.Forge;

namespace IxmeTia;

/// <summary>验证账号后得到的 Yggdrasil 登录信息。</summary>
internal sealed record ThirdPartyLoginResult(
    string AccessToken,
    string ClientToken,
    string ProfileUuid,
    string ProfileName,
    string UserProperties);

/// <summary>
/// The class keeps no state besides the HttpClient below, which all requests share. Because
/// automatic redirects are off, 3xx replies come back as ordinary responses, and each caller
/// decides how to treat them.
/// </summary>
internal static class YggdrasilClient
{
    // Yggdrasil 会把登录密码提交给用户自己选择的认证服务器。
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        // 皮肤站会通过 302 返回 authlib-injector 的真实 API 地址。此处只接受
        // HTTPS 响应头中的 API 地址，并继续把 Location 当作普通 HTTP 重定向拒绝。
        AllowAutoRedirect = false
    })
    {
        // The 15-second limit covers every call. When it expires, HttpClient throws a
        // TaskCanceledException, which RefreshAsync turns into null and the other methods let
        // through.
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// 将皮肤站网页地址解析为 authlib-injector 真正请求的 API 前缀。
    /// authlib-injector 的服务器元数据响应可在响应头中给出真实 API。
    /// </summary>
    public static async Task<(string ApiRoot, string ServerName)> ResolveAsync(
        string input, CancellationToken cancellationToken)
    {
        string raw = input.Trim();
        if (raw.Length == 0)
            throw new InvalidDataException("认证服务器地址不能为空。");
        if (!raw.Contains("://", StringComparison.Ordinal))
            raw = "https://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri root) ||
            !string.Equals(root.Scheme, Uri.UriSchemeHttps,
                           StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("认证服务器必须使用 HTTPS。");
        }
        if (root.UserInfo.Length > 0)
            throw new InvalidDataException("认证服务器地址不能包含用户名或密码。");

        // Trailing slashes are trimmed and exactly one is added back, so a root ending in three
        // slashes ends in one. Both the comparison with a returned API root and the endpoint
        // concatenations depend on this single slash.
        string metadataUrl = root.AbsoluteUri.TrimEnd('/') + "/";

        // Each pass fetches metadataUrl once, so at most three requests are made. If the third
        // response still names a different API root, the loop ends and the too-many-hops error is
        // thrown.
        for (int hop = 0; hop < 3; hop++)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, metadataUrl);
            using HttpResponseMessage response =
                await Http.SendAsync(request, cancellationToken);
            if (response.Headers.TryGetValues(
                    "X-Authlib-Injector-API-Location", out IEnumerable<string>? locations))
            {
                // Only the first header value is used. An empty value is an error rather than a
                // fallback to the current URL.
                string api = locations.FirstOrDefault()?.Trim() ?? "";
                if (api.Length == 0)
                    throw new InvalidDataException("认证服务器返回了无效的 API 地址。");
                if (!api.Contains("://", StringComparison.Ordinal))
                {
                    try
                    {
                        // A relative location is resolved against the current URL, which ends in a
                        // slash. A value without a leading slash is appended to the current path,
                        // while one with a leading slash replaces the whole path.
                        api = new Uri(new Uri(metadataUrl), api).AbsoluteUri;
                    }
                    catch (UriFormatException)
                    {
                        throw new InvalidDataException("认证服务器返回了无法识别的 API 地址。");
                    }
                }
                if (!Uri.TryCreate(api, UriKind.Absolute, out Uri apiUri) ||
                    !string.Equals(apiUri.Scheme, Uri.UriSchemeHttps,
                                   StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("认证服务器返回的 API 地址必须使用 HTTPS，已拒绝。");
                }
                if (apiUri.UserInfo.Length > 0)
                    throw new InvalidDataException("认证服务器返回的 API 地址不能包含用户名或密码，已拒绝。");
                string apiRoot = apiUri.AbsoluteUri.TrimEnd('/') + "/";
                // A header that points back at the URL just fetched ends the chain, and the same
                // response is then read as metadata. A different root is fetched on the next pass
                // instead.
                if (!apiRoot.Equals(metadataUrl, StringComparison.Ordinal))
                {
                    metadataUrl = apiRoot;
                    continue;
                }
            }

            int status = (int)response.StatusCode;
            // Any 3xx that reaches this point is an error, because the Location header is never
            // followed.
            if (status is >= 300 and < 400)
            {
                throw new InvalidDataException(
                    $"认证服务器返回 HTTP {status} 重定向，但未提供有效的 API 地址，已停止。");
            }
            // 没有元数据端点的服务器对根地址返回 404，同样保留用户填写的根地址。
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (metadataUrl, "");
            // Other error statuses, such as 500, throw HttpRequestException from here.
            response.EnsureSuccessStatusCode();

            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            string serverName = "";
            // A body that is not JSON, or JSON without meta.serverName, still succeeds with an
            // empty server name.
            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                if (document.RootElement.TryGetProperty("meta", out JsonElement meta) &&
                    meta.TryGetProperty("serverName", out JsonElement name) &&
                    name.GetString() is { Length: > 0 } actualName)
                {
                    serverName = actualName;
                }
            }
            catch (JsonException)
            {
                // 一些 Yggdrasil 镜像没有 authlib-injector 元数据端点。
                // 此时保留用户填写的根地址，运行时仍会按标准路径继续调用。
            }

            return (metadataUrl, serverName);
        }

        throw new InvalidDataException("认证服务器跳转次数过多。");
    }

    /// <summary>
    /// This method performs the password login. When the server has not chosen a profile, it binds
    /// the first available one through a refresh call, so the returned token belongs to that
    /// profile.
    /// </summary>
    public static async Task<ThirdPartyLoginResult> AuthenticateAsync(
        string apiRoot, string account, string password, string? clientToken,
        CancellationToken cancellationToken)
    {
        // A null clientToken is serialized as JSON null, which leaves the server to issue one.
        var body = new
        {
            username = account,
            password,
            clientToken,
            requestUser = true,
            agent = new { name = "Minecraft", version = 1 }
        };

        using HttpResponseMessage response =
            await Http.PostAsJsonAsync(apiRoot + "authserver/authenticate", body,
                cancellationToken);
        // This check runs before the success test, so a 3xx reply, which is not a success, is
        // reported as a refused redirect rather than a generic error. As a result, the password is
        // not re-posted anywhere.
        EnsureNotRedirect(response, "登录");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadErrorAsync(response, cancellationToken));

        using JsonDocument document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken));
        JsonElement root = document.RootElement;
        string accessToken = root.GetProperty("accessToken").GetString() ?? "";
        // A token returned by the server replaces the one that was sent. If the server omits it or
        // sends null, the caller's value is kept, and that value may itself be null.
        clientToken = root.TryGetProperty("clientToken", out JsonElement returnedToken)
            ? returnedToken.GetString() ?? clientToken
            : clientToken;

        // default(JsonElement) has ValueKind Undefined. If neither branch assigns it, the check
        // below reports that the account has no profile.
        JsonElement profile = default;
        if (root.TryGetProperty("selectedProfile", out JsonElement selected) &&
            selected.ValueKind == JsonValueKind.Object)
        {
            profile = selected;
        }
        else if (root.TryGetProperty("availableProfiles", out JsonElement profiles) &&
                 profiles.GetArrayLength() > 0)
        {
            // 虽不同登录器策略略有不同，但官方认证的安全选择是明确角色。
            // 仅在认证服务器没有提供选中角色时自动选择第一个。
            profile = profiles[0];
            var selectBody = new
            {
                accessToken,
                clientToken,
                selectedProfile = JsonSerializer.SerializeToElement(profile),
                requestUser = true
            };
            using HttpResponseMessage bindResponse =
                await Http.PostAsJsonAsync(apiRoot + "authserver/refresh", selectBody, cancellationToken);
            if (!bindResponse.IsSuccessStatusCode)
            {
                EnsureNotRedirect(bindResponse, "绑定角色");
                throw new InvalidOperationException(
                    await ReadErrorAsync(bindResponse, cancellationToken));
            }
            using JsonDocument boundDocument = JsonDocument.Parse(
                await bindResponse.Content.ReadAsStringAsync(cancellationToken));
            JsonElement boundRoot = boundDocument.RootElement;
            // Binding a profile issues a new access token, which replaces the one from
            // authenticate.
            accessToken = boundRoot.GetProperty("accessToken").GetString() ?? accessToken;
            if (boundRoot.TryGetProperty("selectedProfile", out JsonElement boundProfile) &&
                boundProfile.ValueKind == JsonValueKind.Object)
            {
                // The profile is cloned because boundDocument is disposed when this block ends,
                // while the profile is still read below. The first available profile comes from
                // the outer document, which stays alive until the method returns.
                profile = boundProfile.Clone();
            }
        }

        if (profile.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("该账号没有可用的角色。");

        string uuid = profile.TryGetProperty("id", out JsonElement id)
            ? id.GetString() ?? "" : "";
        string name = profile.TryGetProperty("name", out JsonElement profileName)
            ? profileName.GetString() ?? "" : "";
        // The id must be exactly 32 characters long, so a hyphenated 36-character UUID is
        // rejected. An empty name is rejected too.
        if (uuid.Length != 32 || name.Length == 0)
            throw new InvalidDataException("皮肤站返回的角色信息无效。");

        // The properties value is kept as raw JSON text, or as an empty JSON array when the
        // profile has none.
        string userProperties = profile.TryGetProperty("properties", out JsonElement properties)
            ? properties.GetRawText()
            : "[]";
        return new ThirdPartyLoginResult(accessToken, clientToken, uuid, name, userProperties);
    }

    /// <summary>
    /// Only a 204 reply means the token is valid. Any other status, including a redirect or 403,
    /// and any HttpRequestException give false, while cancellation and timeouts propagate. The
    /// response body is never read.
    /// </summary>
    public static async Task<bool> ValidateAsync(
        string apiRoot, string accessToken, string? clientToken,
        CancellationToken cancellationToken)
    {
        // 用 validate 代替 refresh：refresh 会作废旧 accessToken。
        var body = new { accessToken, clientToken };
        try
        {
            using HttpResponseMessage response =
                await Http.PostAsJsonAsync(apiRoot + "authserver/validate", body,
                    cancellationToken);
            return response.StatusCode == HttpStatusCode.NoContent;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// 用认证服务器重新签发令牌。令牌已绑定角色，不再发送 selectedProfile（服务器会拒绝）。
    /// </summary>
    public static async Task<ThirdPartyLoginResult?> RefreshAsync(
        string apiRoot, ThirdPartyAuth current, CancellationToken cancellationToken)
    {
        var body = new
        {
            accessToken = current.AccessToken,
            clientToken = current.ClientToken,
            requestUser = true
        };
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(
                apiRoot + "authserver/refresh", body, cancellationToken);
            // Any non-success status, including a redirect, yields null instead of an exception.
            if (!response.IsSuccessStatusCode)
                return null;
            using JsonDocument document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken));
            JsonElement root = document.RootElement;
            string accessToken = root.GetProperty("accessToken").GetString()!;
            if (String.IsNullOrEmpty(accessToken))
                return null;
            string profileName = current.ProfileName;
            if (root.TryGetProperty("selectedProfile", out JsonElement profile) &&
                profile.ValueKind == JsonValueKind.Object)
            {
                // A refreshed profile whose id differs from the stored one counts as a failure. A
                // missing id or a missing selectedProfile is accepted, and the stored profile is
                // kept.
                if (profile.TryGetProperty("id", out JsonElement id) &&
                    id.GetString() != current.ProfileUuid)
                {
                    return null;
                }
                if (profile.TryGetProperty("name", out JsonElement name) &&
                    name.GetString() is { Length: > 0 } refreshedName)
                {
                    profileName = refreshedName;
                }
            }
            // The client token, UUID and user properties are carried over from current. Only the
            // access token, and possibly the name, change.
            return new ThirdPartyLoginResult(
                accessToken, current.ClientToken, current.ProfileUuid,
                profileName, current.UserProperties);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>从会话材质中取皮肤 URL；认证服务器未提供材质时返回 null。</summary>
    public static async Task<string?> GetSkinUrlAsync(
        string apiRoot, string profileUuid, CancellationToken cancellationToken)
    {
        // The session profile's properties array holds base64-encoded JSON. The first entry named
        // textures whose decoded JSON contains textures.SKIN.url supplies the result.
        try
        {
            using HttpResponseMessage response =
                await Http.GetAsync(apiRoot + "sessionserver/session/minecraft/profile/" + profileUuid,
                    cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            using JsonDocument document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken));
            if (!document.RootElement.TryGetProperty("properties", out JsonElement properties))
                return null;
            foreach (JsonElement property in properties.EnumerateArray())
            {
                if (!property.TryGetProperty("name", out JsonElement name) ||
                    name.GetString() != "textures")
                    continue;
                if (!property.TryGetProperty("value", out JsonElement value))
                    continue;
                try
                {
                    // Invalid base64 skips to the next property. Invalid JSON inside valid base64,
                    // including the empty text a null value decodes to, escapes to the outer catch
                    // and ends the search with null.
                    byte[] decoded = Convert.FromBase64String(value.GetString() ?? "");
                    using JsonDocument textures = JsonDocument.Parse(decoded);
                    JsonElement root = textures.RootElement;
                    if (root.TryGetProperty("textures", out JsonElement materials) &&
                        materials.TryGetProperty("SKIN", out JsonElement skin) &&
                        skin.TryGetProperty("url", out JsonElement url))
                    {
                        return url.GetString();
                    }
                }
                catch (FormatException)
                {
                    continue;
                }
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException)
        {
        }

        // This line is reached when the request fails, the status is not a success, no properties
        // exist, or no textures entry has a skin URL.
        return null;
    }

    /// <summary>
    /// This turns a 3xx response into an error that names the action. Redirects are never followed,
    /// so credentials are not sent on to another host.
    /// </summary>
    private static void EnsureNotRedirect(HttpResponseMessage response, string action)
    {
        int status = (int)response.StatusCode;
        if (status is >= 300 and < 400)
        {
            throw new InvalidDataException(
                $"认证服务器在{action}时返回 HTTP {status} 重定向，已拒绝跟随（不会把凭据发送到其他主机）。");
        }
    }

    /// <summary>
    /// The server's errorMessage field is preferred. A non-JSON body, a missing field or a null
    /// value falls back to the status code, for example "HTTP 403".
    /// </summary>
    private static async Task<string> ReadErrorAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.TryGetProperty("errorMessage", out JsonElement message))
                return message.GetString() ?? $"HTTP {(int)response.StatusCode}";
        }
        catch (JsonException)
        {
            // 某些 HTTP 错误页不是 JSON；状态码本身仍然足够。
        }
        return $"HTTP {(int)response.StatusCode}";
    }
}
