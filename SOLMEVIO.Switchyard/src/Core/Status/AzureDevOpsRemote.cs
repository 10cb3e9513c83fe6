using System;
using System.Text.RegularExpressions;

namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>
/// The organization / team project / repository of a dev.azure.com remote.
/// </summary>
/// <remarks>
/// Accepts <c>https://dev.azure.com/{org}/{project}/_git/{repo}</c>, with or
/// without a user-info segment and a trailing slash.
/// </remarks>
public sealed record AzureDevOpsRemote(string Organization, string Project, string Repository)
{
    /// <summary>
    /// User-info is optional, and the repo segment stops before a query, fragment or whitespace.
    /// </summary>
    private static readonly Regex Shape = new(
        @"^https://(?:[^@/\s]+@)?dev\.azure\.com/(?<org>[^/]+)/(?<proj>[^/]+)/_git/(?<repo>[^/\s?#]+)/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static AzureDevOpsRemote? Parse(string? url)
    {
        // Null, empty or whitespace input returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(url)) return null;

        var m = Shape.Match(url.Trim());
        if (!m.Success) return null;

        // Segments are percent-decoded, so "My%20Repo" yields "My Repo".
        static string Unescape(string s) => Uri.UnescapeDataString(s);
        return new AzureDevOpsRemote(Unescape(m.Groups["org"].Value), Unescape(m.Groups["proj"].Value), Unescape(m.Groups["repo"].Value));
    }

    /// <summary>Whether <paramref name="url"/> is an https dev.azure.com URL at all.</summary>
    public static bool IsAzureDevOpsUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, "dev.azure.com", StringComparison.OrdinalIgnoreCase);
}
