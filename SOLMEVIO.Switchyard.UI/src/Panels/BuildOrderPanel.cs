using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Scan → the tiers to build and publish in, and any dependency loops.</summary>
internal sealed class BuildOrderPanel : UserControl, IResultPanel
{
    private const string Idle = "Run a scan to see the build order.";

    private readonly TableView _table = new() { ExportName = "build-order" };
    private readonly WrapLabel _summary = UiKit.Summary(Idle);

    public BuildOrderPanel()
    {
        Dock = DockStyle.Fill;
        Controls.Add(_table);                  // Fill
        Controls.Add(_summary);
    }

    public void ShowResult(ScanResult? r)
    {
        _table.Model = r is null ? null : ResultTables.BuildOrder(r.BuildOrder);
        // The loops follow the summary, one per line, since each one blocks a clean order.
        _summary.Text = r is null ? Idle : string.Join(Environment.NewLine,
            new[]
            {
                "Tier 0 has no internal dependencies; a project can be built once everything it references "
                + "in lower tiers is published. Projects in one tier are independent.",
                ResultTables.BuildOrderSummary(r.BuildOrder),
            }.Concat(ResultTables.CycleLines(r.BuildOrder)));
    }
}
