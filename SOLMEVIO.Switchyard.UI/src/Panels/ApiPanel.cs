/*
 * Shows the API data of a scan in two tables and a summary, and exports it as Markdown on request.
 * ShowResult fills the tables or, on null, clears them, and turns the export button on only while
 * a scan is shown. Export asks the session for the file and puts either the written path or the
 * failure message in one label, which each new result empties.
 */
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Scan → the public API of each package: documentation coverage, the undocumented methods, and a Markdown export.</summary>
internal sealed class ApiPanel : UserControl, IResultPanel
{
    private const string Idle = "Run a scan to read the public API of each package.";

    private readonly SwitchyardSession _session;
    private readonly TableView _coverage = new() { ExportName = "api-coverage" };
    private readonly TableView _undocumented = new() { ExportName = "api-undocumented" };
    private readonly WrapLabel _summary = UiKit.Summary(Idle);
    /// <summary>
    /// Off until ShowResult receives a non-null scan, so Export runs only with a scan on screen.
    /// </summary>
    private readonly Button _export = new() { Text = "Export Markdown", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false };
    private readonly Label _exported = new() { AutoSize = true, Margin = new Padding(6, 8, 3, 3) };

    public ApiPanel(SwitchyardSession session)
    {
        _session = session;
        Dock = DockStyle.Fill;

        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        actions.Controls.AddRange(new Control[] { _export, _exported });

        Controls.Add(UiKit.Stack(
            UiKit.Section("Documentation coverage per package", _coverage),
            UiKit.Section("Exposed methods without an XML doc summary", _undocumented)));
        Controls.Add(_summary);
        Controls.Add(actions);                 // added last, so it takes the very top

        _export.Click += (_, _) => Export();
    }

    public void ShowResult(ScanResult? r)
    {
        _coverage.Model = r is null ? null : ResultTables.ApiCoverage(r.Api);
        _undocumented.Model = r is null ? null : ResultTables.ApiUndocumented(r.Api);
        _summary.Text = r is null ? Idle : ResultTables.ApiSummary(r.Api);
        _export.Enabled = r is not null;
        // A path from an earlier export would describe another scan.
        _exported.Text = "";
    }

    private void Export()
    {
        try
        {
            // The session returns the path it wrote. Only the three listed exception types are
            // caught and reported here; any other exception leaves the click handler.
            _exported.Text = "Wrote the Markdown API reference to " + _session.ExportApiMarkdown();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _exported.Text = "The export failed: " + ex.Message;
        }
    }
}
