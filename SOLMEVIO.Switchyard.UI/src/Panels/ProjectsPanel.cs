using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// Scan → the whole fleet: the grouped project list on the left, the dependency canvas on the
/// right. Picking a project in either highlights what a change to it touches; activating one
/// (double-click, or Enter in the list) hands it to the Impact tab.
/// </summary>
internal sealed class ProjectsPanel : UserControl, IResultPanel
{
    private readonly WrapLabel _summary = UiKit.Summary("Run a scan to see the projects.");
    private readonly ProjectListControl _list = new() { Dock = DockStyle.Left, Width = 280 };
    private readonly Splitter _splitter = new() { Dock = DockStyle.Left, Width = 6 };
    private readonly FleetGraphControl _canvas = new() { Dock = DockStyle.Fill };
    private FleetView? _fleet;
    /// <summary>
    /// The project under the last mouse press, or null when it landed on no project; a
    /// double-click activates only what its own press hit.
    /// </summary>
    private string? _pressed;

    /// <summary>Raised with the id of a project the user wants the impact of.</summary>
    public event Action<string>? ProjectActivated;

    public ProjectsPanel()
    {
        Dock = DockStyle.Fill;
        // Docked in reverse order of adding: the summary takes the top, the list the left edge,
        // the splitter sits right of the list, and the canvas fills the rest.
        Controls.Add(_canvas);
        Controls.Add(_splitter);
        Controls.Add(_list);
        Controls.Add(_summary);

        // Each control raises MouseDown before it reports the project under the press, so the
        // press is cleared first and set again only when it hit a project.
        _list.MouseDown += (_, _) => _pressed = null;
        _canvas.MouseDown += (_, _) => _pressed = null;
        _list.ProjectPicked += Pick;
        _canvas.NodeClicked += Pick;
        _list.MouseDoubleClick += (_, _) => Activate(_pressed);
        _canvas.MouseDoubleClick += (_, _) => Activate(_pressed);
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Activate(_list.Selected);
            e.Handled = e.SuppressKeyPress = true;
        };
    }

    public void ShowResult(ScanResult? r)
    {
        // The view is built once per scan, so the list, the canvas and each highlight share its
        // marks and layout.
        _fleet = r is null ? null : FleetView.Build(r);
        _pressed = null;
        _list.Selected = null;
        _list.SetGroups(_fleet?.List() ?? Array.Empty<ProjectListGroup>());
        _canvas.SetLayout(_fleet?.Layout);
        _summary.Text = SummaryText(null);
    }

    private void Pick(string id)
    {
        _pressed = id;
        if (_fleet is null) return;
        _list.Selected = id;
        var highlight = _fleet.Highlight(id);
        _canvas.SetHighlight(highlight);
        _canvas.ScrollTo(id);
        _summary.Text = SummaryText(highlight);
    }

    private void Activate(string? id)
    {
        if (_fleet is not null && id is not null) ProjectActivated?.Invoke(id);
    }

    private string SummaryText(FleetHighlight? highlight)
    {
        if (_fleet is null) return "Run a scan to see the projects.";
        var text = _fleet.SummaryLine;
        // Projects with no reference either way are left off the canvas; the list still has them.
        var isolated = _fleet.Layout.Isolated.Count;
        if (isolated > 0)
            text += $" · {isolated} with no reference to or from another project are listed only on the left";
        return text + Environment.NewLine + (highlight is { Active: true }
            ? $"A change to {highlight.Selected} reaches {highlight.DirectCount} project(s) directly and "
              + $"{highlight.CascadeCount} more through them. Double-click it, or press Enter in the list, to open its impact."
            : "Pick a project to highlight what a change to it touches; double-click it to open its impact.");
    }
}
