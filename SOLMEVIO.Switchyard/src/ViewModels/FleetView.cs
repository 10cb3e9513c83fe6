using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// Everything the canvas, the list and the panel all need about one scan, in one place.
///
/// The secret marks and the layout are worked out once per scan and shared, so the canvas,
/// the list and the highlight all hold the same idea of what each project carries.
/// </summary>
public sealed class FleetView
{
    FleetView(ScanResult scan, SecretMarks marks, FleetLayoutResult layout)
    {
        Scan = scan;
        Marks = marks;
        Layout = layout;
    }

    public ScanResult Scan { get; }
    public SecretMarks Marks { get; }
    public FleetLayoutResult Layout { get; }

    public DependencyGraph Graph => Scan.Graph;

    public static FleetView Build(ScanResult scan)
    {
        // Marks are built once and handed to the layout, so canvas and list read the same
        // instance.
        var marks = SecretMarks.From(scan.Secrets);
        return new FleetView(scan, marks, FleetLayout.Build(scan.Graph, marks));
    }

    /// <summary>Every project, grouped, optionally narrowed by <paramref name="filter"/>.</summary>
    public IReadOnlyList<ProjectListGroup> List(string? filter = null) =>
        ProjectList.Build(Graph, Marks, filter);

    /// <summary>The cascade the canvas should highlight for <paramref name="id"/> (null for no selection).</summary>
    public FleetHighlight Highlight(string? id) => FleetHighlight.For(Graph, id);

    /// <summary>The one-line summary of the scan.</summary>
    public string SummaryLine => FleetSummary.Line(Scan);

    /// <summary>
    /// Every project a change to <paramref name="id"/> does <i>not</i> reach, by id.
    /// </summary>
    public IReadOnlyList<string> NotAffected(string? id)
    {
        // With no or an unknown id the highlight is None and every role is Normal, so the result
        // is empty, not every project.
        var highlight = Highlight(id);
        // Walks all graph nodes, isolated ones too, so projects absent from the canvas can still
        // be listed as not affected.
        return Graph.Nodes
            .Where(n => highlight.RoleOf(n.Id) == FleetRole.Dimmed)
            .Select(n => n.Id)
            .OrderBy(i => i, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
