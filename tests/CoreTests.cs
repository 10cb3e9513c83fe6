using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Licensing;
using SOLMEVIO.Switchyard.Core.Secrets;
using SOLMEVIO.Switchyard.Core.Settings;
using SOLMEVIO.Switchyard.Licensing;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.Tests;

public class ScanTests
{
    [Fact]
    public void Scan_builds_the_graph_with_kinds_package_ids_versions_and_edges()
    {
        using var fleet = Fleet.Standard();
        var g = ScanRunner.Run(fleet.Settings()).Graph;
        ProjectNode N(string name) => g.Nodes.Single(n => n.Name == name);

        Assert.Equal(7, g.Nodes.Count);
        Assert.Equal((NodeKind.Package, "Acme.Core", "1.2.0", VersionState.Ok), (N("Acme.Core").Kind, N("Acme.Core").PackageId, N("Acme.Core").Version, N("Acme.Core").VersionState));
        Assert.Equal(VersionState.Placeholder, N("Acme.Data").VersionState);
        Assert.Equal(NodeKind.App, N("Acme.Web").Kind);
        Assert.Equal(NodeKind.InSolutionLibrary, N("Acme.Web.Shared").Kind);
        Assert.Contains(g.Edges, e => e.From == N("Acme.Web").Id && e.To == N("Acme.Web.Shared").Id && e.Via == DependencyVia.Project);
        Assert.Contains(g.Edges, e => e.From == N("Acme.Data").Id && e.To == N("Acme.Core").Id && e.Via == DependencyVia.Package && e.Pin == "1.1.0");
    }

    [Fact]
    public void A_drive_root_is_scanned_as_itself()
    {
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        // Every folder under it is excluded, so only the root's own files are read.
        var s = new WorkspaceSettings { Roots = [root], ExcludePatterns = Directory.GetDirectories(root).Select(d => Path.GetFileName(d)).ToList() };
        Assert.Equal(1, Workspace.Load(s).RootsScanned);
    }

    [Fact]
    public void Build_order_puts_packages_before_their_users_and_reports_the_loop()
    {
        using var fleet = Fleet.Standard();
        var order = ScanRunner.Run(fleet.Settings()).BuildOrder;

        var tierOf = order.Tiers.SelectMany(t => t.Projects.Select(p => (p.Id, t.Number))).ToDictionary(x => x.Id, x => x.Number);
        Assert.True(tierOf["Acme.Core"] < tierOf["Acme.Data"] && tierOf["Acme.Data"] < tierOf["Acme.Web"]);
        var cycle = Assert.Single(order.Cycles);
        Assert.Equal(["LoopA", "LoopB"], cycle.Distinct().Order());
    }

    [Fact]
    public void Versions_unused_api_and_secrets_come_from_one_scan()
    {
        using var fleet = Fleet.Standard();
        var r = ScanRunner.Run(fleet.Settings());

        Assert.Contains(r.Versions.Problems, p => p.NodeId == "Acme.Data" && p.Problem == VersionProblemKind.Placeholder);
        Assert.Equal("Acme.Orphan", Assert.Single(r.Unused.ReferencedByNothing).Node.Id);

        var core = r.Api.Packages.Single(p => p.Id == "Acme.Core");
        Assert.Equal((2, 1), (core.Stats.ExposedMethods, core.Stats.ExposedMethodsDocumented));

        var web = Assert.Single(r.Secrets!.Projects);
        Assert.Equal("Acme.Web", web.Id);
        var finding = Assert.Single(web.Findings);
        Assert.Equal(("S", "hardcoded-secret", 1), (finding.Badge, finding.Rule, finding.Line));
        Assert.Equal(SecretRules.Describe("hardcoded-secret"), finding.Description);
        Assert.DoesNotContain("Xk29fLq7Tz81Wm", SecretsMarkdown.Render(r.Secrets, DateTime.Now));
    }

