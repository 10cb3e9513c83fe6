/*
 * Builds a plain list of the graph's nodes in three fixed groups (packages, apps/services,
 * in-solution libraries), keeping only ids that contain the filter text, case-insensitively.
 * Groups left empty by the filter are dropped.
 */
namespace SOLMEVIO.Switchyard.ViewModels;

using SOLMEVIO.Switchyard.Core.Graph;

/// <summary>Secondary structured list — same model as the fleet canvas, a plain list.</summary>
public static class ProjectList
{
    public static IReadOnlyList<ProjectListGroup> Build(DependencyGraph graph, SecretMarks marks, string filter = null)
    {
        // A null or blank filter becomes empty, which matches every node.
        string f = (filter ?? "").Trim();
        var groups = new List<ProjectListGroup>();
        foreach (var (title, kind) in new[] { ("Packages", NodeKind.Package), ("Apps / services", NodeKind.App), ("In-solution libraries", NodeKind.InSolutionLibrary) })
        {
            var items = Items(kind);
            if (items.Count > 0) groups.Add(new ProjectListGroup(title, items));
        }
        return groups;

        // The count is of distinct other projects depending on this one, so edges from "A", "a"
        // and the node itself count as one.
        IReadOnlyList<ProjectListItem> Items(NodeKind kind) =>
            graph.Nodes.Where(n => n.Kind == kind && (f.Length == 0 || n.Id.Contains(f, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase)
                .Select(n => new ProjectListItem(
                    n.Id, n.Kind,
                    graph.DependentsOf(n.Id).Select(e => e.From).Where(x => !string.Equals(x, n.Id, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    marks.Get(n.Id)))
                .ToList();
    }
}
