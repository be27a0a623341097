/*
 * Exposes POST endpoints that issue a playback session only after the request body, the caller's
 * identity and the caller's content entitlement have all been checked. AddDrmXPlayback binds and
 * validates the options at startup and registers the named HTTP client that the handler later
 * uses. Both map methods share MapSession and differ only in whether an authenticate callback is
 * supplied for callers without an ambient signed-in user. Every rejection goes through Error, and
 * only a fully authorized request reaches DrmXPlaybackSessionClient.CreateAsync. The handler
 * resolves IDrmXContentEntitlement from services, and AddDrmXPlayback does not register it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Routing;
using System.Net.Http;
using System.Security.Claims;

namespace DrmX.WebIntegration.AspNetCore;

public sealed class DrmXPlaybackOptions
{
    public string SiteId { get; set; } = string.Empty;
    public string SiteKey { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string PlatformApi { get; set; } = "https://api6.drm-x.com";
    public string ApplicationId { get; set; } = "customer-aspnet-web";
    /// <summary>
    /// At most one of LicensePolicyTemplate and LicensePolicy may be set, and a template must be
    /// one of four names after trimming and lowercasing.
    /// </summary>
    public string? LicensePolicyTemplate { get; set; }
    /// <summary>
    /// Serialized to JSON, this policy must fit in 16 * 1024 = 16384 UTF-8 bytes or startup
    /// validation fails.
    /// </summary>
    public object? LicensePolicy { get; set; }
}

/// <summary>
/// Omitted ContentType and PlaybackMode fall back to "vod" and "streaming". The handler never
/// inspects PlatformCapabilities; it passes the value on with the request.
/// </summary>
public sealed record WebPlaybackRequest(
    string ContentId,
    string DrmSystem,
    JsonElement PlatformCapabilities,
    string ContentType = "vod",
    string PlaybackMode = "streaming");

public interface IDrmXContentEntitlement
{
    /// <summary>
    /// A false result makes either endpoint answer 403 DRMX-AUTH-1002.
    /// </summary>
    Task<bool> CanPlayAsync(
        ClaimsPrincipal user,
        string contentId,
        string contentType,
        CancellationToken cancellationToken);
}

public static class DrmXPlaybackEndpoint
{
    public static IServiceCollection AddDrmXPlayback(
        this IServiceCollection services,
        Action<DrmXPlaybackOptions> configure)
    {
        // ValidateOnStart makes a bad configuration fail when the host starts instead of on the
        // first playback request.
        services.AddOptions<DrmXPlaybackOptions>()
            .Configure(configure)
            .Validate(
                IsValidConfiguration,
                "Complete SiteId, SiteKey and AccessKey. Set at most one policy template or custom policy.")
            .ValidateOnStart();
        // Redirects are not followed, so a redirect from the platform comes back to the session
        // client as a response. Calls are cut off after 10 seconds.
        services.AddHttpClient("drmx-playback", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(10);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        return services;
    }

    public static RouteHandlerBuilder MapDrmXPlaybackSession(
        this IEndpointRouteBuilder endpoints,
        string pattern = "/api/drmx/playback-session")
    {
        return MapSession(endpoints, pattern, null);
    }

    public static RouteHandlerBuilder MapDrmXAppPlaybackSession(
        this IEndpointRouteBuilder endpoints,
        Func<string, CancellationToken, Task<ClaimsPrincipal?>> authenticate,
        string pattern = "/api/drmx/app/playback-session")
    {
        // A null callback would make MapSession build the web-only endpoint, so it is rejected
        // here when the route is mapped.
        ArgumentNullException.ThrowIfNull(authenticate);
        return MapSession(endpoints, pattern, authenticate);
    }

    private static RouteHandlerBuilder MapSession(
        IEndpointRouteBuilder endpoints,
        string pattern,
        Func<string, CancellationToken, Task<ClaimsPrincipal?>>? authenticate)
    {
        return endpoints.MapPost(pattern, async (
            WebPlaybackRequest request,
            HttpContext context,
            IDrmXContentEntitlement entitlement,
            IHttpClientFactory clients,
            IOptions<DrmXPlaybackOptions> options,
            CancellationToken cancellationToken) =>
        {
            // The allowed-value checks are exact and case-sensitive, so "Widevine" or "VOD" is
            // rejected. Separate codes tell identifier and system errors apart from type and mode
            // errors.
            if (string.IsNullOrWhiteSpace(request.ContentId) ||
                !new[] { "widevine", "fairplay", "playready" }.Contains(request.DrmSystem))
                return Error(400, "DRMX-WEB-REQUEST-009", "Invalid playback request");
            if (!new[] { "vod", "live" }.Contains(request.ContentType)
                || !new[] { "streaming", "download" }.Contains(request.PlaybackMode))
                return Error(400, "DRMX-WEB-REQUEST-010", "Invalid playback request");
            var user = context.User;
            // A principal with no Identity counts as unauthenticated through the ?? true fallback.
            if (!user.Identity?.IsAuthenticated ?? true)
            {
                if (authenticate is null)
                    return Error(401, "DRMX-AUTH-1001", "Authentication is required");
                // A null result covers a missing or unparseable Authorization header, and both
                // give 401.
                var startup = DrmXStartupAuthorization.Parse(
                    context.Request.Headers.Authorization.FirstOrDefault());
                if (startup is null)
                    return Error(401, "DRMX-AUTH-1001", "Authentication is required");
                // The startup token is bound to one content item and type. A token issued for
                // other content gets 403 before the token is authenticated.
                if (startup.ContentId != request.ContentId ||
                    startup.ContentType != request.ContentType)
                    return Error(403, "DRMX-AUTH-1002", "Playback is not allowed");
                var appUser = await authenticate(startup.Token, cancellationToken);
                if (appUser is null)
                    return Error(401, "DRMX-AUTH-1001", "Authentication is required");
                // From here the app principal replaces context.User, so the entitlement check runs
                // against the identity resolved from the token.
                user = appUser;
                if (!await entitlement.CanPlayAsync(
                    user,
                    request.ContentId,
                    request.ContentType,
                    cancellationToken))
                    return Error(403, "DRMX-AUTH-1002", "Playback is not allowed");
            }
            else if (!await entitlement.CanPlayAsync(
                user,
                request.ContentId,
                request.ContentType,
                cancellationToken))
                return Error(403, "DRMX-AUTH-1002", "Playback is not allowed");

            // Control reaches the session call only after the entitlement check has passed on one
            // of the two branches.
            return await DrmXPlaybackSessionClient.CreateAsync(
                clients.CreateClient("drmx-playback"),
                options.Value,
                request,
                cancellationToken);
        });
    }

    private static bool IsValidConfiguration(DrmXPlaybackOptions options)
    {
        var template = NormalizedTemplate(options);
        // Matching happens on the normalized value, so " Single-HDCP " is accepted as
        // "single-hdcp".
        var templateValid = string.IsNullOrEmpty(template)
            || template is "single-software" or "single-hdcp" or "single-hardware" or "multi-tier-standard";
        var policyExclusive = options.LicensePolicy is null || string.IsNullOrEmpty(template);
        var policySizeValid = options.LicensePolicy is null
            || JsonSerializer.SerializeToUtf8Bytes(options.LicensePolicy).Length <= 16 * 1024;
        // PlatformApi must be an absolute https URI, SiteId must parse as a Guid, and both keys
        // must carry their fixed ordinal, case-sensitive prefixes.
        return Uri.TryCreate(options.PlatformApi, UriKind.Absolute, out var api)
            && api.Scheme == Uri.UriSchemeHttps
            && Guid.TryParse(options.SiteId, out _)
            && options.SiteKey.StartsWith("drmx_", StringComparison.Ordinal)
            && options.AccessKey.StartsWith("drmx_secret_", StringComparison.Ordinal)
            && templateValid
            && policyExclusive
            && policySizeValid;
    }

    /// <summary>
    /// A null, empty or whitespace-only template is treated as no template.
    /// </summary>
    internal static string? NormalizedTemplate(DrmXPlaybackOptions options) =>
        string.IsNullOrWhiteSpace(options.LicensePolicyTemplate) ? null : options.LicensePolicyTemplate.Trim().ToLowerInvariant();

    /// <summary>
    /// Errors are problem+json with a fresh random traceId on every call, so the traceId does not
    /// link to any server-side trace. Retryable defaults to false; the rights-service call sets it.
    /// </summary>
    internal static IResult Error(int status, string code, string title, bool retryable = false)
    {
        // The status goes both into the body and into the HTTP status code, so clients can read it
        // from either.
        return Results.Json(new
        {
            schemaVersion = 1,
            code,
            title,
            status,
            retryable,
            traceId = Guid.NewGuid().ToString("N")
        }, contentType: "application/problem+json", statusCode: status);
    }
}
