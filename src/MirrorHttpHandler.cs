/*
 * Routes HTTP requests for known game and loader hosts between the original host and the BMCLAPI
 * mirror, trying one then the other according to the configured download source. SendAsync first
 * special-cases the NeoForge release-version API and falls back to a version list parsed from the
 * mirror's Maven metadata. Other requests are rewritten by Mirror and replayed as fresh attempts.
 * Each attempt is marked with an option key so a nested pass does not rewrite it again. Only a
 * fixed set of non-sensitive headers is carried onto each attempt, and 404, 429 and 5xx responses
 * move on to the next source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IxmeTia;

/// <summary>
/// 【方境 IxmeTia】下载源倾向（随"设置→下载源"）。
/// </summary>
internal sealed class MirrorHttpHandler : DelegatingHandler
{
    /// <summary>
    /// Every rewritten URL is built by prefixing this root, and the NeoForge fallback reads its
    /// metadata from it.
    /// </summary>
    private const string MirrorRoot = "https://bmclapi2.bangbang93.com";
    private const string NeoForgeVersionApiPath = "/api/maven/versions/releases/net/neoforged/neoforge";
    /// <summary>
    /// Set to true on each attempt request; a request that already carries true is sent as-is
    /// instead of being expanded again.
    /// </summary>
    private static readonly HttpRequestOptionsKey<bool> HandledKey = new("mirror-handled");
    /// <summary>
    /// Whitelist of headers copied from the caller's request onto each attempt; any other header,
    /// including custom ones, is dropped.
    /// </summary>
    private static readonly HashSet<string> ForwardedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Accept",
        "Accept-Encoding",
        "Range",
        "If-None-Match",
        "If-Modified-Since",
        "User-Agent"
    };
    private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization",
        "Cookie",
        "Cookie2",
        "Proxy-Authorization",
        "x-api-key",
        "X-Installation"
    };

    /// <summary>
    /// 创建时绑定下载源。
    /// Official 走官方优先并以镜像兜底；Mirror 对镜像支持的官方源改为"镜像优先、官方兜底"。
    /// </summary>
    public MirrorHttpHandler(DownloadSource source) : base(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        ConnectTimeout = TimeSpan.FromSeconds(12),
        MaxConnectionsPerServer = 16
    })
    {
        _source = source;
    }

    private readonly DownloadSource _source;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var rawRequestUri = request.RequestUri;
        // The NeoForge version API is handled before the general path. The official endpoint is
        // tried once with a bare GET. A non-success status, or a transport error or timeout not
        // caused by the caller's token, falls through to the mirror list, while caller
        // cancellation still propagates.
        if (rawRequestUri is not null && request.Method == HttpMethod.Get && request.Content is null
            && rawRequestUri.Host.Equals("maven.neoforged.net", StringComparison.OrdinalIgnoreCase)
            && rawRequestUri.AbsolutePath.Equals(NeoForgeVersionApiPath, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var officialResponse = await base.SendAsync(new HttpRequestMessage(
                    HttpMethod.Get,
                    rawRequestUri), cancellationToken).ConfigureAwait(false);
                if (officialResponse.IsSuccessStatusCode)
                {
                    return officialResponse;
                }

                // Disposed before falling back so the failed response's connection is released.
                officialResponse.Dispose();
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
                && !cancellationToken.IsCancellationRequested)
            {
                // 官方接口不可用时，落到 BMCLAPI 的 NeoForge 版本列表。
            }

            return await NeoForgeVersionsFromMirrorAsync(cancellationToken).ConfigureAwait(false);
        }

        // Requests with a body, with no URI, or already marked as handled go straight to the inner
        // handler unchanged.
        var originalUri = request.RequestUri;
        if (originalUri is null || request.Content is not null
            || request.Options.TryGetValue(HandledKey, out var handled) && handled)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        var mirroredUri = Mirror(originalUri);
        // Hosts with no mirror mapping get a single plain attempt.
        if (mirroredUri is null)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        var uris = _source == DownloadSource.Mirror
            ? new[] { mirroredUri, originalUri }
            : new[] { originalUri, mirroredUri };
        Exception? last = null;
        // Each attempt is a new message built only from method, URI and filtered headers, so the
        // caller's request object is not sent here. A retryable status or a transport error
        // records the failure and moves on to the next source. When both sources fail, the last
        // recorded error is thrown.
        foreach (var uri in uris)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var attempt = new HttpRequestMessage(request.Method, uri);
            // 标记该请求已由本 handler 展开，避免二次镜像改写。
            attempt.Options.Set(HandledKey, true);
            CopyForwardedHeaders(request, attempt);
            try
            {
                var response = await base.SendAsync(attempt, cancellationToken);
                if (IsRetryable(response.StatusCode))
                {
                    response.Dispose();
                    last = new HttpRequestException($"下载源返回 HTTP {(int)response.StatusCode}。");
                    continue;
                }

                return response;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Caller cancellation rethrows at once rather than trying the next source; a
                // timeout while the token is still live counts as a failed source.
                if (cancellationToken.IsCancellationRequested) throw;
                last = ex;
            }
        }

        throw last ?? new HttpRequestException("所有下载源均不可用。");
    }

    private static void CopyForwardedHeaders(HttpRequestMessage source, HttpRequestMessage target)
    {
        foreach (var header in source.Headers)
        {
            if (!SensitiveHeaders.Contains(header.Key) && ForwardedHeaders.Contains(header.Key))
            {
                target.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
    }

    /// <summary>
    /// Only missing files, rate limiting and server errors trigger fallback; a 403 or 304, for
    /// example, is returned to the caller as received.
    /// </summary>
    private static bool IsRetryable(HttpStatusCode status) =>
        status is HttpStatusCode.NotFound or HttpStatusCode.TooManyRequests
        || (int)status >= 500;

    private async Task<HttpResponseMessage> NeoForgeVersionsFromMirrorAsync(
        CancellationToken cancellationToken)
    {
        // Extracts the text of every version element with a regex, so metadata listing versions
        // 1.0 and 1.1 yields a 200 response whose JSON body is an object with a versions array
        // holding those two strings. A non-success status, or a document with no versions, throws
        // HttpRequestException.
        using var metadata = await base.SendAsync(new HttpRequestMessage(
            HttpMethod.Get,
            $"{MirrorRoot}/maven/net/neoforged/neoforge/maven-metadata.xml"),
            cancellationToken).ConfigureAwait(false);
        if (!metadata.IsSuccessStatusCode)
            throw new HttpRequestException($"NeoForge 版本列表获取失败（HTTP {(int)metadata.StatusCode}）。");

        var xml = await metadata.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var versions = Regex.Matches(xml, @"<version>([^<]+)</version>")
            .Select(match => match.Groups[1].Value.Trim())
            .Where(version => version.Length > 0)
            .ToArray();
        if (versions.Length == 0)
            throw new HttpRequestException("NeoForge 版本列表为空。");

        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { versions }),
                Encoding.UTF8,
                "application/json")
        };
    }

    /// <summary>
    /// Maps a supported host to a mirror path that keeps the original path and query. A
    /// libraries.minecraft.net path /a/b.jar becomes the mirror root plus /libraries/a/b.jar, and a
    /// maven.neoforged.net path /releases/net/x.pom drops /releases to become the root plus
    /// /maven/net/x.pom. Host matching is case-insensitive. Unknown hosts, and NeoForge paths
    /// outside /releases/, yield null.
    /// </summary>
    internal static Uri? Mirror(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        var path = uri.PathAndQuery;
        var mirrored = host switch
        {
            "launchermeta.mojang.com" or "piston-meta.mojang.com" or "piston-data.mojang.com" or "launcher.mojang.com" => MirrorRoot + path,
            "libraries.minecraft.net" => MirrorRoot + "/libraries" + path,
            "resources.download.minecraft.net" => MirrorRoot + "/assets" + path,
            "files.minecraftforge.net" or "maven.minecraftforge.net" or "maven.fabricmc.net" => MirrorRoot + "/maven" + path,
            "maven.neoforged.net" when path.StartsWith("/releases/", StringComparison.Ordinal) => MirrorRoot + "/maven" + path["/releases".Length..],
            "meta.fabricmc.net" => MirrorRoot + "/fabric-meta" + path,
            "authlib-injector.yushi.moe" => MirrorRoot + "/mirrors/authlib-injector" + path,
            _ => ""
        };
        return mirrored.Length > 0 && !mirrored.StartsWith(MirrorRoot, StringComparison.OrdinalIgnoreCase)
            ? null
            : mirrored.Length > 0 ? new Uri(mirrored) : null;
    }
}
