using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Scan → version problems, and the floor each project's next version has to clear.</summary>
internal sealed class VersionsPanel : UserControl, IResultPanel
{
    private const string Idle = "Run a scan to check the versions.";

    private readonly TableView _problems = new() { ExportName = "version-problems" };
    private readonly TableView _floors = new() { ExportName = "version-floors" };
    private readonly WrapLabel _summary = UiKit.Summary(Idle);

    public VersionsPanel()
    {
        Dock = DockStyle.Fill;
        Controls.Add(UiKit.Stack(
            UiKit.Section("Version problems", _problems),
            // The floor is only the highest version seen in the scanned files.
            UiKit.Section("Next version must be greater than (lower bound only: check the feed for the real highest)", _floors)));
        Controls.Add(_summary);
    }

    public void ShowResult(ScanResult? r)
    {
        _problems.Model = r is null ? null : ResultTables.VersionProblems(r.Versions);
        _floors.Model = r is null ? null : ResultTables.VersionFloors(r.Versions);
        _summary.Text = r is null ? Idle
            : r.Versions.Problems.Count == 0 ? "No version problems found."
            : $"{r.Versions.Problems.Count} version finding(s).";
    }
}
