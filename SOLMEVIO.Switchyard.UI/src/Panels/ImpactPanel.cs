using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Scan → pick one project → what a change to it means for every other project.</summary>
internal sealed class ImpactPanel : UserControl, IResultPanel
{
    private const string Idle = "Run a scan, then pick a project.";

    private readonly SwitchyardSession _session;
    private readonly ProjectPicker _picker = new("Show impact");
    private readonly WrapLabel _summary = UiKit.Summary(Idle);
    private readonly TableView _direct = new() { ExportName = "impact-direct" };
    private readonly TableView _cascade = new() { ExportName = "impact-cascade" };
    private readonly TableView _checklist = new() { ExportName = "impact-checklist" };
    private readonly TableView _notAffected = new() { ExportName = "impact-not-affected" };

    public ImpactPanel(SwitchyardSession session)
    {
        _session = session;
        Dock = DockStyle.Fill;

        // Two rows of two tables: what must change beside what follows from it, then the steps
        // beside what is left alone.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        grid.Controls.Add(UiKit.Section("Must update: they reference it directly", _direct), 0, 0);
        grid.Controls.Add(UiKit.Section("Cascade: affected only through those", _cascade), 1, 0);
        grid.Controls.Add(UiKit.Section("Checklist, in publish order", _checklist), 0, 1);
        grid.Controls.Add(UiKit.Section("Not affected", _notAffected), 1, 1);

        // Docked in reverse order of adding: the picker on top, the summary under it, the tables
        // fill the rest.
        Controls.Add(grid);
        Controls.Add(_summary);
        Controls.Add(_picker);
        _picker.ProjectChosen += Show;
    }

    public void ShowResult(ScanResult? r)
    {
        // A new scan drops the impact shown for the previous one.
        _picker.SetProjects(_session.ProjectIds());
        SetTables(null, null, null, null);
        _summary.Text = r is null ? Idle : "Pick a project to see what a change to it touches.";
    }

    /// <summary>Selects <paramref name="id"/> in the picker and shows its impact.</summary>
    public void Show(string id)
    {
        ImpactResult r;
        try
        {
            r = _session.Impact(id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ProjectLookupException)
        {
            // No scan, a license that no longer covers it, or no single project by that name.
            SetTables(null, null, null, null);
            _summary.Text = ex.Message;
            return;
        }

        var target = r.Target;
        _picker.Selected = target.Id;
        SetTables(ResultTables.ImpactDirect(r), ResultTables.ImpactCascade(r), ResultTables.ImpactChecklist(r),
            ResultTables.ImpactNotAffected(_session.Result!.Graph, _session.Fleet()?.NotAffected(target.Id) ?? Array.Empty<string>()));
        _summary.Text = $"Impact of changing {target.Id} ({ResultTables.KindText(target.Kind)}, repo {target.Repo}, "
                        + $"version {target.Version ?? "none"}): {r.Direct.Count} must update their reference, "
                        + $"{r.Cascade.Count} are affected only through those."
                        + Environment.NewLine + string.Join(Environment.NewLine, ResultTables.ImpactNotes(r));
    }

    private void SetTables(TableModel? direct, TableModel? cascade, TableModel? checklist, TableModel? notAffected)
    {
        _direct.Model = direct;
        _cascade.Model = cascade;
        _checklist.Model = checklist;
        _notAffected.Model = notAffected;
    }
}
