// Stand-in for the DRM rights service at PlatformApi, which can't be had here: it opens a session
// computed from each request it gets, as DrmXPlaybackSessionClient sends it.
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.MapPost("/v1/playback-sessions", (HttpRequest request, JsonObject body) =>
{
    if (request.Headers.Authorization.FirstOrDefault()?.StartsWith("Basic ") != true)
        return Results.Unauthorized();
    var (contentId, drmSystem) = (body["contentId"]?.ToString(), body["drmSystem"]?.ToString());
    if (string.IsNullOrEmpty(contentId) || string.IsNullOrEmpty(drmSystem))
        return Results.BadRequest();
    var sessionId = Guid.NewGuid().ToString("N");
    return Results.Json(new
    {
        sessionId,
        contentId,
        drmSystem,
        licenseUrl = $"https://{request.Host}/v1/licenses/{drmSystem}/{sessionId}",
        policy = body["licensePolicyTemplate"] ?? body["licensePolicy"],
        expiresAt = DateTimeOffset.UtcNow.AddHours(1)
    });
});
app.Run("https://localhost:7443");
