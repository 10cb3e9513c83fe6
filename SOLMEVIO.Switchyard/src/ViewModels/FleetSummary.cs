/*
 * Builds the one summary line for a scan by counting nodes of three kinds and all edges, picking
 * singular or plural words per count, and adding the finish time in a culture-independent format.
 */
using System.Globalization;

using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>The one line at the top of the canvas: how many things the picture is of.</summary>
public static class FleetSummary
{
    public static string Line(ScanResult r)
    {
        var g = r.Graph;
        var packages = g.Nodes.Count(n => n.Kind == NodeKind.Package);
        var apps = g.Nodes.Count(n => n.Kind == NodeKind.App);
        var libs = g.Nodes.Count(n => n.Kind == NodeKind.InSolutionLibrary);

        // The library part appears only when one exists, so 3 packages, 1 app and no libraries
        // gives "3 packages, 1 app".
        var fleet = $"{packages} {(packages == 1 ? "package" : "packages")}, {apps} {(apps == 1 ? "app" : "apps")}"
            + (libs > 0 ? $", {libs} in-solution {(libs == 1 ? "library" : "libraries")}" : "");

        return $"{g.Nodes.Count} {(g.Nodes.Count == 1 ? "project" : "projects")} ({fleet}) · "
             + $"{g.Edges.Count} {(g.Edges.Count == 1 ? "reference" : "references")} · "
             + $"scanned {r.FinishedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}";
    }
}
