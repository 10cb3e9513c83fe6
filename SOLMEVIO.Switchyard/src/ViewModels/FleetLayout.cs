using System.Globalization;

using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>The column heading of a foundation tier, as the UI writes it.</summary>
/// <remarks>Tier zero is the foundation, named in words no other tier could be. Every tier
/// above it is a number, counted from zero, so the tenth tier is 'Tier 9' and nothing else
/// is.</remarks>
public static class FleetLayout
{
    /// <summary>
    /// Every package of depth zero lands in this column; a fleet with no packages still gets its
    /// apps column at index one, since the deepest package depth then defaults to zero.
    /// </summary>
    public const string FoundationTitle = "Foundation";
    public const string AppsTitle = "Apps / services";

    public static string TierTitle(int tier) =>
        tier == 0 ? FoundationTitle : "Tier " + tier.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Lay the fleet out. Pure, and identical for the same graph every time: the same picture
    /// across scans is the whole promise behind the layout.
    /// </summary>
    public static FleetLayoutResult Build(DependencyGraph g, SecretMarks? marks = null)
    {
        // A null marks argument is treated as no project carrying any mark, so every placed node
        // gets an empty entry rather than a lookup on null.
        marks ??= SecretMarks.Empty;

        // Packages sit in columns by their depth. Every project that is not a package goes into
        // one column to the right of the deepest package.
        var maxPackageDepth = g.Nodes.Where(n => n.Kind == NodeKind.Package).Select(n => g.DepthOf(n.Id)).DefaultIfEmpty(0).Max();

        // A project with no reference to or from another project is set aside rather than drawn
        // as a node with no line to it.
        var nodes = g.Nodes.Where(n =>
            g.DependenciesOf(n.Id).Any(e => !Same(e.To, n.Id)) ||
            g.DependentsOf(n.Id).Any(e => !Same(e.From, n.Id))).ToList();
        // Isolated ids are sorted case-insensitively so the list reads the same across scans,
        // whatever order the graph yields its nodes in.
        var isolated = g.Nodes.Except(nodes).Select(n => n.Id).OrderBy(i => i, StringComparer.OrdinalIgnoreCase).ToList();

        // Every non-package kind, in-solution libraries included, shares the one column right of
        // the deepest package; with packages down to depth 2, apps land at tier 3.
        int TierOf(ProjectNode n) => n.Kind != NodeKind.Package ? maxPackageDepth + 1 : g.DepthOf(n.Id);

        // Tiers with no drawn node make no group, so column index and tier can differ: tiers 0, 1
        // and 3 become columns 0, 1 and 2.
        var byTier = nodes.GroupBy(TierOf).OrderBy(x => x.Key).ToList();

        // A barycenter sweep, so a node sits beside what it depends on and not stacked with
        // whatever happened to come first alphabetically.
        var cols = byTier.Select(x => x.Select(n => n.Id).OrderBy(i => i, StringComparer.OrdinalIgnoreCase).ToList()).ToList();
        // Rows are held as doubles so barycenter averages and current positions compare on one
        // scale.
        var row = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Rebuilds every row from current column order; it must run after each reorder or later
        // columns average stale positions.
        void ReRow()
        {
            foreach (var col in cols)
                for (var i = 0; i < col.Count; i++)
                    row[col[i]] = i;
        }
        ReRow();

        // An edge is drawn only between two nodes that are on the canvas.
        var drawn = new HashSet<string>(nodes.Select(n => n.Id), StringComparer.OrdinalIgnoreCase);

        var edges = g.Edges
            .Where(e => !Same(e.From, e.To) && drawn.Contains(e.From) && drawn.Contains(e.To))
            .GroupBy(e => (e.From.ToLowerInvariant(), e.To.ToLowerInvariant()))
            .Select(grp => new FleetEdge(grp.First().From, grp.First().To,
                grp.Any(e => e.Via == DependencyVia.Project)))
            .OrderBy(e => e.From, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.To, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Each node is pulled towards the average row of what it depends on, over three sweeps.
        // Three passes is a fixed count, not run to convergence, so the result stays bounded and
        // repeatable.
        for (var pass = 0; pass < 3; pass++)
        {
            for (var c = 0; c < cols.Count; c++)
            {
                // Barycenters for a column are all computed before it is reordered, so moving one
                // node cannot shift its neighbours' targets mid-column.
                var bary = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var id in cols[c])
                {
                    // Dependencies off the canvas have no row and are skipped, as are
                    // self-references, so neither pulls a node.
                    var dependencyRows = g.DependenciesOf(id)
                        .Where(e => row.ContainsKey(e.To) && !Same(e.To, id))
                        .Select(e => row[e.To]).ToList();
                    // A node with nothing to average keeps its current row; one depending on rows
                    // 0 and 3 gets 1.5.
                    bary[id] = dependencyRows.Count == 0 ? row[id] : dependencyRows.Average();
                }
                // The case-insensitive id tie-break keeps equal barycenters in a fixed order,
                // which keeps the layout identical for the same graph.
                cols[c] = cols[c].OrderBy(id => bary[id]).ThenBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
                ReRow();
            }
        }

        var placed = new List<FleetNode>();
        for (var c = 0; c < cols.Count; c++)
            for (var r = 0; r < cols[c].Count; r++)
            {
                var n = g.Get(cols[c][r]);
                placed.Add(new FleetNode(n.Id, n.Id, n.Kind, TierOf(n), c, r,
                    marks.Get(n.Id), n.VersionState != VersionState.Ok && n.Kind != NodeKind.InSolutionLibrary));
            }

        // Columns are matched to byTier by index, which works only because cols was built from
        // byTier in the same order.
        var columns = byTier.Select((x, i) => new FleetColumn(i, x.Key,
            x.Key == maxPackageDepth + 1 ? AppsTitle : TierTitle(x.Key), cols[i].Count)).ToList();

        return new FleetLayoutResult
        {
            Nodes = placed,
            Edges = edges,
            Columns = columns,
            Rows = cols.Select(c => c.Count).DefaultIfEmpty(0).Max(),
            Isolated = isolated,
        };
    }

    /// <summary>
    /// Ids compare case-insensitively everywhere here, matching the dictionaries and sets keyed by
    /// id.
    /// </summary>
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
