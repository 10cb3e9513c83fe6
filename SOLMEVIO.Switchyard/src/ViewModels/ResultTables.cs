/*
 * Converts the analysis results into TableModel grids and short summary strings for display. Each
 * table method declares its columns and then hands SetRows a lazily built sequence of TableRow
 * values, each carrying an id beside its cells. Enum-to-word helpers and invariant integer
 * formatting are shared, so the same value reads the same in every grid and summary. The class
 * holds no state, so the methods can be called in any order. Projects is the one method that
 * combines two results: the graph's nodes and the build order's tiers.
 */
using System.Globalization;

using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Api;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Secrets;
using SOLMEVIO.Switchyard.Core.Settings;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// Turns the analysis results into the grids shown in the Results pane.
/// </summary>
public static class ResultTables {

    /// <summary>
    /// Formats with the invariant culture so digits never pick up locale-specific characters,
    /// whatever culture the user runs under.
    /// </summary>
    private static string I(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The discard arm catches every value not listed above, so any kind other than Package or
    /// InSolutionLibrary is shown as "app".
    /// </summary>
    public static string KindText(NodeKind k) => k switch {
        NodeKind.Package => "package",
        NodeKind.InSolutionLibrary => "in-solution library",
        _ => "app",
    };

    /// <summary>
    /// Any state other than Ok or Missing falls through to "placeholder".
    /// </summary>
    public static string VersionStateText(VersionState s) => s switch {
        VersionState.Ok => "ok",
        VersionState.Missing => "missing",
        _ => "placeholder",
    };

    /// <summary>
    /// Any action other than Republish or RebuildWithSolution reads "rebuild and deploy".
    /// </summary>
    public static string NextText(NextAction a) => a switch {
        NextAction.Republish => "republish",
        NextAction.RebuildWithSolution => "rebuilds with its solution",
        _ => "rebuild and deploy",
    };

    // ----------------------------------------------------------------- projects

    public static TableModel Projects(ScanResult r) {
        // Maps project id to tier number, case-insensitively, so the Tier cell can be looked up
        // per node. If an id appeared in two tiers, the later tier would win.
        var tierOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var tier in r.BuildOrder.Tiers) {
            foreach (var p in tier.Projects) {
                tierOf[p.Id] = tier.Number;
            }
        }

        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("Kind", 1.5),
            new TableColumn("Version", 1.2),
            new TableColumn("Version state", 1.2),
            new TableColumn("Tier", 0.6, true),
            new TableColumn("Target framework", 1.3),
            new TableColumn("Package id", 3),
            new TableColumn("Repo", 1.5),
            new TableColumn("Flags", 3),
        ]);

        // Rows are sorted by id, ignoring case, rather than kept in graph order. A node missing
        // from every tier gets an empty Tier cell. Flag codes are joined with "; ".
        t.SetRows(r.Graph.Nodes.OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase).Select(n =>
            new TableRow([
                n.Id,
                KindText(n.Kind),
                n.Version ?? "",
                VersionStateText(n.VersionState),
                tierOf.TryGetValue(n.Id, out var tier) ? I(tier) : "",
                n.TargetFramework ?? "",
                n.PackageId ?? "",
                n.Repo,
                string.Join("; ", n.Flags.Select(f => f.Code.ToString())),
            ], n.Id)));
        return t;
    }

    // ---------------------------------------------------------------- impact

    public static TableModel ImpactDirect(ImpactResult r) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("Kind", 1.5),
            new TableColumn("Pins now", 2),
            new TableColumn("Then", 2),
            new TableColumn("Tier", 0.6, true),
        ]);
        // Rows keep the order of r.Direct. Pins are joined with ", " into one cell.
        t.SetRows(r.Direct.Select(e => new TableRow([
            e.Node.Id,
            KindText(e.Node.Kind),
            string.Join(", ", e.Pins),
            NextText(e.Next),
            I(e.Tier),
        ], e.Node.Id)));
        return t;
    }

    public static TableModel ImpactCascade(ImpactResult r) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("Kind", 1.5),
            new TableColumn("Through", 3),
            new TableColumn("Shortest path", 5),
            new TableColumn("Then", 2),
            new TableColumn("Tier", 0.6, true),
        ]);
        // The path is joined with " -> ", so a path of A, B, C reads "A -> B -> C".
        t.SetRows(r.Cascade.Select(e => new TableRow([
            e.Node.Id,
            KindText(e.Node.Kind),
            string.Join(", ", e.Via),
            string.Join(" -> ", e.Path),
            NextText(e.Next),
            I(e.Tier),
        ], e.Node.Id)));
        return t;
    }

    public static TableModel ImpactChecklist(ImpactResult r) {
        var t = new TableModel([
            new TableColumn("Order", 0.6, true),
            new TableColumn("Project", 3),
            new TableColumn("Bump package references", 4),
            new TableColumn("Via project references", 3),
            new TableColumn("Then", 2),
            new TableColumn("Note", 3),
        ]);
        // Counter for the Order column. The pre-increment inside Select numbers rows 1, 2, 3 in
        // the order the checklist is enumerated.
        var n = 0;
        t.SetRows(r.Checklist.Select(s => new TableRow([
            I(++n),
            s.Node.Id,
            string.Join(", ", s.BumpReferences),
            string.Join(", ", s.ProjectReferences),
            NextText(s.Next),
            s.OnlyIfChangeFlowsThrough ? "only if the change shows in its public API or contract" : "",
        ], s.Node.Id)));
        return t;
    }

    public static TableModel ImpactNotAffected(DependencyGraph graph, IEnumerable<string> ids) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("Kind", 1.5),
            new TableColumn("Repo", 2),
            new TableColumn("Version", 1.2),
        ]);
        // OfType<ProjectNode> drops null results, so ids that TryGet does not resolve to a node
        // produce no row.
        t.SetRows(ids.Select(graph.TryGet).OfType<ProjectNode>().Select(n => new TableRow([
            n.Id, KindText(n.Kind), n.Repo, n.Version ?? "",
        ], n.Id)));
        return t;
    }

    /// <summary>
    /// The lines shown under the impact tables: manual link notes, problems about the
    /// targeted node, and the unaffected tally.
    /// </summary>
    public static IReadOnlyList<string> ImpactNotes(ImpactResult r) {
        var notes = new List<string>();
        // Manual links come first, then problems. The unaffected tally is always added last, even
        // when there are no links or problems. The " - note" suffix is added only when the note
        // has non-whitespace text.
        foreach (ManualEdge e in r.RuntimeLinks) {
            notes.Add($"Manual link ({e.Kind}): {e.From} -> {e.To}{(string.IsNullOrWhiteSpace(e.Note) ? "" : " - " + e.Note)}");
        }
        foreach (var p in r.TargetProblems) {
            notes.Add("Problem with this project: " + p);
        }
        notes.Add($"{r.Unaffected} project(s) are not affected.");
        return notes;
    }

    // ------------------------------------------------------------- buildorder

    public static TableModel BuildOrder(BuildOrderResult r) {
        // Collects every id that appears in any cycle, ignoring case, so each build-order row can
        // be marked as part of a loop.
        var inLoop = new HashSet<string>(r.Cycles.SelectMany(c => c), StringComparer.OrdinalIgnoreCase);

        var t = new TableModel([
            new TableColumn("Tier", 0.6, true),
            new TableColumn("Project", 3),
            new TableColumn("Kind", 1.5),
            new TableColumn("Package id", 3),
            new TableColumn("Version", 1.2),
            new TableColumn("Note", 2),
        ]);

        // Flattens the tiers in their given order, so the rows run tier by tier and each row
        // repeats its tier's number.
        t.SetRows(r.Tiers.SelectMany(tier => tier.Projects.Select(p => new TableRow([
            I(tier.Number),
            p.Id,
            KindText(p.Kind),
            p.PackageId ?? "",
            p.Version ?? "",
            inLoop.Contains(p.Id) ? "part of a dependency loop" : "",
        ], p.Id))));
        return t;
    }

    /// <summary>
    /// Produces one line per cycle. For example, the cycle A, B reads "Dependency loop: A &lt;-&gt;
    /// B".
    /// </summary>
    public static IReadOnlyList<string> CycleLines(BuildOrderResult r) =>
        r.Cycles.Select(c => "Dependency loop: " + string.Join(" <-> ", c)).ToList();

    public static string BuildOrderSummary(BuildOrderResult r) {
        // The loop clause appears only when at least one cycle exists. For example, three tiers of
        // 2, 5 and 1 projects, 4 not in the chain and no cycles read "3 tier(s), 8 project(s) in
        // the chain, 4 standalone or not in the chain.".
        var loops = r.Cycles.Count > 0 ? $", {r.Cycles.Count} DEPENDENCY LOOP(S)" : "";
        return $"{r.Tiers.Count} tier(s), {r.Tiers.Sum(t => t.Projects.Count)} project(s) in the chain, "
            + $"{r.NotInChain.Count} standalone or not in the chain{loops}.";
    }

    // --------------------------------------------------------------- versions

    public static TableModel VersionProblems(VersionReport r) {
        var t = new TableModel([
            new TableColumn("Problem", 2),
            new TableColumn("Project", 3),
            new TableColumn("Kind", 1.5),
            new TableColumn("Detail", 6),
            new TableColumn("Dependents", 0.8, true),
        ]);
        t.SetRows(r.Problems.Select(p => new TableRow([
            p.Problem.ToString(),
            p.NodeId,
            KindText(p.Kind),
            p.Detail,
            I(p.Dependents),
        ], p.NodeId)));
        return t;
    }

    public static TableModel VersionFloors(VersionReport r) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("New version must be greater than", 2),
            new TableColumn("Evidence", 6),
        ]);
        // A null floor value shows "(nothing pinned)". The Evidence entries come before the
        // DateStyle entries in the same "; "-joined cell.
        t.SetRows(r.Floors.Select(f => new TableRow([
            f.NodeId,
            f.Value ?? "(nothing pinned)",
            string.Join("; ", f.Evidence.Concat(f.DateStyle)),
        ], f.NodeId)));
        return t;
    }

    public static TableModel Unused(UnusedResult r) {
        // Local helper that gives each entry's row the same reason text in the first column.
        IEnumerable<TableRow> Rows(IEnumerable<UnusedEntry> es, string why) =>
            es.Select(e => new TableRow([
                why, e.Node.Id, e.Node.PackageId ?? "", e.Node.Version ?? "",
                string.Join(", ", e.UsedBy),
            ], e.Node.Id));

        var t = new TableModel([
            new TableColumn("Why unused", 2),
            new TableColumn("Package", 3),
            new TableColumn("Package id", 3),
            new TableColumn("Version", 1.2),
            new TableColumn("Used only by", 4),
        ]);
        // Packages referenced by nothing are listed first, then packages used only by those.
        t.SetRows(Rows(r.ReferencedByNothing, "referenced by nothing")
                .Concat(Rows(r.OnlyUsedByUnused, "only used by unused packages")));
        return t;
    }

    public static string UnusedSummary(UnusedResult r) =>
        $"{r.ReferencedByNothing.Count} of {r.TotalPackages} package(s) are referenced by nothing here, "
        + $"{r.OnlyUsedByUnused.Count} more only by those. "
        + "\"Unused\" only means unused under the scanned roots: a project that is not cloned "
        + "here may still use them.";

    // --------------------------------------------------------------------- api

    public static TableModel ApiCoverage(ApiReport r) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("Package id", 3),
            new TableColumn("Version", 1.2),
            new TableColumn("Types", 0.8, true),
            new TableColumn("Exposed methods", 1.2, true),
            new TableColumn("Documented", 1.2, true),
            new TableColumn("Coverage", 1.0, true),
            new TableColumn("Parse errors", 1.0, true),
        ]);
        t.SetRows(r.Packages.Select(p => new TableRow([
            p.Id,
            p.PackageId ?? "",
            p.Version ?? "",
            I(p.Stats.ExposedTypes),
            I(p.Stats.ExposedMethods),
            I(p.Stats.ExposedMethodsDocumented),
            p.Stats.CoverageText,
            I(p.ParseErrors),
        ], p.Id)));
        return t;
    }

    public static TableModel ApiUndocumented(ApiReport r) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("Type", 4),
            new TableColumn("Member", 4),
            new TableColumn("Kind", 1.0),
            new TableColumn("File", 4),
            new TableColumn("Line", 0.6, true),
        ]);
        // One row per undocumented exposed method, keyed by the package id rather than the member.
        // The File cell falls back to the type's file when the member's file is null or empty.
        t.SetRows(r.Packages.SelectMany(p => p.UndocumentedExposedMethods().Select(x => new TableRow([
            p.Id,
            x.Type.Name,
            x.Member.Signature,
            x.Member.Kind,
            string.IsNullOrEmpty(x.Member.File) ? x.Type.File : x.Member.File,
            I(x.Member.Line),
        ], p.Id))));
        return t;
    }

    public static string ApiSummary(ApiReport r) {
        // The summary reads from the report's totals, not from a sum over the per-package rows.
        ApiStats s = r.Totals;
        return $"{r.Packages.Count} package(s), {s.ExposedTypes} exposed type(s). "
            + $"Documentation coverage: {s.ExposedMethodsDocumented} of {s.ExposedMethods} exposed methods ({s.CoverageText}).";
    }

    // ------------------------------------------------------------------ status

    public static TableModel Secrets(SecretReport r) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("File", 5),
            new TableColumn("Line", 0.6, true),
            new TableColumn("Rule", 2.5),
            new TableColumn("Severity", 1.0),
            new TableColumn("Kind", 0.6),
            new TableColumn("What it means", 4),
        ]);
        // A line number of zero or less is left blank. The badge is wrapped in brackets, matching
        // the [S] and [F] markers used in the summary.
        t.SetRows(r.Projects.SelectMany(p => p.Findings.Select(f => new TableRow([
            p.Id,
            f.File,
            f.Line > 0 ? I(f.Line) : "",
            f.Rule,
            f.Severity.ToString(),
            "[" + f.Badge + "]",
            f.Description,
        ], p.Id))));
        return t;
    }

    /// <summary>
    /// Plain-language summary. It never repeats a value.
    /// </summary>
    public static string SecretsSummary(SecretReport r) {
        // The ignore-list clause appears only when the ignore list hid at least one finding.
        var ignored = r.Ignored > 0 ? $", {r.Ignored} hidden by the ignore list" : "";
        return $"{r.Projects.Count} of {r.ProjectsScanned} project(s) flagged: "
            + $"{r.HardCoded} hard-coded [S], {r.FromFile} from files [F]{ignored}. "
            + "This lists where, never the value. "
            + "Anything found is already in git history: rotate it, then move it out of the repo.";
    }

    /// <summary>
    /// Release reads "release" only for apps and "rebuild" for every other kind. Any state not
    /// listed reads "cascade".
    /// </summary>
    public static string StateText(ProjectStatus s) => s.State switch {
        StatusState.Ok => "ok",
        StatusState.Update => "update",
        StatusState.Release => s.Kind == NodeKind.App ? "release" : "rebuild",
        _ => "cascade",
    };

    public static TableModel Status(StatusReport r) {
        var t = new TableModel([
            new TableColumn("Project", 3),
            new TableColumn("Kind", 1.3),
            new TableColumn("Status", 1.0),
            new TableColumn("Reason", 7),
            new TableColumn("Branch", 1.5),
            new TableColumn("Left out", 0.8),
            new TableColumn("Notes", 4),
        ]);
        // States other than Ok get sort key 0 and come first. Within each group, rows are ordered
        // by node id, ignoring case.
        t.SetRows(r.Projects
            .OrderBy(p => p.State == StatusState.Ok ? 1 : 0)
            .ThenBy(p => p.NodeId, StringComparer.OrdinalIgnoreCase)
            .Select(p => new TableRow([
                p.NodeId,
                KindText(p.Kind),
                StateText(p),
                p.Why,
                p.Branch ?? "",
                p.Excluded ? "yes" : "",
                string.Join("; ", p.Notes),
            ], p.NodeId)));
        return t;
    }
}
