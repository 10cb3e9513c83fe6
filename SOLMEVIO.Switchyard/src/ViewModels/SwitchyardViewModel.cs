using System.Runtime.CompilerServices;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.ViewModels;

public enum BannerLevel
{
    Info,
    Warning,
    Caution,
}

/// <summary>
/// One line across the top of a window telling the user which network calls are
/// about to be made. The view applies <see cref="Level"/> as styling; the text is
/// the same whatever the colour says, so a blind or mono display loses nothing.
/// </summary>
public sealed record StatusBanner(BannerLevel Level, string Text);

/// <summary>The two switches of the comparison dialog.</summary>
public sealed record StatusCheckOptions(bool Offline = false, bool FetchTags = false);

public enum BadgeTone
{
    /// <summary>Nothing to flag, or not part of this workspace.</summary>
    Normal,
    /// <summary>Something to look at, but not a gate on a build.</summary>
    Attention,
    /// <summary>Blocks a build, or could not be completed at all.</summary>
    Bad,
}

/// <summary>Text plus how it should be drawn, for one tab.</summary>
public sealed record TabBadge(string Text, BadgeTone Tone);

/// <summary>
/// Which tab a repository lands on and what it says about it. Rows do not hold
/// UI types; the mapping is computed in one place so the list and the dialogs
/// cannot drift apart.
/// </summary>
public static class TabBadges
{
    /// <summary>
    /// The invariant culture keeps badge numbers free of locale-specific digit grouping.
    /// </summary>
    private static string N(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static IReadOnlyDictionary<string, TabBadge> Compute(ScanResult? scan, StatusReport? status)
    {
        var badges = new Dictionary<string, TabBadge>();

        // Before a scan there are no badges at all, not even zero counts.
        if (scan is null)
        {
            return badges;
        }

        if (status is not null)
        {
            // Excluded projects and projects already Ok are left out of the count of repos
            // needing work.
            int needing = status.Projects.Count(p => p.State != StatusState.Ok && !p.Excluded);
            badges[TabKeys.NeedsUpdate] = new TabBadge(N(needing), needing > 0 ? BadgeTone.Attention : BadgeTone.Normal);
        }

        int versions = scan.Versions.Problems.Count;
        badges[TabKeys.Versions] = new TabBadge(N(versions), versions > 0 ? BadgeTone.Attention : BadgeTone.Normal);

        // Both unused groups add up to one count: packages nothing references, and packages used
        // only by other unused ones.
        int unused = scan.Unused.ReferencedByNothing.Count + scan.Unused.OnlyUsedByUnused.Count;
        badges[TabKeys.Unused] = new TabBadge(N(unused), unused > 0 ? BadgeTone.Attention : BadgeTone.Normal);

        // The API badge appears only when coverage has a value, and it turns to Attention below
        // 50%. For example, 0.49 is flagged and 0.5 is not.
        if (scan.Api.Totals.Coverage is { } coverage)
        {
            badges[TabKeys.Api] = new TabBadge(
                scan.Api.Totals.CoverageText,
                coverage < 0.5 ? BadgeTone.Attention : BadgeTone.Normal);
        }

        if (scan.Secrets is { } secrets)
        {
            // Any secret finding marks the tab as Bad. The tab is missing entirely when the
            // secrets scan is off.
            badges[TabKeys.Secrets] = new TabBadge(N(secrets.Total), secrets.Total > 0 ? BadgeTone.Bad : BadgeTone.Normal);
        }

        // The order badge appears only when there are cycles, and it is always Bad.
        if (scan.BuildOrder.Cycles.Count > 0)
        {
            badges[TabKeys.BuildOrder] = new TabBadge(N(scan.BuildOrder.Cycles.Count), BadgeTone.Bad);
        }

        return badges;
    }
}
