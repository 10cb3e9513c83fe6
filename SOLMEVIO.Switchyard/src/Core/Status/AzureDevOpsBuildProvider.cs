using System.Text.Json;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>A build lookup that failed: unreachable, refused the token, or an answer that is not a build list.</summary>
public sealed class BuildStatusException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>A repository to ask about: its folder name and its origin URL (null when it has none).</summary>
public sealed record BuildTarget(string Name, string? RemoteUrl);

/// <summary>A completed build: its build number ("20260412.3") and the commit it built.</summary>
public sealed record BuildRecord(string Number, string Sha);

/// <summary>The newest run for one commit; <see cref="Number"/> is null when <see cref="State"/> is NotFound.</summary>
public sealed record CommitRun(RunState State, string? Number);

/// <summary>
/// Builds from the Azure DevOps Build REST API, with the token sent as HTTP Basic auth. A repository is looked up
/// only when its origin is in the configured organization; one whose origin is not a dev.azure.com repository URL
/// is looked up by its folder name in the configured project, when one is set.
/// </summary>
public sealed class AzureDevOpsBuildProvider : IBuildStatusProvider
{
    private const string ApiVersion = "7.1";
    /// <summary>How many of a repository's newest builds are searched for one commit.</summary>
    private const int CommitSearchDepth = 100;

    private readonly HttpClient _http;
    private readonly AzureDevOpsSettings _azure;
    private readonly Secret _token;

    public AzureDevOpsBuildProvider(HttpClient http, AzureDevOpsSettings azure, Secret token)
    {
        _http = http;
        _azure = azure;
        _token = token;
    }

    /// <summary>The newest succeeded, completed build of <paramref name="branch"/>; null when there is none or the repository is not asked about.</summary>
    /// <exception cref="BuildStatusException">The lookup failed.</exception>
    public async Task<BuildRecord?> GetLastSuccessfulBuildAsync(BuildTarget target, string branch, CancellationToken ct = default)
    {
        var url = BuildsUrl(target, "&branchName=" + Uri.EscapeDataString("refs/heads/" + branch)
            + "&resultFilter=succeeded&statusFilter=completed&queryOrder=finishTimeDescending&$top=1");
        if (url == null) return null;
        var builds = await GetBuildsAsync(url, ct);
        return builds.Count == 0 ? null : new BuildRecord(Text(builds[0], "buildNumber") ?? "", Text(builds[0], "sourceVersion") ?? "");
    }

    /// <summary>
    /// The newest run that built <paramref name="commitSha"/>, among the repository's latest builds (the API has no
    /// filter by commit); NotFound when there is none or the repository is not asked about.
    /// </summary>
    /// <exception cref="BuildStatusException">The lookup failed.</exception>
    public async Task<CommitRun> GetRunForCommitAsync(BuildTarget target, string commitSha, CancellationToken ct = default)
    {
        var url = BuildsUrl(target, "&queryOrder=queueTimeDescending&$top=" + CommitSearchDepth);
        if (url == null) return new CommitRun(RunState.NotFound, null);
        foreach (var b in await GetBuildsAsync(url, ct))
            if (string.Equals(Text(b, "sourceVersion"), commitSha, StringComparison.OrdinalIgnoreCase))
                return new CommitRun(State(Text(b, "status"), Text(b, "result")), Text(b, "buildNumber"));
        return new CommitRun(RunState.NotFound, null);
    }

    /// <summary>The builds URL of the target's repository with <paramref name="filters"/> added; null when it is not asked about.</summary>
    private Uri? BuildsUrl(BuildTarget target, string filters)
    {
        var org = _azure.Organization?.Trim();
        if (string.IsNullOrEmpty(org)) return null;
        var remote = AzureDevOpsRemote.Parse(target.RemoteUrl);
        // Another organization's repository is never asked about, so the token stays with its own organization.
        if (remote != null && !string.Equals(remote.Organization, org, StringComparison.OrdinalIgnoreCase)) return null;
        var project = remote?.Project ?? _azure.Project?.Trim();
        if (string.IsNullOrEmpty(project)) return null;
        var repository = remote?.Repository ?? target.Name;
        return new Uri($"https://dev.azure.com/{Uri.EscapeDataString(org)}/{Uri.EscapeDataString(project)}/_apis/build/builds"
            + $"?repositoryId={Uri.EscapeDataString(repository)}&repositoryType=TfsGit{filters}&api-version={ApiVersion}");
    }

    /// <summary>The <c>value</c> array of a build list.</summary>
    private async Task<List<JsonElement>> GetBuildsAsync(Uri url, CancellationToken ct)
    {
        using var doc = (await HttpJson.GetAsync(_http, url, _token, false, (m, e) => new BuildStatusException(m, e), ct))!;
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Array)
            throw new BuildStatusException($"{url.GetLeftPart(UriPartial.Path)} did not answer with a build list");
        // Cloned, so the elements outlive the document.
        return value.EnumerateArray().Select(b => b.Clone()).ToList();
    }

    private static string? Text(JsonElement build, string name)
        => build.ValueKind == JsonValueKind.Object && build.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    private static RunState State(string? status, string? result) => status switch
    {
        "completed" => result switch
        {
            "succeeded" => RunState.Succeeded,
            "partiallySucceeded" => RunState.PartiallySucceeded,
            "failed" => RunState.Failed,
            "canceled" => RunState.Canceled,
            _ => RunState.Unknown,
        },
        "notStarted" or "inProgress" or "postponed" or "cancelling" => RunState.InProgress,
        _ => RunState.Unknown,
    };
}
