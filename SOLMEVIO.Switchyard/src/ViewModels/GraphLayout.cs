namespace SOLMEVIO.Switchyard.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using SOLMEVIO.Switchyard.Core.Graph;

/// <summary>
/// An arrow between two positioned nodes. <paramref name="Project"/> is true for a project-reference
/// edge, false otherwise.
/// </summary>
public sealed record LayoutEdge(string From, string To, bool Project);

/// <summary>The flat node/edge set for one graph view. Pure data, so the view model stays headless-testable.</summary>
public sealed class GraphLayoutResult
{
    public IReadOnlyList<LayoutNode> Nodes { get; init; } = Array.Empty<LayoutNode>();
    public IReadOnlyList<LayoutEdge> Edges { get; init; } = Array.Empty<LayoutEdge>();

    /// <summary>Distinct dependency-depth tiers, i.e. the number of lane columns.</summary>
    public int Columns { get; init; }

    /// <summary>The tallest lane, i.e. the most nodes stacked in one column.</summary>
    public int Rows { get; init; }

    /// <summary>How many neighbours are elided beyond the cap, across both sides.</summary>
    public int Hidden { get; init; }
}

/// <summary>
/// Lays the one-level neighbourhood of a selected project out as lanes: each node is placed in the
/// column of its dependency depth and stacked in rows within that column.
/// </summary>
public static class GraphLayout
{
    /// <summary>Per-side cap on neighbours; the overflow is reported rather than drawn.</summary>
    public const int MaxPerSide = 30;

    /// <summary>Returns the laid-out neighbourhood of <paramref name="selectedId"/>, or an empty result when it is not in the graph.</summary>
    public static GraphLayoutResult Build(DependencyGraph g, string selectedId, int maxPerSide = MaxPerSide)
    {
        ProjectNode? sel = g.TryGet(selectedId);

        if (sel is null)
        {
            return new GraphLayoutResult();
        }

        // First-level candidates on each side, excluding the selected project itself.
        List<string> deps = Neighbours(g.DependenciesOf(sel.Id).Select(e => e.To), sel.Id).ToList();

        List<string> dependents = Neighbours(g.DependentsOf(sel.Id).Select(e => e.From), sel.Id).ToList();

        // Hidden is counted before trimming, so it covers everything past the cap. For example, 35
        // dependencies and 10 dependents with a cap of 30 gives 5 + 0 = 5. Neighbours has already
        // sorted by id, so the trim keeps the first ids alphabetically.
        int hidden = Math.Max(0, deps.Count - maxPerSide) + Math.Max(0, dependents.Count - maxPerSide);
        deps = deps.Take(maxPerSide).ToList();
        dependents = dependents.Take(maxPerSide).ToList();

        // The lane set is the union of depths present, so a sparse neighbourhood (e.g. depths {0,1,3})
        // still collapses to contiguous columns 0..2 instead of leaving an empty one.
        Dictionary<string, LayoutRole> roles = new(StringComparer.OrdinalIgnoreCase) { [sel.Id] = LayoutRole.Selected };

        // Dependencies are added before dependents and TryAdd keeps the first role. A project on
        // both sides is therefore placed once, as a Dependency. The selected project's role is
        // never overwritten.
        foreach (string id in deps)
        {
            roles.TryAdd(id, LayoutRole.Dependency);
        }

        foreach (string id in dependents)
        {
            roles.TryAdd(id, LayoutRole.Dependent);
        }

        // Columns are ranks among the depths present, not raw depths. Depths {0,1,3} map to
        // columns 0,1,2, and depth 3 lands in column 2.
        List<int> tiers = roles.Keys.Select(i => g.DepthOf(i)).Distinct().OrderBy(t => t).ToList();


        Dictionary<int, int> rows = new();
        List<LayoutNode> nodes = new();

        // Within a lane, nodes are ordered by id, case-insensitively.
        foreach (string id in roles.Keys.OrderBy(i => g.DepthOf(i)).ThenBy(i => i, StringComparer.OrdinalIgnoreCase))
        {
            ProjectNode n = g.Get(id);
            int col = tiers.IndexOf(g.DepthOf(id));
            // Row is the count of nodes already in this column, so rows are 0-based and follow the
            // id order within the lane.
            rows.TryGetValue(col, out int row);
            rows[col] = row + 1;

            // Depth is kept beside Column because the two differ whenever the depth set has gaps.
            nodes.Add(new LayoutNode(n.Id, n.Name, n.Kind, g.DepthOf(id), col, row, roles[id]));
        }

        // Edges run from the selected node to each dependency and from each dependent to the selected node.
        List<LayoutEdge> edges = new();

        // A project on both sides still gets one edge in each direction, while its node is drawn
        // only once.
        foreach (string d in deps)
        {
            // The edge is marked as a project edge if any of the parallel edges to this target is
            // a project reference. Neighbours had collapsed those parallel edges to one id.
            edges.Add(new LayoutEdge(From: sel.Id, To: d, Project: g.DependenciesOf(sel.Id).Any(e => e.Via == DependencyVia.Project && string.Equals(e.To, d, StringComparison.OrdinalIgnoreCase))));
        }

        foreach (string dependent in dependents)
        {
            edges.Add(new LayoutEdge(From: dependent, To: sel.Id, Project: g.DependentsOf(sel.Id).Any(e => e.Via == DependencyVia.Project && string.Equals(e.From, dependent, StringComparison.OrdinalIgnoreCase))));
        }

        return new GraphLayoutResult
        {
            Nodes = nodes,
            Edges = edges,
            Columns = tiers.Count,
            Rows = rows.Values.DefaultIfEmpty(0).Max(),
            Hidden = hidden
        };
    }

    /// <summary>Distinct ids other than <paramref name="self"/>, ordered case-insensitively.</summary>
    internal static IEnumerable<string> Neighbours(IEnumerable<string> ids, string self) =>
        ids.Where(i => !string.Equals(i, self, StringComparison.OrdinalIgnoreCase))
           .Distinct(StringComparer.OrdinalIgnoreCase)
           .OrderBy(i => i, StringComparer.OrdinalIgnoreCase);
}
