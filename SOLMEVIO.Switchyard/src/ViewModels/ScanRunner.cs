/*
 * Runs every analysis over a workspace in a fixed order and packs the results into one ScanResult,
 * reporting stage, detail and a fraction from 0 to 1 as it goes. RunAsync clones the settings and
 * runs Run on a thread-pool thread. Run loads the workspace, then computes build order, versions
 * and unused packages, then merges per-package API reports and, when switched on, per-project
 * secret reports. Cancellation is checked before each stage and before each package or project.
 */
using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Api;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Secrets;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>Runs the whole analysis and returns one result object the forms can show.</summary>
public static class ScanRunner
{
    public static Task<ScanResult> RunAsync(
        WorkspaceSettings settings,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The background run works on this clone, not on the caller's settings object.
        WorkspaceSettings copy = settings.Clone();
        return Task.Run(() => Run(copy, progress, ct), ct);
    }

    public static ScanResult Run(
        WorkspaceSettings settings,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        DateTime started = DateTime.UtcNow;
        ct.ThrowIfCancellationRequested();
        Report("Reading project files", null, 0.00);

        Workspace workspace = Workspace.Load(settings);

        ct.ThrowIfCancellationRequested();
        Report("Working out build order, versions and unused packages", null, 0.30);
        BuildOrderResult buildOrder = workspace.BuildOrder();
        VersionReport versions = workspace.Versions();
        UnusedResult unused = workspace.Unused();

        List<ProjectNode> packages = workspace.Graph.Nodes
            .Where(n => n.Kind == NodeKind.Package)
            .OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The API report is built one package at a time.
        var api = new ApiReport();
        for (int i = 0; i < packages.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Spreads this stage over 0.35 to just under 0.65, e.g. 4 packages and i = 2 gives
            // 0.35 + 0.30 * 2 / 4 = 0.50.
            Report("Reading the API of each package", packages[i].Id, 0.35 + 0.30 * i / Math.Max(1, packages.Count));
            ApiReport single = workspace.Api(packages[i].Id);
            api.Packages.AddRange(single.Packages);
            api.Warnings.AddRange(single.Warnings);
        }
        // Totals are summed only after every package is merged, so they cover the whole report.
        api.Totals = ApiStats.Sum(api.Packages.Select(p => p.Stats));

        SecretReport? secrets = null;
        if (settings.ScanForSecrets)
        {
            secrets = new SecretReport();
            List<ProjectNode> projects = workspace.Graph.Nodes
                .OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
            for (int i = 0; i < projects.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Spreads this stage over 0.65 to just under 0.98; the final Report then jumps to
                // 1.0.
                Report("Looking for hard-coded secrets", projects[i].Id, 0.65 + 0.33 * i / Math.Max(1, projects.Count));
                SecretReport one = workspace.Secrets(projects[i].Id);
                secrets.ProjectsScanned += one.ProjectsScanned;
                secrets.Ignored += one.Ignored;
                secrets.FilesSkipped += one.FilesSkipped;
                secrets.Projects.AddRange(one.Projects);
                secrets.Warnings.AddRange(one.Warnings);
            }
            // Puts the projects with the most findings first, with ties ordered by id ignoring
            // case.
            secrets.Projects = secrets.Projects
                .OrderByDescending(p => p.Findings.Count)
                .ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        Report("Done", null, 1.0);

        // Distinct drops warnings repeated across the graph, API and secret reports.
        List<string> warnings = workspace.Graph.Warnings
            .Concat(api.Warnings)
            .Concat(secrets?.Warnings ?? new List<string>())
            .Distinct()
            .ToList();

        return new ScanResult
        {
            Workspace = workspace,
            BuildOrder = buildOrder,
            Versions = versions,
            Unused = unused,
            Api = api,
            Secrets = secrets,
            Warnings = warnings,
            Duration = DateTime.UtcNow - started,
            FinishedAt = DateTime.Now,
        };

        void Report(string stage, string? detail, double fraction)
        {
            // Clamping keeps any computed fraction within 0 to 1.
            progress?.Report(new ScanProgress(stage, detail, Math.Clamp(fraction, 0, 1)));
        }
    }
}
