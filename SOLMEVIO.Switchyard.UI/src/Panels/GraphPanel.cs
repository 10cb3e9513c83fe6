/*
 * Hosts a project picker, a summary label and a graph for one project's references. Choosing a
 * project in the picker or activating a node in the graph both call Show, which resolves the name
 * against the latest scan and draws a layout only when exactly one project matches. ShowResult
 * refreshes the picker and clears the graph after each scan.
 */
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

internal sealed class GraphPanel : UserControl, IResultPanel
{
    private readonly SwitchyardSession _session;
    private readonly ProjectPicker _picker = new("Show graph");
    private readonly WrapLabel _summary = UiKit.Summary("Run a scan, then pick a project.");
    private readonly GraphControl _graph = new();

    public GraphPanel(SwitchyardSession session)
    {
        _session = session;
        Dock = DockStyle.Fill;
        _graph.Dock = DockStyle.Fill;
        Controls.Add(_graph);
        Controls.Add(_summary);
        Controls.Add(_picker);
        _picker.ProjectChosen += Show;
        _graph.NodeActivated += Show;
    }

    public void ShowResult(ScanResult? r)
    {
        // A new scan replaces the project list and clears the old drawing.
        _picker.SetProjects(_session.ProjectIds());
        _graph.SetLayout(null);
        _summary.Text = r is null ? "Run a scan, then pick a project."
            : "Pick a project. Arrows point from a project to what it references; "
              + "double-click a box to move to that project.";
    }

    public void Show(string project)
    {
        _session.OnLicenseChanged();
        var r = _session.Result;
        if (r is null) return;
        var matches = r.Graph.Find(project);
        // No match or several matches clear the graph and say why instead of guessing.
        if (matches.Count != 1)
        {
            _graph.SetLayout(null);
            _summary.Text = matches.Count == 0
                ? $"No project matches '{project}'."
                : $"'{project}' matches several projects; use the full id.";
            return;
        }
        var id = matches[0].Id;
        _picker.Selected = id;
        // The layout is capped at MaxPerSide neighbours per side; Hidden counts the ones left out.
        var layout = GraphLayout.Build(r.Graph, id, GraphLayout.MaxPerSide);
        _graph.SetLayout(layout);
        // Outgoing edges count references and incoming edges count referrers; three From edges and
        // one To edge read "references 3 project(s), referenced by 1."
        _summary.Text = $"{id}: references {layout.Edges.Count(e => e.From == id)} project(s), "
                        + $"referenced by {layout.Edges.Count(e => e.To == id)}."
                        + (layout.Hidden > 0 ? $" {layout.Hidden} more are not drawn." : "");
    }
}
