using SOLMEVIO.Switchyard.Core.Analysis;

namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>Which feed URLs may receive the token.</summary>
public static class FeedUrlPolicy
{
    /// <summary>
    /// Null when the token may be sent to <paramref name="url"/> (an https address with no user name, password or
    /// token in it) or when no URL is set; otherwise the reason it may not.
    /// </summary>
    public static string? Check(string? url)
    {
        if (url?.Trim() is not { Length: > 0 } trimmed) return null;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var u))
            return $"The feed URL '{trimmed}' is not an absolute address of a NuGet v3 service index.";
        if (u.Scheme != Uri.UriSchemeHttps)
            return "The feed URL must be https, so that the token is never sent unencrypted.";
        if (!string.IsNullOrEmpty(u.UserInfo))
            return "The feed URL must not contain a user name, password or token; the token is stored separately.";
        return null;
    }
}

/// <summary>Rules for comparing a pinned version with the versions on the feed.</summary>
public static class FeedVersions
{
    /// <summary>A fixed version such as 1.2.3: not a wildcard, a range or empty.</summary>
    public static bool IsComparablePin(string? pin) => ParsedVersion.Parse(pin) != null;

    /// <summary>
    /// The highest version in <paramref name="versions"/> that <paramref name="pin"/> can be compared with: of the
    /// same numbering (date-style or not), and a release unless the pin is a pre-release itself. The pin itself when
    /// there is none.
    /// </summary>
    public static string Latest(string pin, IReadOnlyList<string> versions)
    {
        var own = ParsedVersion.Parse(pin);
        if (own == null) return pin;
        var latest = pin;
        foreach (var v in versions)
            if (ParsedVersion.Parse(v) is { } p && p.IsDateStyle == own.IsDateStyle && (p.PreRelease == null || own.PreRelease != null)
                && VersionUtil.Compare(v, latest) > 0)
                latest = v;
        return latest;
    }

    /// <summary>Whether the feed holds <paramref name="version"/>, compared by precedence (1.2 is 1.2.0).</summary>
    public static bool IsPublished(string version, IReadOnlyList<string> versions)
        => versions.Any(v => VersionUtil.Compare(v, version) == 0);
}
