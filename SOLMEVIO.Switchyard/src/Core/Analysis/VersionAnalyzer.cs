/*
 * Turns a dependency graph into a sorted list of version problems and a list of version floors. It
 * first gathers the concrete package pins that consumers place on each node. It then checks each
 * node's own version, its incoming pins and its flags. Next it walks package edges for pins older
 * than the target's declared version. The local Add helper feeds one shared problem list, which is
 * sorted at the end.
 */
using SOLMEVIO.Switchyard.Core.Graph;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLMEVIO.Switchyard.Core.Analysis;

public static class VersionAnalyzer
{
    public static VersionReport Analyze(DependencyGraph graph)
    {
        var problems = new List<VersionProblem>();
        var floors = new List<VersionFloor>();

        // There is one list per node id, so the lookup for each node further down always finds a
        // list. ToDictionary throws if two node ids differ only by case.
        Dictionary<string, List<PinInfo>> pinsOf = graph.Nodes.ToDictionary(n => n.Id, _ => new List<PinInfo>(),
                                                                            StringComparer.OrdinalIgnoreCase);
        foreach (var node in graph.Nodes)
        {
            foreach (var d in node.Dependencies)
            {
                // Only package edges with a non-empty, non-floating pin are counted; project
                // references and floating ranges add nothing.
                if (d.Via == DependencyVia.Package && d.To is not null && !string.IsNullOrEmpty(d.Pin) && !d.Floating)
                    pinsOf[d.To].Add(new PinInfo(node.Id, d.Pin));
            }
        }

        foreach (var node in graph.Nodes)
        {
            // The three branches are exclusive, so only a node in neither Missing nor Placeholder
            // state with a version is checked for a date-style version, e.g. 2024.3.1 (major >=
            // 100) or 1.2024 (minor >= 1000).
            if (node.VersionState == VersionState.Missing)
                Add(node, VersionProblemKind.Missing, "no <Version> element");
            else if (node.VersionState == VersionState.Placeholder)
                Add(node, VersionProblemKind.Placeholder, $"version {node.Version}");
            else if (node.Version is not null)
            {
                var v = ParsedVersion.Parse(node.Version);
                if (v is not null && v.IsDateStyle)
                    Add(node, VersionProblemKind.DateStyleVersion, $"version {node.Version} sorts above every normal x.y.z version");
            }

            var pins = pinsOf[node.Id];
            var datePinned = new List<string>();
            VersionKey? highestPinned = null;
            var sources = new List<string>();

            foreach (var p in pins)
            {
                var key = VersionUtil.Key(p.Pin);
                // && binds tighter than ||, so this keeps the largest non-null key. A null key
                // (date-style or unparseable) never replaces it. Pins 1.9.0, 1.10.0 and 2024.1.0
                // give 1.10.0.
                if (key is not null && highestPinned is null || key is { } k && highestPinned is { } hp && k.CompareTo(hp) > 0)
                    highestPinned = key;
                // Only pins that Key rejected and that start with 20dd are reported; 150.0.0 also
                // has no key but is not reported.
                if (key is null && VersionUtil.LooksLikeYear(p.Pin))
                    datePinned.Add($"consumer {p.By} pins date-style {p.Pin}");
            }

            if (highestPinned is { } highest)
                sources.Add($"highest version pinned by a consumer: {highest}");

            if (datePinned.Count > 0)
                Add(node, VersionProblemKind.PinnedDateStyle, string.Join("; ", datePinned));

            // Floors are recorded only for Missing or Placeholder nodes. With no comparable pin
            // the floor is null and the sources are empty.
            if (node.VersionState is not VersionState.Ok)
                floors.Add(new VersionFloor(node.Id, highestPinned?.ToString(), sources, pins, datePinned));

            foreach (var flag in node.Flags)
            {
                // Only three flag codes map to a problem; NoVersion and any other code give null
                // and are skipped.
                VersionProblemKind? kind = flag.Code switch
                {
                    FlagCode.Floating => VersionProblemKind.Floating,
                    FlagCode.DuplicatePackageId => VersionProblemKind.DuplicatePackageId,
                    FlagCode.UnresolvedInternalPackage => VersionProblemKind.UnresolvedInternalPackage,
                    _ => null
                };
                if (kind is not null)
                    Add(node, kind.Value, flag.Message);
            }

            // A package with more than two distinct pins (case-insensitive) is reported. They are
            // listed in string order, so 1.10.0 comes before 1.9.0.
            if (node.Kind == NodeKind.Package)
            {
                var distinct = pins.Select(p => p.Pin).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
                if (distinct.Count > 2)
                    Add(node, VersionProblemKind.ManyPins, $"{distinct.Count} different pinned versions: {string.Join(", ", distinct)}");
            }
        }

        // A pin behind what the source file says; needs the version key on both ends of an edge
        foreach (var edge in graph.Edges)
        {
            // Project and floating edges are skipped. A target whose version is not Ok is skipped
            // too, since there is no real version to compare against.
            if (edge.Via != DependencyVia.Package || edge.Floating) continue;
            var target = graph.Get(edge.To);
            if (target.VersionState is not VersionState.Ok) continue;
            var said = VersionUtil.Key(target.Version);
            var pinned = VersionUtil.Key(edge.Pin);
            if (said is not null && pinned is not null && pinned.Value.CompareTo(said.Value) < 0)
                Add(graph.Get(edge.From), VersionProblemKind.PinnedBehindSource, $"pins {target.PackageId ?? target.Id} {edge.Pin}, but its source says {target.Version}");
        }

        // Kinds sort in enum declaration order. Within Missing and Placeholder, rows with more
        // dependents come first; other kinds tie at 0 and fall through to node id, then detail.
        var ordered = problems
            .OrderBy(p => p.Problem)
            .ThenByDescending(p => p.Problem is VersionProblemKind.Missing or VersionProblemKind.Placeholder ? p.Dependents : 0)
            .ThenBy(p => p.NodeId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Detail, StringComparer.Ordinal)
            .ToList();

        return new VersionReport(ordered, floors.OrderBy(f => f.NodeId, StringComparer.OrdinalIgnoreCase).ToList());

        // Dependents are counted by distinct consuming node, case-insensitive, so a consumer with
        // two edges to n counts once.
        void Add(ProjectNode n, VersionProblemKind k, string detail)
        {
            problems.Add(new VersionProblem(n.Id, n.Kind, k, detail,
                                            graph.DependentsOf(n.Id).Select(e => e.From).Distinct(StringComparer.OrdinalIgnoreCase).Count()));
        }
    }
}
