using Graph = SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Analysis;

public sealed record Tier(int Number, IReadOnlyList<Graph.NodeRef> Projects);

public sealed record BuildOrderResult(
    IReadOnlyList<Tier> Tiers,
    IReadOnlyList<IReadOnlyList<string>> Cycles,
    IReadOnlyList<Graph.NodeRef> NotInChain);

public static class BuildOrder
{
    /// <summary>Layered build order. Excludes InSolutionLibrary nodes (they have no own order).</summary>
    public static BuildOrderResult Compute(Graph.DependencyGraph graph, bool packagesOnly = false)
    {
        // A node is kept only if it is not an InSolutionLibrary, has at least one edge or is a
        // Package, and is a Package when packagesOnly is set.
        bool Included(Graph.ProjectNode n)
        {
            if (n.Kind == Graph.NodeKind.InSolutionLibrary) return false;
            // nodes with no edges do not belong to any chain, unless they are packages
            var solo = graph.DependenciesOf(n.Id).Count == 0 && graph.DependentsOf(n.Id).Count == 0;
            if (solo && n.Kind != Graph.NodeKind.Package)
                return false;
            if (packagesOnly && n.Kind != Graph.NodeKind.Package) return false;
            return true;
        }

        var chained = graph.Nodes.Where(Included).ToList();
        // One tier per distinct depth, in ascending depth order. Tier numbers are the depths
        // themselves, so they can skip values when packagesOnly drops a whole depth.
        var tiers = chained
            .GroupBy(n => graph.DepthOf(n.Id))
            .OrderBy(g => g.Key)
            .Select(g => new Tier(g.Key,
                g.OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase).Select(Graph.NodeRef.From).ToList()))
            .ToList();

        // Gets every node Included rejected except InSolutionLibrary ones, so those never show up
        // in either list. With packagesOnly it stays empty: every package has a tier, and the
        // other kinds are left out on purpose, not for lack of a chain.
        var notInChain = graph.Nodes.Where(n => !packagesOnly && !Included(n) && n.Kind != Graph.NodeKind.InSolutionLibrary)
            .OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase).Select(Graph.NodeRef.From).ToList();

        // Cycles are passed through from the graph unchanged and do not depend on packagesOnly.
        return new BuildOrderResult(tiers, graph.Cycles, notInChain);
    }
}
