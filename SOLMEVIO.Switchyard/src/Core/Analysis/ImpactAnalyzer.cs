/*
 * Works out which projects a change to one target node reaches by walking the graph's reverse
 * dependency edges breadth-first from it. Projects with an edge straight to the target become
 * direct entries, and the rest of the reached set become cascade entries that carry their path
 * back to the target. Every reached project also gets a checklist step, and the result adds the
 * manual edges naming the target, version advisories and a count of untouched nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Analysis;

/// <summary>"What happens if I deploy this?"</summary>
public static class ImpactAnalyzer
{
    public static ImpactResult Analyze(DependencyGraph graph, ProjectNode target)
    {
        var targetId = target.Id;

        // Direct dependents
        var direct = new HashSet<string>(
            graph.DependentsOf(targetId).Select(e => e.From).Where(f => !Eq(f, targetId)),
            StringComparer.OrdinalIgnoreCase);

        // Transitive dependents (BFS through the reverse edges)
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For each reached project, records the node it was first found from; the target maps to
        // null so the chain walk below stops there.
        var parent = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) { [targetId] = null };

        var q = new Queue<string>();
        q.Enqueue(targetId);     
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            foreach (var e in graph.DependentsOf(cur))
            {
                // Skipping edges that come from the target keeps it out of the reached set and
                // keeps its parent null; otherwise a cycle back to it would overwrite that null
                // and the chain walk would never end.
                if (Eq(e.From, targetId)) continue;
                // Add returns false for a project already seen, so each one is queued once and
                // cycles terminate; the first discovery, on a shortest reverse path, fixes its
                // parent.
                if (all.Add(e.From))
                {
                    parent[e.From] = cur;
                    q.Enqueue(e.From);
                }
            }
        }

        // Of those, indirect — reached the target only through another project.
        var cascade = new HashSet<string>(all.Where(i => !direct.Contains(i)),
                                               StringComparer.OrdinalIgnoreCase);

        // Sorts by the graph's depth value, then by id ignoring case, so the cascade entries and
        // the checklist share one order.
        static IEnumerable<ProjectNode> Ordered(IEnumerable<string> ids, DependencyGraph g)
            => ids.Select(g.Get)
                  .OrderBy(n => g.DepthOf(n.Id))
                  .ThenBy(n => n.Id, StringComparer.OrdinalIgnoreCase);

        // -- "Must change" -----------------------------------------------------
        var directEntries = direct.Select(graph.Get)
                                  .OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase)
                                  .Select(n => new ImpactEntry(
            NodeRef.From(n),
            ActionFor(n),
            graph.DependenciesOf(n.Id)
                 .Where(e => Eq(e.To, targetId))
                 .Select(e => e.Via == DependencyVia.Package
                                  ? (e.Floating ? e.Pin + " (floating)" : e.Pin ?? "(no version)")
                                  : "project ref")
                 .Distinct().ToList(),
            Path: new[] { n.Id, targetId },         // [subject .. target]
            Via: new[] { targetId },
            Tier: graph.DepthOf(n.Id))).ToList();

        // Direct entries above are sorted by id alone, with a two-element path and each pin or
        // 'project ref'; cascade entries list no pins and name as causes the affected projects
        // they use.
        var cascadeEntries = Ordered(cascade, graph).Select(n =>
        {
            // Walk the parent chain back to the target.
            var chain = new List<string>();
            string? at = n.Id;
            // For example, if A uses B and B uses the target T, B is found from T and A from B, so
            // A's chain is [A, B, T].
            while (at is not null) { chain.Add(at); at = parent[at]; }

            // The things it uses that are themselves in the affected set.
            var causes = graph.DependenciesOf(n.Id)
                              .Where(e => direct.Contains(e.To) || cascade.Contains(e.To))
                              .Select(e => e.To).Distinct().ToList();

            return new ImpactEntry(
                NodeRef.From(n),
                ActionFor(n),
                Array.Empty<string>(),
                Path:       chain,               // [this .. target]
                Via:        causes,
                Tier:       graph.DepthOf(n.Id));
        }).ToList();

        // -- Checklist ---------------------------------------------------------------
        var inSet = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase) { targetId };

        var checklist = Ordered(all, graph).Select(n =>
        {
            // inSet adds the target to the affected set, so edges straight to the target count as
            // changed inputs; they are then split into package and project references.
            var changed = graph.DependenciesOf(n.Id).Where(e => inSet.Contains(e.To)).ToList();

            return new ChecklistStep(
                NodeRef.From(n),
                changed.Where(e => e.Via == DependencyVia.Package).Select(e => e.To).Distinct().ToList(),
                changed.Where(e => e.Via == DependencyVia.Project).Select(e => e.To).Distinct().ToList(),
                ActionFor(n),
                !direct.Contains(n.Id));
        }).ToList();

        // Manual edges touching the target
        var manual = graph.ManualEdges
                          .Where(m => Refers(graph, m.From, targetId) || Refers(graph, m.To, targetId))
                          .ToList();

        // Advisories
        var advisories = new List<string>();
        if (target.VersionState != VersionState.Ok)
        {
            advisories.Add($"its project file has no real version ({target.Version ?? "none"})");
        }

        // Only the no-version flag carries over into advisories; other flags on the target are left out.
        advisories.AddRange(target.Flags
                                  .Where(f => f.Code is FlagCode.NoVersion)
                                  .Select(f => f.Message));
        return new ImpactResult(
            Target:           NodeRef.From(target),
            Direct:           directEntries,
            Cascade:          cascadeEntries,
            Checklist:        checklist,
            RuntimeLinks:     manual,
            Unaffected:       graph.Nodes.Count(n => !Eq(n.Id, targetId) && !all.Contains(n.Id)),
            TargetProblems:   advisories);
    }
    internal static NextAction ActionFor(ProjectNode n) => n.Kind switch
    {
        NodeKind.Package           => NextAction.Republish,
        NodeKind.InSolutionLibrary => NextAction.RebuildWithSolution,
        _                          => NextAction.RebuildAndDeploy,   // exes and projects
    };

    // -- helpers ---------------------------------------------------------------

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Does this reference name the target, or is it the same node?</summary>
    private static bool Refers(DependencyGraph graph, string name, string nodeId) =>
        graph.Find(name).Any(n => Eq(n.Id, nodeId)) || Eq(name, nodeId);
}
