using System.Collections.Concurrent;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>One pinned package version that the feed has a newer version of.</summary>
public sealed record StaleReference(string PackageId, string Pin, string Latest);

/// <summary>What needs doing for one project, with enough context to act on it.</summary>
public sealed class ProjectStatus
{
    public string NodeId { get; init; } = "";
    public string Name { get; init; } = "";
    public NodeKind Kind { get; init; }
    /// <summary>Repository folder name, or "." for a loose project.</summary>
    public string Repo { get; init; } = "";
    /// <summary>Branch the repo is on, when it could be read.</summary>
    public string? Branch { get; init; }

    public StatusState State { get; set; }

    /// <summary>Pinned references to packages that the feed has a newer version of.</summary>
    public List<StaleReference> StaleRefs { get; init; } = [];
    /// <summary>Upstream projects that are themselves waiting on a release.</summary>
    public List<string> WaitingOn { get; set; } = [];

    /// <summary>Files with uncommitted changes on disk (staged or not). Null when unknown.</summary>
    public int? Uncommitted { get; init; }
    /// <summary>Commits on the branch the remote branch does not have yet. Null when unknown.</summary>
    public int? Unpushed { get; init; }
    /// <summary>Commits since the last release. Null when no releasing build or release tag was found.</summary>
    public int? Since { get; init; }
    /// <summary>What <see cref="Since"/> is measured from: "build 20260412.3" or "tag v1.2.3".</summary>
    public string? SinceRef { get; init; }

    /// <summary>For a package with a valid version of its own: is that version missing from the feed?</summary>
    public bool Unpublished { get; init; }

    public bool Excluded { get; set; }
    public List<string> Notes { get; init; } = [];

    /// <summary>One line naming what is outstanding, ready to show in a record or a log.</summary>
    public string Why
    {
        get
        {
            var parts = new List<string>();
            foreach (var r in StaleRefs) parts.Add($"{r.PackageId} {r.Pin} -> {r.Latest}");
            if (Unpublished) parts.Add("version not on the feed yet");
            if (Uncommitted is > 0) parts.Add($"{Uncommitted} uncommitted file(s)");
            if (Unpushed is > 0) parts.Add($"{Unpushed} unpushed commit(s)");
            if (Since is > 0) parts.Add($"{Since} commit(s) since {SinceRef}");
            if (WaitingOn.Count > 0) parts.Add("waiting on " + string.Join(", ", WaitingOn));
            // The parts are in a fixed order: stale pins, then unpublished, local work, commits
            // since release and waiting.
            return string.Join("; ", parts);
        }
    }
}

/// <summary>
/// Reports what each project needs, from three sources: its own git repo, the package feed, and Azure
/// DevOps. Every source is optional except git, and a failure in one is noted rather than fatal, so a
/// dead feed or a missing organization still leaves a usable local report.
/// </summary>
public sealed class StatusChecker : IDisposable
{
    private const int FeedParallelism = 8;

    private readonly WorkspaceSettings _settings;
    private readonly IGitInspector _git;
    private readonly IPackageFeed? _feed;
    private readonly IBuildStatusProvider? _builds;
    private readonly Secret? _token;
    private readonly Action<string>? _log;
    /// <summary>A note to carry on every report this checker produces (a skipped source, when there is one).</summary>
    private readonly string? _skipNote;
    /// <summary>A client this checker created and must dispose; null when the caller supplied one.</summary>
    private readonly IDisposable? _owned;

    public StatusChecker(WorkspaceSettings settings, IGitInspector git, IPackageFeed? feed, IBuildStatusProvider? builds,
        Secret? token = null, Action<string>? log = null, string? skipNote = null, IDisposable? owned = null)
    {
        _settings = settings;
        _git = git;
        _feed = feed;
        _builds = builds;
        _token = token;
        _log = log;
        _skipNote = skipNote;
        _owned = owned;
    }

    /// <summary>
    /// Only a client this checker created is disposed; injected feeds and providers are left to
    /// their owner.
    /// </summary>
    public void Dispose() => _owned?.Dispose();

