using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Api;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Scanning;
using SOLMEVIO.Switchyard.Core.Secrets;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.Core;

public sealed partial class Workspace
{
    /// <summary>
    /// The public API surface of the packages, or of one named project.
    /// </summary>
    public ApiReport Api(string? project = null)
    {
        // With no project only package nodes are reported; a named project is reported even when
        // it is not a package.
        var nodes = project is null
            ? Graph.Nodes.Where(n => n.Kind == NodeKind.Package).ToList()
            : [Resolve(project)];
        var filter = new PathFilter(Settings.ExcludePatterns);

        var report = new ApiReport();
        // Sorting by id keeps package order the same across runs regardless of graph order.
        foreach (var node in nodes.OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase))
        {
            var pkg = ApiExtractor.Extract(node, node.Root, filter, Settings.MaxFileBytes);
            report.Packages.Add(pkg);
            // Per-package warnings are copied up so callers see every warning in one list.
            report.Warnings.AddRange(pkg.Warnings);
        }

        // Totals are summed after the loop so they cover every package added above.
        report.Totals = ApiStats.Sum(report.Packages.Select(p => p.Stats));
        return report;
    }

    /// <summary>One markdown reference per package into <paramref name="dir"/>.</summary>
    public static List<string> WriteApiMarkdown(ApiReport report, string dir, DateTime? generated = null)
        => ApiMarkdown.Write(report.Packages, dir, generated ?? DateTime.Now);

    /// <summary>
    /// Credentials committed in the workspace's projects, or in one named project.
    /// </summary>
    public SecretReport Secrets(string? project = null)
    {
        // Unlike the API report, this covers every node, not only packages.
        IReadOnlyList<ProjectNode> nodes = project is null
            ? Graph.Nodes
            : [Resolve(project)];
        return SecretScanner.Scan(nodes, Settings);
    }

    /// <summary>Status of the projects and packages.</summary>
    public Task<StatusReport> StatusAsync(StatusChecker checker, StatusRunOptions? options = null, CancellationToken ct = default)
        => checker.RunAsync(Graph, options, ct);
}
