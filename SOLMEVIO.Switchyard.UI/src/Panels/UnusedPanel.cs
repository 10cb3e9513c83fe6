using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Scan → packages nothing under the roots uses.</summary>
internal sealed class UnusedPanel : UserControl, IResultPanel
{
    private const string Idle = "Run a scan to find unused packages.";

    private readonly TableView _table = new() { ExportName = "unused" };
    private readonly WrapLabel _summary = UiKit.Summary(Idle);

    public UnusedPanel()
    {
        Dock = DockStyle.Fill;
        Controls.Add(_table);                  // Fill
        Controls.Add(_summary);
    }

    public void ShowResult(ScanResult? r)
    {
        _table.Model = r is null ? null : ResultTables.Unused(r.Unused);
        _summary.Text = r is null ? Idle : ResultTables.UnusedSummary(r.Unused);
    }
}
