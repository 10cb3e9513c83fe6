namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>What a status run found: each project's state, the counts per kind, and the notes on skipped or failed sources.</summary>
public sealed class StatusReport
{
    public List<ProjectStatus> Projects { get; init; } = [];
    /// <summary>Whether the feed answered for every package, so stale and unpublished flags were worked out.</summary>
    public bool FeedChecked { get; init; }
    public List<string> Notes { get; init; } = [];
    /// <summary>Repositories where <c>git fetch origin --tags</c> failed.</summary>
    public List<string> FetchFailed { get; init; } = [];
    /// <summary>Packages that need a release or an update, by package id: where a release chain starts.</summary>
    public List<string> SuggestFrom { get; init; } = [];
    public StatusCounts Packages { get; init; } = new(0, 0, 0, 0);
    public StatusCounts Apps { get; init; } = new(0, 0, 0, 0);

    /// <summary>One line with the counts of each state for packages and for apps, excluded projects left out.</summary>
    public string SummaryLine() => "Packages: " + Packages.Text() + ". Apps: " + Apps.Text() + ".";
}

/// <summary>How many projects of one kind are in each state.</summary>
public sealed record StatusCounts(int Release, int Update, int Cascade, int Ok)
{
    internal string Text() => $"{Release} release, {Update} update, {Cascade} cascade, {Ok} ok";
}

/// <summary>Choices for one status run.</summary>
public sealed class StatusRunOptions
{
    /// <summary>Run <c>git fetch origin --tags</c> in each repository first, so release tags made by the pipelines are seen.</summary>
    public bool Fetch { get; init; }
}
