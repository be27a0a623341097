/*
 * Turns a DrmX-Startup Authorization header into its token, contentId and contentType. The scheme
 * prefix and the parameter names match case-insensitively. Parameters may come in any order, a
 * repeated name keeps its last value, and unknown names are ignored.
 */
using System.Text.RegularExpressions;

namespace DrmX.WebIntegration.AspNetCore;

internal sealed record DrmXStartupAuthorization(string Token, string ContentId, string ContentType)
{
    private const string Scheme = "DrmX-Startup ";

    // Reads DrmX-Startup token="…", contentId="…", contentType="…"; null when any is missing or empty.
    public static DrmXStartupAuthorization? Parse(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return null;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only double-quoted values with letter-only names match, so a value can't hold a quote,
        // and a parameter without quotes is skipped.
        foreach (Match parameter in Regex.Matches(authorization[Scheme.Length..], "([A-Za-z]+)\\s*=\\s*\"([^\"]*)\""))
            values[parameter.Groups[1].Value] = parameter.Groups[2].Value;
        return values.GetValueOrDefault("token") is { Length: > 0 } token
            && values.GetValueOrDefault("contentId") is { Length: > 0 } contentId
            && values.GetValueOrDefault("contentType") is { Length: > 0 } contentType
            ? new DrmXStartupAuthorization(token, contentId, contentType)
            : null;
    }
}
