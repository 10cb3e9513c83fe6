using System.Collections.Generic;
using System.Linq;
using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Analysis;

/// <summary>
/// Blast radius of one target: what depends on it transitively, and what it
/// overrides transitively.
/// </summary>
public sealed record ImpactResult(
    ProjectNode Target,
    IReadOnlyList<ProjectNode> Dependents,  // rebuild if target changes
    IReadOnlyList<ProjectNode> Overridden
);

/// <summary>
/// Both lists come from graph traversal of the target; the analyzer adds no filtering of its own.
/// </summary>
public static class ImpactAnalyzer
{
    /// <summary>
    /// ToList snapshots both traversals so the result does not re-enumerate the graph.
    /// </summary>
    public static ImpactResult Analyze(DependencyGraph graph, ProjectNode target)
        => new(target, graph.TransitiveDependents(target).ToList(), graph.TransitiveOverrides(target).ToList());
}
