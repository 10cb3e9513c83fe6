/*
 * Defines the progress report for a scan in progress and the ScanResult object that holds every
 * report from a finished scan. The graph and project count are derived from the workspace rather
 * than stored separately.
 */
using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Api;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Secrets;

namespace SOLMEVIO.Switchyard.ViewModels;

public sealed record ScanProgress(string Stage, string Detail, double Fraction);

/// <summary>
/// Everything one pass of the solution scan produces, held in one place.
/// </summary>
public sealed class ScanResult {
    public required Workspace Workspace { get; init; }
    public required BuildOrderResult BuildOrder { get; init; }
    public required VersionReport Versions { get; init; }
    public required UnusedResult Unused { get; init; }
    public required ApiReport Api { get; init; }
    /// <summary>
    /// The only report that is not required, so it can be absent; readers must handle null.
    /// </summary>
    public SecretReport? Secrets { get; init; }
    public required List<string> Warnings { get; init; }
    public TimeSpan Duration { get; init; }
    public DateTime FinishedAt { get; init; }

    /// <summary>
    /// Delegates to the workspace, so it always matches the graph the scan used.
    /// </summary>
    public DependencyGraph Graph => Workspace.Graph;
    public int ProjectCount => Graph.Nodes.Count;
}
