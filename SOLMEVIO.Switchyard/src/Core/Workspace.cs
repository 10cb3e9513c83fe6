using System;
using System.Linq;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Scanning;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Core;

/// <summary>
/// A discovered workspace: its settings plus the dependency graph built over
/// them. Built once, queried through its methods.
/// </summary>
public sealed partial class Workspace
{
    /// <summary>
    /// Private so a workspace is only made through Load, with settings and graph built together.
    /// </summary>
    private Workspace(WorkspaceSettings settings, DependencyGraph graph, int rootsScanned)
    {
        Settings = settings;
        Graph = graph;
        RootsScanned = rootsScanned;
    }

    public WorkspaceSettings Settings { get; }
    public DependencyGraph Graph { get; }
    public int RootsScanned { get; }

    public static Workspace Load(WorkspaceSettings settings)
    {
        // Scanning works on a clone, so later changes to the caller's settings never reach this
        // workspace.
        var resolved = settings.Clone();
        // The scan runs first because the graph and the root count both come from its result.
        var scan = ProjectScanner.Scan(resolved);
        return new Workspace(resolved, GraphBuilder.Build(scan, resolved), scan.RootsScanned);
    }

    public BuildOrderResult BuildOrder(bool packagesOnly = false) => Analysis.BuildOrder.Compute(Graph, packagesOnly);

    public VersionReport Versions() => VersionAnalyzer.Analyze(Graph);

    public UnusedResult Unused() => UnusedAnalyzer.Analyze(Graph);

    public ImpactResult Impact(string project) => ImpactAnalyzer.Analyze(Graph, Resolve(project));

    /// <summary>
    /// Resolve a user query to exactly one node.
    /// Throws <see cref="ProjectLookupException"/> on no match or ambiguity.
    /// </summary>
    public ProjectNode Resolve(string query)
    {
        var matches = Graph.Find(query);
        // Exactly one match is required; several matches list their ids so the user can pick the
        // full id.
        return matches.Count switch
        {
            0 => throw new ProjectLookupException($"No project matches '{query}'."),
            1 => matches[0],
            _ => throw new ProjectLookupException($"'{query}' matches several projects: {string.Join(", ", matches.Select(n => n.Id))}. Use the full id."),
        };
    }
}

public sealed class ProjectLookupException(string message) : Exception(message);
