using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Settings;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.Tests;

public class StatusTests
{
    private const string Token = "pat-9f8e7d6c5b4a";
    private static readonly string Basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + Token));
    private const string Feed = "https://feed.test/v3/index.json";

    /// <summary>Four git repositories under dev.azure.com/acme/Shop: acme-core has 2 commits since v1.2.0,
    /// pushed up to the tag, and one uncommitted file; acme-data (pins Acme.Core 1.1.0, no remote branch) and
    /// acme-tools are clean at their tags; acme-web, an app that uses Acme.Data, has no tag.</summary>
    private static Fleet Repos()
    {
        var f = new Fleet();
        f.Project("acme-core/src/Acme.Core", Fleet.Package("Acme.Core", "1.2.0"));
        f.Project("acme-data/src/Acme.Data", Fleet.Package("Acme.Data", "1.0.0", Fleet.Ref("Acme.Core", "1.1.0")));
        f.Project("acme-tools/Acme.Orphan", Fleet.Package("Acme.Orphan", "2.0.0"));
        f.Project("acme-web/src/Acme.Web", Fleet.Csproj("<OutputType>Exe</OutputType>", Fleet.Ref("Acme.Data", "1.0.0")));
        foreach (var (repo, tag) in new[] { ("acme-core", "v1.2.0"), ("acme-data", "v1.0.0"), ("acme-tools", "v2.0.0"), ("acme-web", null) })
        {
            var dir = Path.Combine(f.Root, repo);
            Git(dir, "init", "-q", "-b", "main");
            Git(dir, "config", "user.name", "Test");
            Git(dir, "config", "user.email", "test@example.com");
            Git(dir, "remote", "add", "origin", "https://dev.azure.com/acme/Shop/_git/" + repo);
            Commit(dir, "README.md");
            if (tag != null) Git(dir, "tag", tag);
        }
        var core = Path.Combine(f.Root, "acme-core");
        Git(core, "update-ref", "refs/remotes/origin/main", "HEAD");
        Commit(core, "src/Acme.Core/A.cs");
        Commit(core, "src/Acme.Core/B.cs");
        File.WriteAllText(Path.Combine(core, "src/Acme.Core/Wip.cs"), "// wip");
        return f;
    }

    private static void Commit(string repo, string file)
    {
        File.AppendAllText(Path.Combine(repo, file), "// change\n");
        Git(repo, "add", "-A");
        Git(repo, "commit", "-q", "-m", "change " + file);
    }

    private static string Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"git {string.Join(' ', args)}: {err.Result}");
        return output.Trim();
    }

    private static async Task<StatusReport> Run(WorkspaceSettings settings, Secret? token, bool offline, HttpMessageHandler? handler = null)
    {
        using var checker = StatusChecker.Create(settings, token, offline, handler: handler);
        return await checker.RunAsync(Workspace.Load(settings).Graph);
    }

    private static ProjectStatus P(StatusReport r, string id) => r.Projects.Single(p => p.NodeId == id);

    [Fact]
    public async Task Git_alone_gives_local_counts_release_cascade_and_ok()
    {
        using var fleet = Repos();
        var r = await Run(fleet.Settings(), null, offline: true);

        var core = P(r, "Acme.Core");
        Assert.Equal((StatusState.Release, 1, 2, 2, "tag v1.2.0"), (core.State, core.Uncommitted, core.Unpushed, core.Since, core.SinceRef));
        var data = P(r, "Acme.Data");
        Assert.Equal((StatusState.Cascade, 0, (int?)null, 0), (data.State, data.Uncommitted, data.Unpushed, data.Since));
        Assert.Equal(["Acme.Core"], data.WaitingOn);
        Assert.Equal((StatusState.Ok, 0), (P(r, "Acme.Orphan").State, P(r, "Acme.Orphan").Notes.Count));
        var web = P(r, "Acme.Web");
        Assert.Equal((StatusState.Cascade, (int?)null), (web.State, web.Since));
        Assert.Contains("no successful build or release tag", Assert.Single(web.Notes));

        Assert.StartsWith("offline:", Assert.Single(r.Notes));
        Assert.Equal("Packages: 1 release, 0 update, 1 cascade, 1 ok. Apps: 0 release, 0 update, 1 cascade, 0 ok.", r.SummaryLine());
        Assert.Equal(["Acme.Core"], r.SuggestFrom);
    }

    [Fact]
    public async Task The_feed_gives_update_and_release_never_shows_the_token_and_may_fail_or_be_refused()
    {
        using var fleet = Repos();
        var s = fleet.Settings();
        s.FeedUrl = Feed;
        var server = new FakeServer();
        var r = await Run(s, new Secret(Token), offline: false, server);

        Assert.True(r.FeedChecked);
        var data = P(r, "Acme.Data");
        Assert.Equal(StatusState.Update, data.State);
        Assert.Equal(new StaleReference("Acme.Core", "1.1.0", "1.2.0"), Assert.Single(data.StaleRefs));
        Assert.Equal((StatusState.Release, true), (P(r, "Acme.Orphan").State, P(r, "Acme.Orphan").Unpublished));
        Assert.Contains("build checks skipped", Assert.Single(r.Notes));
        Assert.All(server.Requests, q => Assert.Equal("Basic " + Basic, q.Auth));
        var json = JsonSerializer.Serialize(r, Json.Options);
        Assert.DoesNotContain(Token, json);
        Assert.DoesNotContain(Basic, json);

        // A 500 whose reason phrase echoes the token: a note without it, and no feed-based states.
        var failed = await Run(s, new Secret(Token), offline: false, new FakeServer { FeedFails = true });
        Assert.False(failed.FeedChecked);
        var note = Assert.Single(failed.Notes, n => n.StartsWith("The feed could not be reached"));
        Assert.Contains("500", note);
        Assert.DoesNotContain(Token, note);
        Assert.DoesNotContain(Basic, note);
        Assert.Equal(StatusState.Ok, P(failed, "Acme.Orphan").State);

        // A plain-http feed is refused before anything is sent to it.
        s.FeedUrl = "http://feed.test/v3/index.json";
        var quiet = new FakeServer();
        var refused = await Run(s, new Secret(Token), offline: false, quiet);
        Assert.Contains(refused.Notes, n => n.Contains("the token was not sent"));
        Assert.Empty(quiet.Requests);
    }

    [Fact]
    public async Task Builds_count_commits_since_the_last_successful_builds_commit()
    {
        using var fleet = Repos();
        var s = fleet.Settings();
        s.AzureDevOps.Organization = "acme";
        var core = Path.Combine(fleet.Root, "acme-core");
        var server = new FakeServer { Build = ("acme-core", "20260412.3", Git(core, "rev-parse", "HEAD~1")) };
        var r = await Run(s, new Secret(Token), offline: false, server);

        var status = P(r, "Acme.Core");
        Assert.Equal((1, "build 20260412.3"), (status.Since, status.SinceRef));
        Assert.Contains("1 commit(s) since build 20260412.3", status.Why);
        Assert.Contains(server.Requests, q => q.Uri.AbsolutePath == "/acme/Shop/_apis/build/builds"
            && q.Uri.Query.Contains("repositoryId=acme-core") && q.Uri.Query.Contains("branchName=refs%2Fheads%2Fmain"));
        Assert.All(server.Requests, q => Assert.Equal("Basic " + Basic, q.Auth));
    }

    [Fact]
    public void Scrub_removes_the_token_and_its_basic_auth_form()
    {
        var token = new Secret(Token);
        Assert.Equal("***", token.ToString());
        Assert.Equal("token *** header Basic ***", Secret.Scrub($"token {Token} header Basic {Basic}", token));
        Assert.Equal("", Secret.Scrub(null, token));
        Assert.Equal("failed: ***", Secret.Describe(new Exception("failed: " + Token), token));
    }

    [Fact]
    public void Feed_url_policy_and_version_rules()
    {
        Assert.Null(FeedUrlPolicy.Check(Feed));
        Assert.Null(FeedUrlPolicy.Check(null));
        Assert.Null(FeedUrlPolicy.Check("  "));
        Assert.Contains("https", FeedUrlPolicy.Check("http://feed.test/v3/index.json"));
        Assert.Contains("user name", FeedUrlPolicy.Check($"https://me:{Token}@feed.test/v3/index.json"));

        Assert.True(FeedVersions.IsComparablePin("1.2.0"));
        Assert.All(new[] { "1.*", "[1.0,2.0)", "", null }, pin => Assert.False(FeedVersions.IsComparablePin(pin)));
        string[] feed = ["1.1.0", "1.3.0", "1.4.0-beta", "20260101.1"];
        Assert.Equal("1.3.0", FeedVersions.Latest("1.2.0", feed));
        Assert.Equal("1.4.0-beta", FeedVersions.Latest("1.2.0-rc", feed));
        Assert.Equal("2.0.0", FeedVersions.Latest("2.0.0", feed));
        Assert.True(FeedVersions.IsPublished("1.3", feed));
        Assert.False(FeedVersions.IsPublished("1.2.0", feed));
    }

    /// <summary>Answers the feed's service index and flat container and the Build REST query, recording every request.</summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        public ConcurrentQueue<(Uri Uri, string? Auth)> Requests { get; } = new();
        public bool FeedFails { get; init; }
        public (string Repo, string Number, string Sha)? Build { get; init; }

        private static readonly Dictionary<string, string[]> Versions = new()
        {
            ["acme.core"] = ["1.1.0", "1.2.0"],
            ["acme.data"] = ["1.0.0"],
        };

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            Requests.Enqueue((uri, request.Headers.Authorization?.ToString()));
            var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (uri.Host == "feed.test" && FeedFails)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = $"boom {Token} {Basic}" });
            if (uri.Host == "feed.test" && uri.AbsolutePath == "/v3/index.json")
                return Answer("""{ "version": "3.0.0", "resources": [ { "@id": "https://feed.test/flat/", "@type": "PackageBaseAddress/3.0.0" } ] }""");
            if (uri.Host == "feed.test" && path is ["flat", var id, "index.json"] && Versions.TryGetValue(id, out var versions))
                return Answer(JsonSerializer.Serialize(new { versions }));
            if (uri.Host == "dev.azure.com" && path is [_, _, "_apis", "build", "builds"])
                return Answer(Build is { } b && uri.Query.Contains("repositoryId=" + b.Repo + "&")
                    ? JsonSerializer.Serialize(new { value = new[] { new { buildNumber = b.Number, sourceVersion = b.Sha } } })
                    : """{ "value": [] }""");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        private static Task<HttpResponseMessage> Answer(string json)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
