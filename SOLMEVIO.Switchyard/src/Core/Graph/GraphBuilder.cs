/*
 * Turns a discovery pass into a dependency graph. Ids are assigned first; then each packable
 * project is indexed under its normalized package id, and one preferred producer is picked per id.
 * Next, project references and internal package references become outgoing dependencies. The
 * per-project flags, dependencies and consumed-id set fill up during that pass, and all of it must
 * finish before nodes are classified, because a node's kind depends on whether anything references
 * it. Warnings about manual edges and cycles are added last, since they need the constructed
 * graph.
 */
using System.Text.RegularExpressions;
using SOLMEVIO.Switchyard.Core.Scanning;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Core.Graph;

/// <summary>
/// Constructs the dependency graph from a discovery pass.
/// </summary>
public static class GraphBuilder
{
    static readonly Regex PlaceholderVersion = new(@"^0(\.0){1,3}$", RegexOptions.Compiled);

    public static DependencyGraph Build(
        ScanResult scan,
        WorkspaceSettings settings)
    {
        // An explicit IsPackable of false always wins. Otherwise any of the three signals makes a
        // package, so a project with IsPackable unset and no PackageId or GeneratePackageOnBuild
        // is not one.
        bool IsPackage(ScannedProject p) =>
            p.IsPackable is false ? false :
            p.GeneratePackageOnBuild || p.PackageId is not null || p.IsPackable == true;

        // Without a PackageId, the package id falls back to the project name.
        string EffectiveId(ScannedProject p) => p.PackageId ?? p.Name;

        // Scanner warnings are copied so that this method's own additions go into a separate list.
        var warnings = new List<string>(scan.Warnings);
        var projects = scan.Projects;
        var internalRule = new InternalPackageRule(settings.InternalPrefixes, settings.InternalPackages);

        // ── Node ids ──────────────────────────────────────────────────────────
        var ids = AssignIds(projects);
        // Project references are matched by full path, ignoring case; if two scanned projects
        // share a path, the later one wins.
        var byPath = new Dictionary<string, ScannedProject>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in projects) byPath[p.FullPath] = p;

        var flags = projects.ToDictionary(p => p, _ => new List<NodeFlag>());

        // ── Which projects produce which packages ─────────────────────────────
        // Keyed by normalized id, because that is how a reference names it.
        var producers = new Dictionary<string, List<ScannedProject>>();
        foreach (var p in projects)
        {
            if (!IsPackage(p)) continue;
            var key = DependencyGraph.Normalize(EffectiveId(p));
            if (!producers.TryGetValue(key, out var list))
                producers[key] = list = [];
            list.Add(p);
        }

        // One PackageId declared by two projects: say so on both, and say to
        // which project references should go.
        var preferred = new Dictionary<string, ScannedProject>();
        foreach (var (key, candidates) in producers)
        {
            // For shared ids, the producer whose own name normalizes to the key is preferred, and
            // otherwise the first in scan order. Example: Foo.Core and Foo.Legacy both declare
            // PackageId Foo.Core, so Foo.Core wins and Foo.Legacy is flagged.
            var winner = candidates.Count == 1
                ? candidates[0]
                : candidates.FirstOrDefault(c => DependencyGraph.Normalize(c.Name) == key)
                  ?? candidates[0];

            preferred[key] = winner;

            foreach (var c in candidates)
            {
                if (ReferenceEquals(c, winner)) continue;
                flags[c].Add(new NodeFlag
                {
                    Code = FlagCode.DuplicatePackageId,
                    Message = $"Declares PackageId '{c.PackageId}', which is also the real id of {ids[winner]}. "
                            + "Building/publishing this would collide with that package."
                });
            }
        }

        // ── Edges ─────────────────────────────────────────────────────────────
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // node ids that something depends on

        var deps = projects.ToDictionary(p => p, _ => new List<Dependency>());

        foreach (var project in projects)
        {
            // Project references: along the file, no version involved.
            foreach (var raw in project.ProjectReferences)
            {
                // References to files outside the scan are dropped without a warning.
                if (!byPath.TryGetValue(raw, out var target)) continue;
                if (ReferenceEquals(target, project))
                {
                    warnings.Add(ids[project] + " references itself; ignored.");
                    continue;
                }

                deps[project].Add(new Dependency { To = ids[target], Via = DependencyVia.Project });
                // Only project references mark a target as consumed; this later separates shared
                // libraries from apps.
                consumed.Add(ids[target]);
            }

            // Package references.
            foreach (var r in project.PackageReferences)
            {
                // The lookup leaves producer null when no packable project here produces that id.
                preferred.TryGetValue(DependencyGraph.Normalize(r.Name), out var producer);

                // With ProducedPackagesAreInternal set, a reference to any locally produced
                // package counts as internal even when no prefix or name matches.
                bool isInternal = internalRule.IsInternal(r.Name)
                                   || (settings.ProducedPackagesAreInternal && producer is not null);

                // External references get neither an edge nor a floating flag.
                if (!isInternal) continue; // someone else's package

                if (producer is not null)
                {
                    if (ReferenceEquals(producer, project))
                    {
                        warnings.Add(ids[project] + " references its own package '" + r.Name + "'; ignored.");
                        continue;
                    }

                    deps[project].Add(new Dependency
                    {
                        To = ids[producer],
                        Via = DependencyVia.Package,
                        Pin = r.Version,
                        Floating = r.Floating
                    });
                }
                else
                {
                    // Keeps the edge with no target so that the stale reference stays visible, and
                    // records the package name instead.
                    deps[project].Add(new Dependency
                    {
                        To = null,
                        Via = DependencyVia.Package,
                        Pin = r.Version,
                        Floating = r.Floating,
                        UnresolvedPackage = r.Name
                    });

                    flags[project].Add(new NodeFlag
                    {
                        Code = FlagCode.UnresolvedInternalPackage,
                        Message = $"References '{r.Name}' {r.Version}, which no project here produces any more "
                                + "(renamed or retired)."
                    });
                }

                // Floating is flagged for resolved and unresolved internal references alike, but
                // not for self-references, which were skipped above.
                if (r.Floating)
                {
                    flags[project].Add(new NodeFlag
                    {
                        Code = FlagCode.Floating,
                        Message = $"'{r.Name}' uses version '{r.Version}', so restore picks whatever is newest on the feed."
                    });
                }
            }
        }

