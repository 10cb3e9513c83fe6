using System.Collections.Generic;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Core.Analysis;

/// <summary>One node affected by a change, and what to do there. Via lists the dependency edge kinds on
/// the path from the target.</summary>
public sealed record ImpactEntry(
    NodeRef Node,
    NextAction Next,
    IReadOnlyList<string> Pins,
    IReadOnlyList<string> Path,
    IReadOnlyList<string> Via,
    int Tier);

/// <summary>A concrete instruction for one node: the references to bump, the project references to set,
/// and whether the step applies only if the change flows through that node.</summary>
public sealed record ChecklistStep(
    NodeRef Node,
    IReadOnlyList<string> BumpReferences,
    IReadOnlyList<string> ProjectReferences,
    NextAction Next,
    bool OnlyIfChangeFlowsThrough);

/// <summary>
/// Outcome of analysing one change to Target. Nodes hit directly go in Direct and nodes reached
/// further along go in Cascade. Unaffected holds only a count, with no entries. TargetProblems
/// lists issues found with the changed component itself, not with its dependents.
/// </summary>
public sealed record ImpactResult(
    NodeRef Target,
    IReadOnlyList<ImpactEntry> Direct,
    IReadOnlyList<ImpactEntry> Cascade,
    IReadOnlyList<ChecklistStep> Checklist,
    IReadOnlyList<ManualEdge> RuntimeLinks,
    int Unaffected,
    IReadOnlyList<string> TargetProblems);
