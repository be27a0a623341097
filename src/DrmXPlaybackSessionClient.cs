/*
 * Relays a playback request to the rights service and turns its outcome into an HTTP result. The
 * JSON body merges the site settings from the options with the caller's request fields, and Basic
 * credentials go with it. A success body passes through unparsed. Refusals, timeouts and
 * connection failures become problem results from DrmXPlaybackEndpoint.Error, whose last argument
 * marks the failure as retryable, as the tests check. A cancellation by the caller's own token is
 * not caught and propagates.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace DrmX.WebIntegration.AspNetCore;

internal static class DrmXPlaybackSessionClient
{
    public static async Task<IResult> CreateAsync(
        HttpClient client,
        DrmXPlaybackOptions options,
        WebPlaybackRequest request,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, options.PlatformApi.TrimEnd('/') + "/v1/playback-sessions")
        {
            Content = JsonContent.Create(new
            {
                siteId = options.SiteId,
                applicationId = options.ApplicationId,
                contentId = request.ContentId,
                drmSystem = request.DrmSystem,
                contentType = request.ContentType,
                playbackMode = request.PlaybackMode,
                platformCapabilities = request.PlatformCapabilities,
                licensePolicyTemplate = DrmXPlaybackEndpoint.NormalizedTemplate(options),
                licensePolicy = options.LicensePolicy
            })
        };
        // Standard Basic scheme: the base64 of the UTF-8 text "SiteKey:AccessKey".
        message.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.SiteKey}:{options.AccessKey}")));
        try
        {
            using var response = await client.SendAsync(message, cancellationToken);
            // Any non-success status becomes 502, and it is retryable only for 5xx; 503 gives true
            // and 404 gives false.
            if (!response.IsSuccessStatusCode)
                return DrmXPlaybackEndpoint.Error(
                    502, "DRMX-PLATFORM-2001", "The rights service refused the session", (int)response.StatusCode >= 500);
            return Results.Content(await response.Content.ReadAsStringAsync(cancellationToken), "application/json");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's timeout, not the caller's own cancellation.
            return DrmXPlaybackEndpoint.Error(504, "DRMX-PLATFORM-2003", "The rights service timed out", true);
        }
        catch (HttpRequestException)
        {
            // A failed connection also becomes 502, always marked retryable.
            return DrmXPlaybackEndpoint.Error(502, "DRMX-PLATFORM-2002", "The rights service is unreachable", true);
        }
    }
}