        // ── Nodes ─────────────────────────────────────────────────────────────
        var nodes = new List<ProjectNode>(projects.Count);
        foreach (var p in projects)
        {
            string id = ids[p];
            bool pkg = IsPackage(p);

            // Precedence: producing a package wins over being referenced by project. A project
            // that is neither becomes an app.
            var kind = pkg ? NodeKind.Package
                     : consumed.Contains(id) ? NodeKind.InSolutionLibrary
                     : NodeKind.App;

            // A placeholder version is recorded but, unlike a missing one, raises no flag below.
            var versionState = p.Version is null ? VersionState.Missing
                             : PlaceholderVersion.IsMatch(p.Version.Value) ? VersionState.Placeholder
                             : VersionState.Ok;

            string? packageId = null;
            if (pkg)
            {
                // What consumers reference: the preferred producer's real id.
                var chosen = preferred[DependencyGraph.Normalize(EffectiveId(p))];
                // A losing duplicate shows its project name rather than the contested id, so two
                // nodes never display the same package id.
                packageId = ReferenceEquals(chosen, p)
                    ? EffectiveId(p)
                    : p.Name; // displayed; flag explains
            }

            if (kind == NodeKind.Package && versionState == VersionState.Missing)
            {
                flags[p].Add(new NodeFlag
                {
                    Code = FlagCode.NoVersion,
                    Message = "No Version element, so it would pack as 1.0.0 - far below what consumers pin."
                });
            }

            nodes.Add(new ProjectNode
            {
                Id = id,
                Name = p.Name,
                Repo = p.Repo,
                Root = p.Root,
                RelativePath = p.RelativePath,
                FullPath = p.FullPath,
                Kind = kind,
                PackageId = packageId,
                Version = p.Version?.Value,
                VersionState = versionState,
                VersionConditional = p.Version?.Conditional ?? false,
                TargetFramework = p.TargetFramework,
                IsPackable = p.IsPackable,
                Dependencies = deps[p],
                Flags = flags[p]
            });
        }

        // Warnings below are appended after construction, because they rely on graph.Find and
        // graph.Cycles.
        var graph = new DependencyGraph(nodes, settings.ManualEdges, warnings);

        // Manual edges that reference nothing are more useful flagged than
        // silently dropped.
        foreach (var me in settings.ManualEdges)
        {
            // Each end of a manual edge is checked on its own, so an edge with both ends unmatched
            // yields two warnings.
            if (graph.Find(me.From).Count == 0)
                warnings.Add($"Manual edge: '{me.From}' matches no project.");
            if (graph.Find(me.To).Count == 0)
                warnings.Add($"Manual edge: '{me.To}' matches no project.");
        }

        foreach (var cycle in graph.Cycles)
            warnings.Add("Dependency loop between " + string.Join(", ", cycle)
                         + ": they cannot all be built before each other; they share one tier.");

        return graph;
    }

    /// <summary>
    /// Unique, readable ids. Bare project names where unambiguous, otherwise
    /// checkout-prefixed.
    /// </summary>
    static Dictionary<ScannedProject, string> AssignIds(List<ScannedProject> projects)
    {
        var ids = new Dictionary<ScannedProject, string>();
        // Names that occur more than once, compared without regard to case, are the ones needing a
        // prefix.
        var ambiguous = projects.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                                .Where(g => g.Count() > 1)
                                .Select(g => g.Key)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: two projects named Common in repos A and B become "A\Common" and "B\Common";
        // unique names stay bare.
        foreach (var p in projects)
            ids[p] = ambiguous.Contains(p.Name) ? p.Repo + "\\" + p.Name : p.Name;

        // Guard against an explicit checkout also being named like a repo.
        foreach (var dup in ids.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                               .Where(g => g.Count() > 1)
                               .SelectMany(g => g)
                               .ToList())
        {
            var root = Path.GetFileName(dup.Key.Root);
            // A root ending in a separator gives an empty file name, so the whole root is used
            // instead.
            if (root.Length == 0) root = dup.Key.Root;
            // Example: root "C:\src\lib" with "Common\Common.csproj" becomes "lib\Common\Common";
            // passing null strips the extension.
            ids[dup.Key] = root + "\\" + Path.ChangeExtension(dup.Key.RelativePath, null);
        }

        return ids;
    }
}
