/*
 * Runs an example web app that binds the "DrmX" settings section to the playback options and maps
 * both playback-session routes. The web route relies on the cookie sign-in that /login issues. The
 * app route looks its token up in the "AppTokens" map and yields a user, or null for an unknown
 * token. Entitlement is read from configuration.
 */
using System.Security.Claims;
using DrmX.WebIntegration.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDrmXPlayback(builder.Configuration.GetSection("DrmX").Bind);
builder.Services.AddSingleton<IDrmXContentEntitlement, SettingsEntitlement>();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
// When the section is absent this is an empty map, so every app token resolves to null.
var tokens = builder.Configuration.GetSection("AppTokens").Get<Dictionary<string, string>>() ?? [];
var app = builder.Build();
app.MapPost("/login", (string user, HttpContext context) => context.SignInAsync(User(user))); // the app's own login
app.MapDrmXPlaybackSession();
app.MapDrmXAppPlaybackSession((token, _) => Task.FromResult(tokens.TryGetValue(token, out var user) ? User(user) : null));
app.Run();

static ClaimsPrincipal User(string name) =>
    new(new ClaimsIdentity([new Claim(ClaimTypes.Name, name)], CookieAuthenticationDefaults.AuthenticationScheme));

sealed class SettingsEntitlement(IConfiguration settings) : IDrmXContentEntitlement
{
    /// <summary>
    /// A user with no name reads the section "Entitlements:", and a missing list gives null, which
    /// "== true" turns into false; with Entitlements:alice = ["movie"], alice may play "movie".
    /// </summary>
    public Task<bool> CanPlayAsync(ClaimsPrincipal user, string contentId, string contentType, CancellationToken _) =>
        Task.FromResult(settings.GetSection($"Entitlements:{user.Identity?.Name}").Get<string[]>()?.Contains(contentId) == true);
}