    [Fact]
    public void Impact_of_a_package_lists_its_direct_users_and_the_checklist()
    {
        using var fleet = Fleet.Standard();
        var impact = Workspace.Load(fleet.Settings()).Impact("Acme.Core");

        Assert.Equal(["Acme.Data", "Acme.Web"], impact.Direct.Select(e => e.Node.Id));
        Assert.Equal(["1.1.0"], impact.Direct[0].Pins);
        Assert.Equal(NextAction.Republish, impact.Direct[0].Next);
        Assert.Equal(4, impact.Unaffected);
        Assert.Throws<ProjectLookupException>(() => Workspace.Load(fleet.Settings()).Impact("Nope"));
    }

    [Fact]
    public async Task Eleven_projects_are_refused_by_the_free_edition_cap()
    {
        using var fleet = Fleet.Standard();
        for (int i = 0; i < 4; i++) fleet.Project($"extra/Extra{i}", Fleet.Csproj("", ""));
        var editor = new WorkspaceEditorModel(Path.Combine(fleet.Root, "workspace.json")) { Roots = [fleet.Root] };
        var session = new SwitchyardSession(editor, new CredentialService(new Core.Status.ChainedCredentialStore()), new AppLicenseGate());

        var refused = await Assert.ThrowsAsync<LicenseLimitException>(() => session.ScanAsync());
        Assert.Contains("11 projects", refused.Message);
        Assert.Null(session.Result);
    }
}

public class SettingsTests
{
    [Fact]
    public void The_workspace_file_round_trips_and_clones_deeply()
    {
        using var fleet = Fleet.Standard();
        var path = Path.Combine(fleet.Root, "cfg", "workspace.json");
        var s = fleet.Settings();
        s.ManualEdges.Add(new ManualEdge { From = "Acme.Web", To = "Acme.Data", Kind = "http", Note = "calls" });
        s.AzureDevOps.Organization = "acme";
        s.IgnoredFindings = [new IgnoredFinding { Rule = "hardcoded-secret", File = "Code.cs" }];

        SettingsStore.Save(s, path);
        Assert.Contains("\"internalPrefixes\"", File.ReadAllText(path));
        var back = SettingsStore.Load(path, explicitPath: true);
        Assert.Equal(File.ReadAllText(path), System.Text.Json.JsonSerializer.Serialize(back, Json.Options));

        var copy = back.Clone();
        copy.ManualEdges[0].Note = "changed";
        copy.Roots.Add("x");
        Assert.Equal(("calls", 1), (back.ManualEdges[0].Note, back.Roots.Count));
    }

    [Fact]
    public void A_missing_explicit_file_is_an_error_and_a_broken_one_is_invalid_data()
    {
        using var fleet = Fleet.Standard();
        var missing = Path.Combine(fleet.Root, "none.json");
        Assert.Throws<FileNotFoundException>(() => SettingsStore.Load(missing, explicitPath: true));
        Assert.Empty(SettingsStore.Load(missing, explicitPath: false).Roots);

        File.WriteAllText(missing, "{ \"roots\": [ ");
        Assert.Throws<InvalidDataException>(() => SettingsStore.Load(missing, explicitPath: false));
    }

    [Fact]
    public void Output_folder_falls_back_to_the_default_out_folder()
    {
        Assert.Equal(Path.Combine(SettingsStore.DefaultDirectory, "out"), new WorkspaceSettings().EffectiveOutputDir);
        Assert.Equal("/tmp/reports", new WorkspaceSettings { OutputDir = "/tmp/reports" }.EffectiveOutputDir);
    }

    [Fact]
    public void An_ignored_finding_is_counted_not_listed()
    {
        using var fleet = Fleet.Standard();
        var s = fleet.Settings();
        s.IgnoredFindings = [new IgnoredFinding { Rule = "hardcoded-secret", File = "Code.cs" }];
        var report = Workspace.Load(s).Secrets();
        Assert.Equal((0, 1), (report.Total, report.Ignored));
    }
}
