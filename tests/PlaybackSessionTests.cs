/*
 * Integration tests that start a fresh test-server app for each request. The test object serves as
 * both the outbound handler and the entitlement. It records each outgoing call in sent and fakes
 * the service's reply from platformStatus. The tests cover the exact relayed request and response,
 * startup failure on bad options, refusals that never make an outbound call, and how service
 * failures are mapped.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using DrmX.WebIntegration.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

// The test stands for the network under the "drmx-playback" client and for the app's entitlement.
public sealed class PlaybackSessionTests : HttpMessageHandler, IDrmXContentEntitlement
{
    private const string Web = "/api/drmx/playback-session", App = "/api/drmx/app/playback-session";
    /// <summary>
    /// The parameters come in a different order than Parse reads them, and callers append the
    /// quoted token.
    /// </summary>
    private const string Header = "DrmX-Startup contentId=\"movie\", contentType=\"vod\", token=";
    /// <summary>
    /// Any other value is cast straight to the HTTP status that is returned.
    /// </summary>
    private int platformStatus = 200; // 0: the connection fails, 1: no answer
    private string? sent;

    public Task<bool> CanPlayAsync(ClaimsPrincipal user, string contentId, string contentType, CancellationToken _) =>
        Task.FromResult(user.Identity?.Name == "alice" && contentId == "movie");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The request is captured before any failure is simulated, so even a failing call shows
        // what was sent.
        sent = $"{request.RequestUri} {request.Headers.Authorization} {await request.Content!.ReadAsStringAsync(token)}";
        if (platformStatus == 0) throw new HttpRequestException();
        // A delay of -1 waits until the token cancels; the client's one-second timeout then fires,
        // which the client code maps to 504.
        await Task.Delay(platformStatus == 1 ? -1 : 0, token);
        return new((HttpStatusCode)platformStatus) { Content = new StringContent("{\"sessionId\":1}") };
    }

    private static ClaimsPrincipal User(string name) => new(new ClaimsIdentity([new Claim(ClaimTypes.Name, name)], "test"));

    /// <summary>
    /// Start sets a valid baseline first, and change runs afterwards so a test can override any
    /// single setting.
    /// </summary>
    private async Task<HttpClient> Start(Action<DrmXPlaybackOptions>? change = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSingleton<IDrmXContentEntitlement>(this).AddDrmXPlayback(options =>
        {
            (options.SiteId, options.SiteKey, options.AccessKey) = (Guid.Empty.ToString(), "drmx_site", "drmx_secret_key");
            (options.PlatformApi, options.LicensePolicyTemplate) = ("https://rights.test/", " Single-HDCP ");
            change?.Invoke(options);
        });
        builder.Services.AddHttpClient("drmx-playback", client => client.Timeout = TimeSpan.FromSeconds(1))
            .ConfigurePrimaryHttpMessageHandler(() => this);
        var app = builder.Build();
        // The app's own sign-in.
        app.Use((context, next) =>
        {
            // A missing header leaves the user anonymous, which the routes refuse with 401.
            if (context.Request.Headers.TryGetValue("X-User", out var name)) context.User = User(name!);
            return next();
        });
        app.MapDrmXPlaybackSession();
        // Only the tokens "alice" and "bob" resolve, so "eve" yields null and a 401.
        app.MapDrmXAppPlaybackSession((token, _) => Task.FromResult(token is "alice" or "bob" ? User(token) : null));
        await app.StartAsync();
        return app.GetTestClient();
    }

    // who: the web route's signed-in user, the app route's Authorization header.
    private async Task<string> Post(string path, string? who, string kind = "widevine vod")
    {
        // "widevine vod" splits into drmSystem "widevine" and contentType "vod".
        var (drmSystem, contentType) = (kind.Split(' ')[0], kind.Split(' ')[1]);
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(new { contentId = "movie", drmSystem, contentType, platformCapabilities = new { hdcp = 2 } })
        };
        // TryAddWithoutValidation lets the custom DrmX-Startup value through unchecked.
        if (who is not null) request.Headers.TryAddWithoutValidation(path == Web ? "X-User" : "Authorization", who);
        var response = await (await Start()).SendAsync(request);
        return $"{(int)response.StatusCode} {response.Content.Headers.ContentType?.MediaType} {await response.Content.ReadAsStringAsync()}";
    }

    [Theory]
    [InlineData(Web, "alice")]
    [InlineData(App, Header + "\"alice\"")]
    public async Task Entitled_user_gets_the_rights_service_session(string path, string who)
    {
        Assert.Equal("200 application/json {\"sessionId\":1}", await Post(path, who));
        // The template " Single-HDCP " arrives trimmed and lowercased, while applicationId and
        // playbackMode, which the test never sets, come from defaults.
        Assert.Equal($"https://rights.test/v1/playback-sessions Basic ZHJteF9zaXRlOmRybXhfc2VjcmV0X2tleQ== {{\"siteId\":\"{Guid.Empty}\","
            + "\"applicationId\":\"customer-aspnet-web\",\"contentId\":\"movie\",\"drmSystem\":\"widevine\",\"contentType\":\"vod\","
            + "\"playbackMode\":\"streaming\",\"platformCapabilities\":{\"hdcp\":2},\"licensePolicyTemplate\":\"single-hdcp\",\"licensePolicy\":null}", sent);
    }

    [Theory]
    [InlineData("SiteKey", "DRMX_site", 0)]
    [InlineData("PlatformApi", "http://rights.test", 0)]
    [InlineData("SiteId", "site", 0)]
    [InlineData("LicensePolicyTemplate", "single-best", 0)]
    [InlineData("LicensePolicyTemplate", "single-hdcp", 1)]
    [InlineData("LicensePolicyTemplate", null, 16383)]
    public async Task Bad_settings_stop_the_start(string name, string? value, int policyLength)
    {
        // Each row breaks one setting, and a nonzero policyLength also sets LicensePolicy to that
        // many characters; every row must fail while the app starts.
        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => Start(options =>
        {
            typeof(DrmXPlaybackOptions).GetProperty(name)!.SetValue(options, value);
            options.LicensePolicy = policyLength == 0 ? null : new string('x', policyLength);
        }));
        Assert.Contains("Complete SiteId, SiteKey and AccessKey", error.Message);
    }

    [Theory]
    [InlineData(Web, "alice", "Widevine vod", 400, "009")]
    [InlineData(Web, "alice", "widevine VOD", 400, "010")]
    [InlineData(Web, null, "widevine vod", 401, "1001")]
    [InlineData(App, null, "widevine vod", 401, "1001")]
    [InlineData(App, "DrmX-Startup token=\"alice\", contentId=\"movie\"", "widevine vod", 401, "1001")]
    [InlineData(App, Header + "\"eve\"", "widevine vod", 401, "1001")]
    [InlineData(App, Header + "\"alice\"", "widevine live", 403, "1002")]
    [InlineData(App, Header + "\"bob\"", "widevine vod", 403, "1002")]
    [InlineData(Web, "bob", "widevine vod", 403, "1002")]
    public async Task Refusals_never_reach_the_rights_service(
        string path, string? who, string kind, int status, string code)
    {
        // The 400 rows show that uppercase letters in drmSystem or contentType are refused, and
        // bob fails entitlement because only alice may play.
        var response = await Post(path, who, kind);
        Assert.StartsWith($"{status} application/problem+json ", response);
        Assert.Contains($"-{code}\",", response);
        Assert.Contains("\"retryable\":false", response);
        // sent staying null proves that no call reached the handler.
        Assert.Null(sent);
    }

    [Theory]
    [InlineData(503, 502, "true")]
    [InlineData(404, 502, "false")]
    [InlineData(0, 502, "true")]
    [InlineData(1, 504, "true")]
    public async Task Rights_service_failures_are_problems(int answer, int status, string retryable)
    {
        // 503 and 404 come back as 502, retryable only for the 5xx; 0 throws a connection error
        // (502, retryable) and 1 hangs until the timeout (504).
        platformStatus = answer;
        var response = await Post(Web, "alice");
        Assert.StartsWith($"{status} application/problem+json ", response);
        Assert.Contains($"\"retryable\":{retryable}", response);
        Assert.DoesNotContain("sessionId", response);
    }
}
