/*
 * Finds packages nothing still uses: those with no dependents are roots, then repeated passes mark
 * any package whose dependents are all already marked, until a pass adds none. Each result entry
 * lists its distinct dependent ids, and both groups are sorted by id ignoring case.
 */
using System.Collections.Generic;
using System.Linq;
using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Analysis;

public static class UnusedAnalyzer
{
    public static UnusedResult Analyze(DependencyGraph graph)
    {
        List<ProjectNode> packages = graph.Nodes.Where(n => n.Kind == NodeKind.Package).ToList();
        List<ProjectNode> roots = packages.Where(n => graph.DependentsOf(n.Id).Count == 0).ToList();

        // Ids compare case-insensitively, so a dependent id that differs only in case still counts
        // as dead.
        HashSet<string> dead = new(roots.Select(n => n.Id), StringComparer.OrdinalIgnoreCase);
        List<ProjectNode> cascaded = [];

        bool changed = true;
        // A new mark can clear a package already visited in this pass, as when root A marks B and
        // then B marks C, hence the repeat.
        while (changed)
        {
            changed = false;
            foreach (ProjectNode package in packages)
            {
                if (dead.Contains(package.Id))
                {
                    continue;
                }

                IReadOnlyList<GraphEdge> incoming = graph.DependentsOf(package.Id);
                if (incoming.Count > 0 && incoming.All(e => dead.Contains(e.From)))
                {
                    dead.Add(package.Id);
                    cascaded.Add(package);
                    changed = true;
                }
            }
        }

        // For root entries the dependent list is always empty.
        UnusedEntry ToEntry(ProjectNode n) => new(
            NodeRef.From(n),
            graph.DependentsOf(n.Id).Select(e => e.From).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());

        // Stable, deterministic ordering: sort entries by node id, ignoring case. Roots are
        // packages nothing depends on at all; cascaded are packages whose dependents are all
        // unused packages themselves.
        List<UnusedEntry> rootEntries = roots.OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase).Select(ToEntry).ToList();
        List<UnusedEntry> cascadedEntries = cascaded.OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase).Select(ToEntry).ToList();

        return new UnusedResult(packages.Count, rootEntries, cascadedEntries);
    }
}
