using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Scan → where something that looks like a secret sits in the source; never the value.</summary>
internal sealed class SecretsPanel : UserControl, IResultPanel
{
    private const string Idle = "Run a scan to look for hard-coded secrets.";

    private readonly SwitchyardSession _session;
    private readonly TableView _table = new() { ExportName = "secrets" };
    private readonly WrapLabel _summary = UiKit.Summary(Idle);
    private readonly Button _export = new() { Text = "Export report", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false };
    private readonly Label _exported = new() { AutoSize = true, Margin = new Padding(6, 8, 3, 3) };

    public SecretsPanel(SwitchyardSession session)
    {
        _session = session;
        Dock = DockStyle.Fill;

        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        actions.Controls.AddRange(new Control[] { _export, _exported });

        Controls.Add(_table);                  // Fill
        Controls.Add(_summary);
        Controls.Add(actions);                 // added last, so it takes the very top

        _export.Click += (_, _) => Export();
    }

    public void ShowResult(ScanResult? r)
    {
        // No report means the workspace switched the secrets scan off; there is then nothing to
        // list or export.
        var report = r?.Secrets;
        _table.Model = report is null ? null : ResultTables.Secrets(report);
        _summary.Text = r is null ? Idle
            : report is null ? "The secrets scan is switched off for this workspace. Turn on \"Scan for secrets\" on the Workspace tab, then scan again."
            : ResultTables.SecretsSummary(report);
        _export.Enabled = report is not null;
        _exported.Text = "";
    }

    private void Export()
    {
        try
        {
            _exported.Text = "Wrote " + _session.ExportSecretsReport();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _exported.Text = "The export failed: " + ex.Message;
        }
    }
}
