/*
 * Tests the view-model layer against a disposable project fleet. A session scans the fleet and
 * then serves summaries, highlight roles, tab badges, impact lists and exports. A workspace error
 * stops the scan. The graph layout places nodes in columns, and a table model filters, sorts and
 * writes CSV. Each fleet test makes its own fleet with using, so no state carries between tests.
 */
using SOLMEVIO.Switchyard.Core.Status;
using SOLMEVIO.Switchyard.Licensing;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.Tests;

public class ViewModelTests
{
    /// <summary>
    /// Builds the workspace file, roots and output directory all under the fleet root, so exports
    /// land inside the disposable fleet, and marks "Acme." as the internal prefix.
    /// </summary>
    private static SwitchyardSession Session(Fleet fleet)
    {
        var editor = new WorkspaceEditorModel(Path.Combine(fleet.Root, "workspace.json"))
        {
            Roots = [fleet.Root], InternalPrefixes = ["Acme."], OutputDir = Path.Combine(fleet.Root, "out"),
        };
        return new SwitchyardSession(editor, new CredentialService(new ChainedCredentialStore()), new AppLicenseGate());
    }

    [Fact]
    public async Task A_session_scan_fills_the_fleet_badges_impact_and_exports()
    {
        using var fleet = Fleet.Standard();
        var session = Session(fleet);
        // Badges start empty, so the badges checked after the scan come from the scan itself.
        Assert.Empty(session.TabBadgeSet());
        await session.ScanAsync();

        var view = session.Fleet()!;
        Assert.StartsWith("7 projects", view.SummaryLine);
        var hi = view.Highlight("Acme.Core");
        // Highlighting Acme.Core marks Acme.Data as Direct, while the unconnected Acme.Orphan is
        // Dimmed.
        Assert.Equal((FleetRole.Changed, FleetRole.Direct, FleetRole.Dimmed), (hi.RoleOf("Acme.Core"), hi.RoleOf("Acme.Data"), hi.RoleOf("Acme.Orphan")));

        var badges = session.TabBadgeSet();
        Assert.Equal(new TabBadge("1", BadgeTone.Bad), badges["secrets"]);
        Assert.Equal(new TabBadge("1", BadgeTone.Bad), badges["order"]);
        Assert.Equal(BadgeTone.Attention, badges["unused"].Tone);

        Assert.Equal(2, session.Impact("Acme.Core").Direct.Count);
        Assert.True(File.Exists(session.ExportSecretsReport()));
        Assert.True(File.Exists(Path.Combine(session.ExportApiMarkdown(), "Acme.Core.md")));
    }

    [Fact]
    public async Task A_workspace_error_blocks_the_scan()
    {
        using var fleet = Fleet.Standard();
        var session = Session(fleet);
        // A plain http feed makes the workspace invalid; the scan throws and Result stays null.
        session.Editor.FeedUrl = "http://feed.local/v3/index.json";
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => session.ScanAsync());
        Assert.Contains("https", e.Message);
        Assert.Null(session.Result);
    }

    [Fact]
    public void The_graph_layout_puts_dependencies_left_and_dependents_right()
    {
        using var fleet = Fleet.Standard();
        var layout = GraphLayout.Build(ScanRunner.Run(fleet.Settings()).Graph, "Acme.Data");
        var role = layout.Nodes.ToDictionary(n => n.Id, n => (n.Role, n.Column));

        Assert.Equal(LayoutRole.Selected, role["Acme.Data"].Role);
        // Acme.Core, Acme.Data and Acme.Web must sit in strictly increasing columns, with
        // Acme.Data selected.
        Assert.True(role["Acme.Core"].Column < role["Acme.Data"].Column && role["Acme.Data"].Column < role["Acme.Web"].Column);
        Assert.Equal((LayoutRole.Dependency, LayoutRole.Dependent), (role["Acme.Core"].Role, role["Acme.Web"].Role));
        Assert.DoesNotContain("Acme.Orphan", role.Keys);
    }

    [Fact]
    public void A_table_filters_sorts_naturally_and_exports_csv()
    {
        var table = new TableModel([new TableColumn("Name"), new TableColumn("Count", Numeric: true)]);
        table.SetRows([new TableRow(["Acme.Web", "10"]), new TableRow(["Acme.Core", "9"]), new TableRow(["Other, Inc", "2"])]);

        // The numeric column sorts by value, so "10" follows "9"; a text sort would put "10"
        // before "2".
        table.SortBy(1);
        Assert.Equal(["2", "9", "10"], table.View.Select(r => r.Cells[1]));
        // "acme" matches both Acme rows, so the filter ignores case.
        table.Filter = "acme";
        Assert.Equal(2, table.View.Count);
        table.Filter = "";
        // The cell containing a comma must come out quoted in the CSV.
        Assert.Contains("\"Other, Inc\"", table.ToCsv());
    }
}