    /// <summary>
    /// Wires a checker from a workspace file: feed and builds when <paramref name="offline"/> is false and
    /// the configuration for each exists, git always.
    /// </summary>
    public static StatusChecker Create(WorkspaceSettings settings, Secret? token, bool offline, IGitInspector? git = null,
        HttpMessageHandler? handler = null, Action<string>? log = null)
    {
        git ??= new GitCliInspector();
        if (offline)
            return new StatusChecker(settings, git, null, null, token, log,
                "offline: feed/build checks skipped; only the local git state is shown.");
        if (token == null)
            return new StatusChecker(settings, git, null, null, null, log,
                "feed/build checks skipped: no credentials (set AZDO_PAT or run 'switchyard-cli auth set'); "
                + "only the local git state is shown.");

        // git can legitimately be our only source, so the token being absent is a user situation rather than a
        // programming error, and is reported as a note above.
        var http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
        // Each request carries its own timeout; a global one would put a ceiling on downloading a whole
        // package, which this code does not control the size of.
        http.Timeout = Timeout.InfiniteTimeSpan;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Switchyard/1");

        IPackageFeed? feed = null; string? note = null;
        // A non-null result is the reason the URL is refused; the token is then never sent to that
        // feed.
        var feedUrlRefusal = FeedUrlPolicy.Check(settings.FeedUrl);
        if (string.IsNullOrWhiteSpace(settings.FeedUrl))
            note = "feed checks skipped: no feed URL configured (feedUrl in the workspace file or --feed); "
                + "published versions were not checked.";
        else if (feedUrlRefusal != null)
            note = "feed checks skipped, the token was not sent: " + feedUrlRefusal;
        else
            feed = new NuGetV3Feed(http, new Uri(settings.FeedUrl.Trim()), token);

        var azure = settings.AzureDevOps ?? new AzureDevOpsSettings();
        IBuildStatusProvider? builds = null;
        // This note is appended to any feed note, so both skipped sources are reported on one
        // line.
        if (string.IsNullOrWhiteSpace(azure.Organization))
            note = (note == null ? "" : note + " ")
                + "build checks skipped: no Azure DevOps organization configured (azureDevOps.organization "
                + "in the workspace file or --org); the token was not sent to Azure DevOps.";
        else
            builds = new AzureDevOpsBuildProvider(http, azure, token);

        // The client is passed as owned, so disposing the checker disposes it.
        return new StatusChecker(settings, git, feed, builds, token, log, note, http);
    }

    // ---------------------------------------------------------------- run

    public async Task<StatusReport> RunAsync(DependencyGraph graph, StatusRunOptions? options = null,
        CancellationToken ct = default)
    {
        options ??= new StatusRunOptions();
        var notes = new List<string>();
        if (_skipNote != null) notes.Add(_skipNote);

        // -------- the feed: versions of every package in the graph, fetched once each.
        // Parallel, because a workspace holds tens of packages and the feed is a remote service; eight
        // at a time is enough to hide the latency without looking like abuse.
        var versions = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var feedChecked = false;
        if (_feed != null)
        {
            try
            {
                await _feed.ConnectAsync(ct);
                // This is set only after a successful connect; everything feed-based below is
                // gated on it.
                feedChecked = true;
            }
            catch (PackageFeedException e)
            {
                notes.Add($"The feed could not be reached ({Scrub(e.Message)}), so published versions were not checked.");
            }
        }
        if (feedChecked)
        {
            var ids = graph.Nodes.Where(n => n.PackageId != null).Select(n => n.PackageId!)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var found = new ConcurrentDictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            // A failure here is the feed's word, and the about-to-be-cancelled tasks carry an
            // OperationCanceledException that would otherwise win the race to be the first one seen.
            PackageFeedException? feedError = null;
            // This is a linked source, so a feed failure can stop the remaining lookups without
            // touching the caller's token, and caller cancellation still reaches every lookup.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                await Parallel.ForEachAsync(ids, new ParallelOptions
                {
                    MaxDegreeOfParallelism = FeedParallelism, CancellationToken = stop.Token
                }, async (id, token) =>
                {
                    try { found[id] = await _feed.GetVersionsAsync(id, token); }
                    catch (PackageFeedException e)
                    {
                        // Only the first failure is kept for the note. Cancelling makes the
                        // remaining ids skip rather than each fail on its own.
                        feedError ??= e;
                        stop.Cancel();
                    }
                });
            }
            catch (OperationCanceledException) when (feedError != null && !ct.IsCancellationRequested)
            {
                // Cancelled by a feed failure, not by the caller; the failure is reported below.
            }
            if (feedError != null)
            {
                // A partial version list is discarded entirely, so stale references and
                // unpublished flags are never computed from half the feed.
                feedChecked = false;
                notes.Add($"The feed failed while reading versions ({Scrub(feedError.Message)}), "
                    + "so published versions were not checked.");
            }
            else
            {
                // The versions are copied only when every lookup succeeded. An id the feed
                // returned nothing for stays absent and is read as an empty list later.
                foreach (var kv in found) versions[kv.Key] = kv.Value;
            }
        }

        // -------- git, one repository folder at a time: several projects routinely share a folder and there is
        // no point asking twice.
        var repos = new Dictionary<string, RepoInfo>(StringComparer.OrdinalIgnoreCase);
        var fetchFailed = new List<string>();
        var buildFailures = new List<string>();
        string? firstBuildError = null;
        foreach (var node in graph.Nodes)
        {
            var (dir, name, _) = Locate(node);
            // The first node met in a folder decides its RepoInfo. Later nodes sharing the folder
            // reuse it, including its name and build.
            if (repos.ContainsKey(dir)) continue;

            var r = new RepoInfo { Dir = dir, Name = name, Git = _git.IsRepository(dir) };
            repos[dir] = r;
            if (!r.Git) continue;
            r.Branch = _git.CurrentBranch(dir);
            // A repo whose branch cannot be read is treated as non-git, but it is marked so its
            // note differs from a plain folder.
            if (r.Branch == null) { r.Git = false; r.Unreadable = true; continue; }

            if (options.Fetch)
            {
                var f = _git.FetchTags(dir, _token);
                if (!f.Ok)
                {
                    fetchFailed.Add(name);
                    _log?.Invoke($"git fetch --tags failed for {name}: {Scrub(f.Error)}");
                }
            }
            // Unpushed commits are counted only when a remote branch exists. Otherwise Unpushed
            // stays null (unknown) rather than 0.
            r.HasRemote = _git.HasRemoteBranch(dir, r.Branch);

            if (_builds != null)
            {
                try
                {
                    r.Build = await _builds.GetLastSuccessfulBuildAsync(
                        new BuildTarget(name, _git.RemoteUrl(dir)),
                        string.IsNullOrWhiteSpace(_settings.Branch) ? r.Branch : _settings.Branch.Trim(), ct);
                }
                catch (BuildStatusException e)
                {
                    buildFailures.Add(name);
                    _log?.Invoke($"build lookup failed for {name}: {Scrub(e.Message)}");
                    // Only the first message is shown in the summary note; every failure is still
                    // logged.
                    firstBuildError ??= Scrub(e.Message);
                }
            }
        }

        // -------- per project
        var results = new Dictionary<string, ProjectStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in graph.Nodes)
        {
            var (dir, _, repoPath) = Locate(node);
            var repo = repos[dir];
            var stale = new List<StaleReference>();

            if (feedChecked)
                foreach (var d in node.Dependencies)
                {
                    // Only fixed pins on package references to nodes in the graph are compared;
                    // floating references follow the feed by themselves.
                    if (d.Via != DependencyVia.Package || d.To == null || d.Floating) continue;
                    if (!FeedVersions.IsComparablePin(d.Pin)) continue;  // wildcard/range pin: its lower bound is not "what it uses"
                    var pkg = graph.TryGet(d.To)?.PackageId;
                    if (pkg == null) continue;
                    // A package the feed has no versions for gets an empty list rather than a
                    // null.
                    var latest = FeedVersions.Latest(d.Pin!, versions.GetValueOrDefault(pkg) ?? []);
                    // For example, pin 1.2.0 with 1.3.0 on the feed compares greater than zero and
                    // is recorded as stale; an equal or older latest is not.
                    if (VersionUtil.Compare(latest, d.Pin) > 0) stale.Add(new StaleReference(pkg, d.Pin!, latest));
                }

            // Null means unknown (no git, no remote, no release reference), which is shown
            // differently from zero.
            int? uncommitted = null, unpushed = null, since = null;
            string? sinceRef = null;
            var notesHere = new List<string>();
            if (repo.Git)
            {
                uncommitted = _git.CountUncommitted(dir, repoPath);
                if (repo.HasRemote) unpushed = _git.CountUnpushed(dir, repo.Branch!, repoPath);

                // Release pipelines tag their release, so a tag named after the package's own version is the
                // most direct answer to "how much has been done since it was released".
                if (node.Kind == NodeKind.Package && !string.IsNullOrEmpty(node.Version)
                    && _git.TagExists(dir, node.Version!))
                {
                    since = _git.CommitsSinceTag(dir, node.Version!, repoPath);
                    if (since != null) sinceRef = "tag " + node.Version;
                }
                // The order is: a tag equal to the package's own version, then the last successful
                // build's commit, then the nearest version tag. The first that yields a count
                // wins.
                if (since == null && repo.Build != null)
                {
                    since = _git.CommitsSinceCommit(dir, repo.Build.Sha, repoPath);
                    if (since != null) sinceRef = "build " + repo.Build.Number;
                    else notesHere.Add("the last successful build's commit is not in the local repo");
                }
                if (since == null && node.Kind == NodeKind.Package)
                {
                    var tag = _git.NearestVersionTag(dir);
                    if (tag != null)
                    {
                        since = _git.CommitsSinceTag(dir, tag, repoPath);
                        if (since != null) sinceRef = "tag " + tag;
                    }
                }
                if (since == null) notesHere.Add("no successful build or release tag found, so changes since the last release are unknown");
            }
            else notesHere.Add(repo.Unreadable ? "git could not read this repository" : "not a git repository");

            // A package whose own valid version is not on the feed yet.
            bool unpublished = false;
            // Unpublished is judged only for a package whose version is well formed, so a broken
            // or missing version is never reported as unpublished.
            if (feedChecked && node.Kind == NodeKind.Package && node.VersionState == VersionState.Ok
                && !string.IsNullOrEmpty(node.Version) && ParsedVersion.Parse(node.Version) != null
                && node.PackageId != null)
            {
                unpublished = !FeedVersions.IsPublished(node.Version!,
                    versions.GetValueOrDefault(node.PackageId) ?? []);
            }

            // Own work outranks stale pins: any count above zero or an unpublished version gives
            // Release; stale pins alone give Update.
            bool ownWork = (uncommitted ?? 0) > 0 || (unpushed ?? 0) > 0 || (since ?? 0) > 0 || unpublished;
            results[node.Id] = new ProjectStatus
            {
                NodeId = node.Id, Name = node.Name, Repo = node.Repo, Kind = node.Kind,
                Branch = repo.Branch,
                State = ownWork ? StatusState.Release : stale.Count > 0 ? StatusState.Update : StatusState.Ok,
                StaleRefs = stale, Uncommitted = uncommitted, Unpushed = unpushed, Since = since, SinceRef = sinceRef,
                Unpublished = unpublished, Notes = notesHere
            };
        }

        // -------- user exclusions, then the propagation that is the whole point of the feature: a project
        // that is fine on its own but references something in Release/Update or Cascade cannot wait.
        string Canonical(ProjectStatus p) => graph.Get(p.NodeId).PackageId ?? p.Name;
        // Entries that normalize to empty are dropped, so a blank exclusion cannot match a node
        // whose repo or package id normalizes to empty.
        var excluded = _settings.ReleaseExclude.Select(DependencyGraph.Normalize).Where(s => s.Length > 0).ToHashSet();
        foreach (var n in graph.Nodes)
        {
            // Matched by node id, name, package id or repo name, so whichever name a maintainer reaches for works.
            if (excluded.Contains(DependencyGraph.Normalize(n.Id)) || excluded.Contains(DependencyGraph.Normalize(n.Name))
                || excluded.Contains(DependencyGraph.Normalize(n.PackageId)) || excluded.Contains(DependencyGraph.Normalize(n.Repo))
                )
                results[n.Id].Excluded = true;
        }
        // A project that is Ok on its own waits on every non-excluded upstream that is not Ok. Repeat until
        // nothing changes, since a project newly set to Cascade can hold one further downstream.
        bool PendingNow(ProjectStatus s) => s.State != StatusState.Ok;
        bool changed;
        do
        {
            changed = false;
            foreach (var node in graph.Nodes)
            {
                var s = results[node.Id];
                // Only Ok projects can become Cascade. Release and Update keep their own state
                // even when upstream is pending.
                if (s.State != StatusState.Ok) continue;
                // An excluded upstream never causes waiting, but an excluded project can itself
                // still become Cascade.
                var waiting = node.Dependencies.Where(d => d.To != null && results.TryGetValue(d.To, out var up)
                    && PendingNow(up) && !up.Excluded).Select(d => d.To!).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                // States only ever move from Ok to Cascade, so each pass either changes a node or
                // ends the loop. The loop runs at most one pass more than there are nodes.
                if (waiting.Count > 0) { s.State = StatusState.Cascade; s.WaitingOn = waiting; changed = true; }
            }
        } while (changed);
        var projects = graph.Nodes.Select(n => results[n.Id]).ToList();

        if (fetchFailed.Count > 0)
            notes.Add($"git fetch failed for {fetchFailed.Count} repo(s) ({string.Join(", ", fetchFailed)}); "
                + "release tags created by the pipelines may be missing.");
        if (buildFailures.Count > 0)
            notes.Add($"build lookup failed for {buildFailures.Count} repo(s) (first error: {firstBuildError}); "
                + "changes since the last release fall back to release tags where possible.");

        // Excluded projects stay in Projects but are left out of these counts.
        Func<NodeKind, StatusCounts> Count = kind =>
        {
            var mine = projects.Where(p => p.Kind == kind && !p.Excluded).ToList();
            return new StatusCounts(mine.Count(p => p.State == StatusState.Release), mine.Count(p => p.State == StatusState.Update),
                mine.Count(p => p.State == StatusState.Cascade), mine.Count(p => p.State == StatusState.Ok));
        };
        return new StatusReport
        {
            Projects = projects, FeedChecked = feedChecked, Notes = notes, FetchFailed = fetchFailed,
            // Only packages that need a release or an update, named by their package id where they have one.
            SuggestFrom = projects.Where(p => p.Kind == NodeKind.Package
                && p.State is StatusState.Release or StatusState.Update && !p.Excluded).Select(Canonical).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
            Packages = Count(NodeKind.Package), Apps = Count(NodeKind.App)
        };
    }

    /// <summary>
    /// Where a project's own git repository lives: its nearest ancestor folder holding a <c>.git</c> entry, else
    /// the first folder of its relative path under its root. A project directly in its root uses the root itself.
    /// </summary>
    private static (string Dir, string Name, string Path) Locate(ProjectNode n)
    {
        var projectDir = Path.GetDirectoryName(n.FullPath)!;
        // Walks up until Path.GetDirectoryName returns null at the filesystem root, so a project
        // outside any repo falls through to the RelativePath rule below.
        for (var d = projectDir; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
            if (Directory.Exists(Path.Combine(d, ".git")) || File.Exists(Path.Combine(d, ".git")))
            {
                var rel = Path.GetRelativePath(d, projectDir).Replace('\\', '/');
                // For example, d = "C:/w/Lib" and projectDir = "C:/w/Lib/src" give ("C:/w/Lib",
                // "Lib", "src"); a project at the repo root gets ".".
                return (d, Path.GetFileName(d.TrimEnd('\\', '/')), rel == "." || rel.Length == 0 ? "." : rel);
            }

        var parts = n.RelativePath.Split('\\', '/');
        // A RelativePath with no folder part, such as "App.csproj", uses the root itself with path
        // ".".
        if (parts.Length <= 1) return (n.Root, Path.GetFileName(n.Root.TrimEnd('\\', '/')), ".");
        // This drops the first folder and the file name, so "Lib/src/x/Lib.csproj" gives dir
        // Root/Lib, name "Lib" and path "src/x".
        var inner = parts.Skip(1).Take(parts.Length - 2).ToArray();
        return (Path.Combine(n.Root, parts[0]), parts[0], inner.Length == 0 ? "." : string.Join('/', inner));
    }

    /// <summary>
    /// Every message from git, the feed or builds passes through here, so the token never reaches a
    /// note or the log.
    /// </summary>
    private string Scrub(string? text) => Secret.Scrub(text, _token);

    private sealed class RepoInfo
    {
        public string Dir = "";
        public string Name = "";
        public bool Git;
        public string? Branch;
        public bool HasRemote;
        public BuildRecord? Build;
        public bool Unreadable;
    }
}
