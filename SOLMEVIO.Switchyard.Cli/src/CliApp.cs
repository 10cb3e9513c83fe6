/*
 * Turns a parsed command line into one of the read-only report commands (scan, impact, order,
 * versions, unused, status, api, secrets) or into the license and auth subcommands, then prints
 * the result as aligned text tables or as one JSON object. Run parses the options and handles
 * version, help, license and auth before any workspace exists. For the other commands it picks the
 * command delegate, loads the workspace from the built settings, checks the project count against
 * the license cap and only then runs the delegate. Each report method asks the Workspace for one
 * report and either serializes it with the graph warnings or writes headings and TextTable rows.
 * The expected exception types are mapped to the exit code constants, and all output goes to the
 * writers the host passes in.
 */
using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Secrets;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.Cli;

/// <summary>
/// Runs the parsed command and turns the library results into text or JSON. No console access: the host
/// passes the output and error writers.
/// </summary>
public static class CliApp
{
    /// <summary>Exit codes: 0 success, 1 load/runtime error (also: no root folder exists), 2 usage error, 3 project not found,
    /// 4 secrets findings present, 5 secrets scan incomplete (nothing found but some files were not scanned, so not a clean result),
    /// 6 more projects than the license allows.</summary>
    public const int Ok = 0, Failed = 1, Usage = 2, NotFound = 3, Findings = 4, Incomplete = 5, LicenseLimit = 6;

    /// <summary>
    /// The closing quotes of this raw literal set how much leading whitespace is stripped from
    /// every line, so the help keeps its relative indentation. The exit codes and defaults listed
    /// here are plain text, so they have to be kept in step with the constants above by hand.
    /// </summary>
    private const string HelpText = """
        switchyard-cli - which internal packages and apps depend on which, in what order to build them, and what a change touches.
        Read-only: it only reads project files.

        Usage: switchyard-cli <command> [options]

        Commands:
          scan                 list every project found with its kind, version and references
          impact <project>     what must update (direct) and what only cascades if <project> changes
          order                build / publish tiers (tier 0 has no internal dependencies)
          versions             placeholder, missing and date-style versions, floating and out-of-step pins
          unused               packages nothing references
          status               "Needs update": which projects need a reference update (update), a release / rebuild (release)
                               or only follow once something else is released (cascade). Reads git, the feed and the build system
          api                  API reference: every non-private type and member with its XML doc summary, plus documentation coverage; writes Markdown
          secrets              heuristic scan for hard-coded secrets [S] and secrets read from / kept in files [F]; reports where, never the value
          auth set|clear|status  keep the Azure DevOps token (read-only scopes) in the Windows Credential Manager; the token is never printed
          license status|activate <key> <email>|trial <email>|import <file>
                               license state; enter a purchased key, start a trial (refused while the trial is capped like the free edition), or import a license file (no root folder needed)

        Options:
          --root <path>        folder to scan (repeatable). Replaces the roots of the stored workspace file
          --prefix <text>      package ids starting with this are internal, e.g. "Contoso." (repeatable; replaces stored prefixes)
          --package <id>       an internal package that has no common prefix (repeatable; replaces stored names)
          --exclude <glob>     folder, project file or project name to skip, e.g. "Samples" or "*.Tests.csproj" (repeatable; adds to the stored list)
          --prefix-only        count only --prefix / --package matches as internal, not every package a scanned project produces
          --packages-only      order: list only projects that publish a package
          --settings <file>    workspace file; an error if it does not exist (default: %LOCALAPPDATA%\SOLMEVIO\Switchyard\workspace.json, used when it exists)
          --no-settings        ignore the stored workspace file
          --json               machine-readable output
          --no-fetch           status: do not run "git fetch origin --tags" in each repo (the only write the tool ever does, and only to .git)
          --offline            status: local git state only; no feed or build calls, no fetch
          --feed <url>         status: NuGet v3 service index url of the package source (overrides the workspace file)
          --org <name>         status: Azure DevOps organization (builds are only asked about repos whose origin is in it)
          --project <name>     status: fallback Azure DevOps project; api, secrets: limit to one project (id, name or package id)
          --branch <name>      status: branch whose last successful build counts as the last release (default: each repo's current branch)
          --out <dir>          api, secrets: folder for the Markdown reports (default: the workspace outputDir, else %LOCALAPPDATA%/SOLMEVIO/Switchyard/out)
          --undocumented       api: also list every exposed method without an XML doc summary
          --secrets | --no-secrets  turn the secrets scan on / off for this run (workspace setting scanForSecrets; `secrets` refuses when it is off)
          --version, --help

        The token is read from the AZDO_PAT environment variable, else from the Credential Manager entry "Switchyard/AzureDevOps"
        (set it with: switchyard-cli auth set). Without one, status shows only the local git state.

        api and secrets read source files only. With --project <name> they cover one project (api: packages only otherwise); they write Markdown
        to the output folder unless --json is given without --out. secrets never prints or stores a value; reviewed findings go in the workspace
        setting ignoredFindings (rule + file + name).

        Exit codes: 0 ok, 1 error (also: no root folder exists), 2 bad command line, 3 project not found,
                    4 secrets found, 5 secrets scan incomplete: nothing found but some files were not scanned (4 and 5: switchyard-cli secrets only; 0 = clean).
                    6 more projects than the license allows (free edition: up to 10; `license status` shows the state). With --json the refusal is
                      a JSON object on stdout (fields error = "license_limit", message, projectCount, projectLimit) instead of text on stderr.
        """;

    /// <summary>
    /// Parses the arguments, runs the command and returns its exit code. Expected failures print
    /// their message on stderr and map to the exit codes above; nothing else is caught.
    /// </summary>
    public static int Run(string[] args, TextWriter stdout, TextWriter stderr, CliServices services)
    {
        // Read by the license refusal in the catch below.
        bool json = false;
        // This is set only once the workspace has loaded and the graph is built. The JSON license
        // refusal reports whatever value it holds at the moment the exception is caught.
        int projectCount = 0;
        // Everything from parsing to the command's own output runs inside this try, so an expected
        // failure anywhere along the way becomes an exit code and a message.
        try
        {
            var o = CliOptions.Parse(args);
            // This is copied out of the options straight after parsing because the catch blocks
            // cannot see o. It lets the license refusal choose between JSON on stdout and text on
            // stderr.
            json = o.Json;
            if (o.ShowVersion) { stdout.WriteLine($"{AppInfo.CliName} {typeof(CliApp).Assembly.GetName().Version?.ToString(3)}"); return Ok; }
            // A call with no command at all prints the help and returns 0 rather than a usage
            // error.
            if (o.Help || o.Command is null) { stdout.WriteLine(HelpText); return Ok; }
            // license and auth need no workspace, so they run without a root folder.
            if (o.Command == "license") return LicenseCommand(o, services, stdout, stderr);
            // Auth returns its own exit code and never touches the roots or the license cap.
            if (o.Command == "auth") return Auth(o, services, stdout, stderr);

            // The command is picked before the workspace loads, so a bad command line is refused
            // without a scan.
            Func<Workspace, int> command = o.Command switch
            {
                "scan" => ws => { Scan(ws, o, stdout); return Ok; },
                "impact" when o.Positional.Count == 0 => throw new UsageException("Usage: switchyard-cli impact <project>"),
                "impact" => ws => { Impact(ws, o, stdout); return Ok; },
                "order" => ws => { Order(ws, o, stdout); return Ok; },
                "versions" => ws => { Versions(ws, o, stdout); return Ok; },
                "unused" => ws => { Unused(ws, o, stdout); return Ok; },
                "status" => ws => { StatusCommand(ws, o, services, stdout, stderr); return Ok; },
                "api" => ws => { ApiCommand(ws, o, stdout); return Ok; },
                "secrets" => ws => SecretsCommand(ws, o, stdout),
                _ => throw new UsageException($"Unknown command {o.Command}. Try --help.")
            };

            // Settings are built only for a command that got past the switch above. An unknown
            // command, or impact without a project, has already thrown, so exit 2 comes before any
            // project file is read.
            var settings = o.BuildSettings();
            // Revalidate is waited on synchronously, so whatever it refreshes is finished before
            // the workspace loads and before the cap check below reads services.License.
            services.Revalidate().GetAwaiter().GetResult();
            // Failures while loading surface as InvalidDataException, IOException or
            // UnauthorizedAccessException only if they are of those types; those three map to exit
            // 1 in the last catch.
            var workspace = Workspace.Load(settings);
            // Zero means no configured root existed. The message lists every configured root, and
            // with no roots at all the list after the colon is empty.
            if (workspace.RootsScanned == 0)
            {
                // This message goes to stderr even with --json, and the run ends with exit 1.
                stderr.WriteLine("None of the root folders exists: " + string.Join(", ", settings.Roots));
                return Failed;
            }
            // The cap is checked after the scan, because the project count is known only then.
            projectCount = workspace.Graph.Nodes.Count;
            // The count covers every node in the graph: packages, apps and in-solution libraries
            // alike.
            var decision = services.License.Check(projectCount);
            // The refusal is thrown rather than returned so that one catch block formats it for
            // both text and JSON mode.
            if (!decision.Allowed) throw new Core.Licensing.LicenseLimitException(decision.Message);
            // Only the delegate chosen earlier runs here, and its return value becomes the exit
            // code; only secrets returns anything other than Ok.
            return command(workspace);
        }
        catch (UsageException e) { stderr.WriteLine(e.Message); return Usage; }
        catch (ProjectLookupException e) { stderr.WriteLine(e.Message); return NotFound; }
        catch (Core.Licensing.LicenseLimitException e)
        {
            // With --json the refusal is the only thing on stdout, so scripts can read it.
            if (json)
                stdout.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
                {
                    error = "license_limit",
                    message = e.Message,
                    projectCount,
                    projectLimit = Core.Licensing.LicenseLimits.CapFor(services.License.Tier)
                }, Core.Json.Options));
            else
                stderr.WriteLine(e.Message);
            // CapFor can yield no cap, so projectLimit can be empty in the JSON. Either way the
            // process exits with 6.
            return LicenseLimit;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are caught here; anything else propagates to the
            // host.
            stderr.WriteLine(e.Message);
            return Failed;
        }
    }

    /// <summary>
    /// Builds the API documentation report and writes it as Markdown files, a coverage table, or
    /// JSON.
    /// </summary>
    private static void ApiCommand(Workspace ws, CliOptions o, TextWriter w)
    {
        // o.Project is passed through as given; when it is null the choice of which projects to
        // cover is left to Workspace.Api.
        var report = ws.Api(o.Project);
        var markdown = new List<string>();
        // In text mode the Markdown is always written. With --json it is written only when --out
        // was given, so a plain --json run leaves the disk untouched.
        if (!o.Json || o.Out != null)
        {
            // The files go into an Api subfolder of EffectiveOutputDir, not into the --out value
            // itself.
            var folder = Path.Combine(ws.Settings.EffectiveOutputDir, "Api");
            // The list of files written replaces the empty list. When writing is skipped, the JSON
            // shows an empty markdown array and the text line below reports 0 files.
            markdown = Workspace.WriteApiMarkdown(report, folder);
        }
        if (o.Json)
        {
            // Both the graph warnings and the report's own warnings reach the JSON: the first as
            // the warnings field, the second inside report.
            w.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { report, warnings = ws.Graph.Warnings, markdown }, Core.Json.Options));
            return;
        }
        // An empty report returns here, which also skips the undocumented list, the warnings and
        // the Markdown line below.
        if (report.Packages.Count == 0) { w.WriteLine("No packages found to document."); return; }
        var table = new TextTable("Project", "Version", "Types", "Exposed methods", "Documented", "Coverage", "Parse errors");
        // Each package gets one row. A missing version shows as "-" and a parse error count of
        // zero as a blank cell, so only the packages with problems stand out.
        foreach (var p in report.Packages)
            table.Add(p.Id, p.Version ?? "-", p.Stats.ExposedTypes.ToString(), p.Stats.ExposedMethods.ToString(), p.Stats.ExposedMethodsDocumented.ToString(), p.Stats.CoverageText, p.ParseErrors == 0 ? "" : p.ParseErrors.ToString());
        // The total row uses report.Totals rather than summing the rows here.
        table.Add("Total", "", report.Totals.ExposedTypes.ToString(), report.Totals.ExposedMethods.ToString(), report.Totals.ExposedMethodsDocumented.ToString(), report.Totals.CoverageText, "");
        table.WriteTo(w, indent: "");
        // The undocumented list follows the table only when --undocumented was given.
        if (o.Undocumented)
        {
            Heading(w, "Exposed methods without an XML doc summary");
            // This counts the printed lines so that "none." can be shown when no package had an
            // undocumented exposed method.
            int listed = 0;
            foreach (var p in report.Packages)
                foreach (var (t, m) in p.UndocumentedExposedMethods())
                {
                    // A member without its own file falls back to its type's file, so each line
                    // still names a location.
                    w.WriteLine($"  {p.Id}  {m.File ?? t.File}:{m.Line}  {t.Name}.{m.Name}");
                    listed++;
                }
            if (listed == 0) w.WriteLine("  none.");
        }
        // Warnings are printed after the table and the optional list, each prefixed "warning: ".
        foreach (var warning in report.Warnings) w.WriteLine("warning: " + warning);
        w.WriteLine();
        // The folder is printed even when 0 files were written.
        w.WriteLine($"Markdown: {Path.Combine(ws.Settings.EffectiveOutputDir, "Api")} ({markdown.Count} file(s))");
    }

    /// <summary>
    /// This is the only report command whose result decides the exit code; it returns 4, 5 or 0
    /// through ExitCode.
    /// </summary>
    private static int SecretsCommand(Workspace ws, CliOptions o, TextWriter w)
    {
        // The scan being turned off is treated as a usage error, exit 2, rather than as a clean
        // result.
        if (!ws.Settings.ScanForSecrets)
            throw new UsageException("The secrets scan is turned off in the workspace settings (scanForSecrets: false). Pass --secrets to run it for this call.");
        var report = ws.Secrets(o.Project);
        string? md = null;
        // md stays null in JSON-only mode. The local time is passed to the Markdown writer
        // together with the output root.
        if (!o.Json || o.Out != null)
            md = SecretsMarkdown.Write(report, ws.Settings.EffectiveOutputDir, DateTime.Now);
        if (o.Json)
        {
            w.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { report, warnings = ws.Graph.Warnings, markdown = md }, Core.Json.Options));
            // The JSON output carries the same exit code as text mode, so scripts can rely on
            // either.
            return ExitCode(report);
        }
        // This is one summary sentence. A project with both kinds of finding is counted in both
        // the [S] count and the [F] count, and the ignore-list part appears only when something
        // was hidden.
        w.WriteLine($"Secrets scan: {report.ProjectsScanned} project(s) scanned, {report.Projects.Count} flagged " +
                    $"({report.Projects.Count(p => p.HardCoded > 0)} with [S] hard-coded, {report.Projects.Count(p => p.FromFile > 0)} with [F] from files). " +
                    $"{report.Total} finding(s){(report.Ignored > 0 ? $", {report.Ignored} hidden by the ignore list" : "")}.");
        w.WriteLine("Heuristic: it finds likely secrets, it cannot prove there are none. It reports where, never the value.");
        foreach (var p in report.Projects)
        {
            // Each flagged project gets a heading with its [S] and [F] counts and a note when the
            // per-project finding limit cut its list short.
            Heading(w, $"{p.Id}  ({KindText(p.Kind)})  [S] {p.HardCoded}  [F] {p.FromFile}{(p.Truncated ? "  (limit reached, may be more)" : "")}");
            var table = new TextTable("", "Severity", "Where", "Name", "Rule");
            foreach (var f in p.Findings)
                table.Add("[" + f.Badge + "]", f.Severity.ToString(), f.Line > 0 ? $"{f.File}:{f.Line}" : f.File, f.Name, f.Rule);
            table.WriteTo(w, indent: "  ");
        }
        foreach (var warning in report.Warnings) w.WriteLine("warning: " + warning);
        w.WriteLine();
        // In text mode md is always set by the write above, so this shows where the report went.
        w.WriteLine("Markdown: " + md);
        // Findings take precedence over an incomplete scan, the same order ExitCode uses. A run
        // with both ends with exit 4 and still mentions the skipped files.
        if (report.Total > 0)
            w.WriteLine("Exit code 4: findings present." + (report.Incomplete ? $" The scan is also incomplete: {report.FilesSkipped} file(s) were not scanned (see the warnings)." : ""));
        else if (report.Incomplete)
            w.WriteLine($"Exit code 5: no findings, but {report.FilesSkipped} file(s) were not scanned (locked, access denied or over the size limit), so this is NOT a clean result.");
        else
            w.WriteLine("No findings.");
        // The printed text and the exit code come from the same report fields, so they cannot
        // disagree.
        return ExitCode(report);
    }

    /// <summary>Exit code for a secrets run: 4 findings present, 5 nothing found but some files were not scanned (so the run is not clean), 0 clean.</summary>
    private static int ExitCode(SecretReport report) => report.Total > 0 ? Findings : report.Incomplete ? Incomplete : Ok;

    /// <summary>
    /// Every JSON report except api, secrets and the license refusal goes through here: the report
    /// as result, next to the graph warnings.
    /// </summary>
    private static void WriteJson(TextWriter w, object result, Workspace ws)
        => w.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { result, warnings = ws.Graph.Warnings }, Core.Json.Options));

    /// <summary>
    /// The default arm covers App and any other kind not named.
    /// </summary>
    private static string KindText(NodeKind k) => k switch { NodeKind.Package => "package", NodeKind.InSolutionLibrary => "in-solution", _ => "app" };
    /// <summary>
    /// Republish and RebuildWithSolution have their own wording; every other action reads "rebuild
    /// &amp; deploy".
    /// </summary>
    private static string ActionText(NextAction a) => a switch { NextAction.Republish => "republish (cascades)", NextAction.RebuildWithSolution => "rebuilds with its solution", _ => "rebuild & deploy" };

    /// <summary>
    /// The blank line before each heading separates it from the block above.
    /// </summary>
    private static void Heading(TextWriter w, string text) { w.WriteLine(); w.WriteLine(text); }

    // ---------- scan ----------
    private static void Scan(Workspace ws, CliOptions o, TextWriter w)
    {
        // Lists every project with its kind, version, references and problem notes, as JSON or as
        // one table followed by any dependency loops.
        var g = ws.Graph;
        if (o.Json)
        {
            // The counts are computed here per kind, next to the full node, edge and cycle lists,
            // so JSON consumers need not recount.
            WriteJson(w, new
            {
                roots = ws.Settings.Roots,
                counts = new
                {
                    packages = g.Nodes.Count(n => n.Kind == NodeKind.Package),
                    apps = g.Nodes.Count(n => n.Kind == NodeKind.App),
                    inSolution = g.Nodes.Count(n => n.Kind == NodeKind.InSolutionLibrary)
                },
                nodes = g.Nodes,
                edges = g.Edges,
                cycles = g.Cycles
            }, ws);
            // The JSON branch returns early, so the text table is never mixed into JSON output.
            return;
        }

        w.WriteLine($"Nodes: {g.Nodes.Count}  (packages {g.Nodes.Count(n => n.Kind == NodeKind.Package)}, apps {g.Nodes.Count(n => n.Kind == NodeKind.App)}, in-solution {g.Nodes.Count(n => n.Kind == NodeKind.InSolutionLibrary)})  references: {g.Edges.Count}");
        w.WriteLine();
        var table = new TextTable("Project", "Kind", "Version", "Package id", "Target", "Repo", "Uses", "Used by", "Notes");
        // Rows are grouped by the enum order of Kind, then sorted by id ignoring case.
        foreach (var n in g.Nodes.OrderBy(n => n.Kind).ThenBy(n => n.Id, StringComparer.OrdinalIgnoreCase))
        {
            var notes = new List<string>();
            // Any state other than Ok and Missing is reported as "placeholder version".
            if (n.VersionState != VersionState.Ok) notes.Add(n.VersionState == VersionState.Missing ? "no version" : "placeholder version");
            if (n.VersionConditional) notes.Add("conditional version");
            // NoVersion is left out of the notes, as "no version" above already says it. Distinct keeps
            // one entry per flag code when a node has several flags with the same code.
            notes.AddRange(n.Flags.Where(f => f.Code != FlagCode.NoVersion).Select(f => f.Code.ToString()).Distinct());
            // Uses and Used by count distinct project ids, ignoring case, not edges. Example: if A
            // references B through two edges and C through one, A's Uses cell shows 2.
            table.Add(
                n.Id, KindText(n.Kind), n.Version ?? "-", n.PackageId ?? "", n.TargetFramework ?? "",
                n.Repo, g.DependenciesOf(n.Id).Select(e => e.To).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(),
                g.DependentsOf(n.Id).Select(e => e.From).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(),
                string.Join(", ", notes));
        }
        table.WriteTo(w, indent: "");
        // Loops are printed after the table, and only when there are any.
        WriteCycles(w, g.Cycles);
    }

    private static void WriteCycles(TextWriter w, IReadOnlyList<IReadOnlyList<string>> cycles)
    {
        // With no loops nothing is printed, not even a heading.
        if (cycles.Count == 0) return;
        Heading(w, $"Dependency loops ({cycles.Count}): these reference each other and share one tier");
        foreach (var c in cycles) w.WriteLine("  " + string.Join(" <-> ", c));
    }

    // ---------- impact ----------
    private static void Impact(Workspace ws, CliOptions o, TextWriter w)
    {
        // Run has already refused an impact call without a positional argument, so index 0 exists
        // here.
        var r = ws.Impact(o.Positional[0]);

        // The JSON form is the impact result exactly as Workspace.Impact returns it.
        if (o.Json) { WriteJson(w, r, ws); return; }

        w.WriteLine($"Impact of changing {r.Target.Id}  ({KindText(r.Target.Kind)}, repo {r.Target.Repo}, version {r.Target.Version ?? "none"})");
        foreach (var p in r.TargetProblems) w.WriteLine("  ! " + p);
        // Direct and cascade projects are listed; unaffected projects appear only as this count.
        w.WriteLine($"{r.Direct.Count} must update their reference, {r.Cascade.Count} cascade only, {r.Unaffected} unaffected.");

        // Section 1 holds the projects that reference the target directly and so must update their
        // reference.
        Heading(w, $"1. Must update: reference {r.Target.Name} directly ({r.Direct.Count})");
        if (r.Direct.Count == 0) w.WriteLine("  nothing references it.");
        else
        {
            var t = new TextTable("Project", "Kind", "Repo", "Pins", "Then");
            // Pins holds every version pin a project uses for the target, joined with commas.
            foreach (var e in r.Direct) t.Add(e.Node.Id, KindText(e.Node.Kind), e.Node.Repo, string.Join(", ", e.Pins), ActionText(e.Next));
            t.WriteTo(w, indent: "  ");
        }

        // Section 2 holds projects reached only through the direct ones.
        Heading(w, $"2. Cascade: affected only through the projects above ({r.Cascade.Count})");
        if (r.Cascade.Count == 0) w.WriteLine("  none.");
        else
        {
            w.WriteLine("  They need an edit only if the change shows up in a library's public API or shared contract.");
            var t = new TextTable("Project", "Kind", "Via", $"Path to {r.Target.Name}", "Then");
            // Via lists the direct references the change arrives through, and Path is one chain of
            // ids joined with arrows.
            foreach (var e in r.Cascade) t.Add(e.Node.Id, KindText(e.Node.Kind), string.Join(", ", e.Via), string.Join(" -> ", e.Path), ActionText(e.Next));
            t.WriteTo(w, indent: "  ");
        }

        // The checklist is printed only when the impact result has steps.
        if (r.Checklist.Count > 0)
        {
            Heading(w, "Full-cascade checklist, in publish order");
            // The target itself is always step 1, so the checklist entries are numbered from 2.
            int n = 1;
            // The wording for step 1 depends on whether the target is a package or not.
            w.WriteLine($"  {n++}. {r.Target.Id}: {(r.Target.Kind == NodeKind.Package ? "set the new version and publish to the feed" : "make the change and release")}");
            foreach (var s in r.Checklist)
            {
                var parts = new List<string>();
                // Reference bumps win over project references: a step with both only says which
                // references to bump. A step with neither prints just its action.
                if (s.BumpReferences.Count > 0) parts.Add("bump reference" + (s.BumpReferences.Count > 1 ? "s" : "") + " to " + string.Join(", ", s.BumpReferences));
                else if (s.ProjectReferences.Count > 0) parts.Add("picks up " + string.Join(", ", s.ProjectReferences) + " through its project reference");
                // Example: a step with one bump to "Core 2.0" and the Republish action prints "2.
                // Lib: bump reference to Core 2.0, then republish (cascades)". The bracketed note
                // marks steps that matter only if the change flows through.
                w.WriteLine($"  {n++}. {s.Node.Id}: {(parts.Count > 0 ? string.Join(", ", parts) + ", then " : "")}{ActionText(s.Next)}{(s.OnlyIfChangeFlowsThrough ? "  [only if the change flows through]" : "")}");
            }
        }

        // Runtime links are listed only when there are any.
        if (r.RuntimeLinks.Count > 0)
        {
            Heading(w, "Runtime links (not version-linked; listed by hand in the workspace settings)");
            foreach (var link in r.RuntimeLinks) w.WriteLine($"  {link.From} -> {link.To} [{link.Kind}] {link.Note}");
        }
    }

    // ---------- order ----------
    private static void Order(Workspace ws, CliOptions o, TextWriter w)
    {
        // PackagesOnly is passed to BuildOrder, so the filtering happens there, not while
        // printing.
        var result = ws.BuildOrder(o.PackagesOnly);
        if (o.Json) { WriteJson(w, result, ws); return; }

        w.WriteLine("Build / publish order. Tier 0 has no internal dependencies; a project can be built once everything it references in lower tiers is published. Projects in one tier are independent.");
        // Tiers are printed in the order BuildOrder returns them, with the count pluralised by
        // hand.
        foreach (var tier in result.Tiers)
        {
            Heading(w, $"Tier {tier.Number} ({tier.Projects.Count} project{(tier.Projects.Count == 1 ? "" : "s")})");
            foreach (var n in tier.Projects) w.WriteLine($"  {n.Id}  [{KindText(n.Kind)}{(n.Version != null ? " " + n.Version : "")}]");
        }
        // With --packages-only the list of projects that are not in the chain is left out, even
        // when it has entries.
        if (result.NotInChain.Count > 0 && !o.PackagesOnly)
            Heading(w, "Not ordered (no internal references either way): " + string.Join(", ", result.NotInChain.Select(n => n.Id)));
        // Loops share one tier, so they are shown after the tiers for context.
        WriteCycles(w, result.Cycles);
    }

    // ---------- versions ----------
    private static void Versions(Workspace ws, CliOptions o, TextWriter w)
    {
        // Groups the version problems by kind of problem and lists the lower bounds for the next
        // version.
        var report = ws.Versions();
        if (o.Json) { WriteJson(w, report, ws); return; }

        // With no problems the floors are not printed either.
        if (report.Problems.Count == 0) { w.WriteLine("No version problems found."); return; }
        w.WriteLine($"{report.Problems.Count} version finding(s).");
        // GroupBy keeps the order in which each problem kind first appears in the report.
        foreach (var group in report.Problems.GroupBy(p => p.Problem))
        {
            Heading(w, $"{group.Key} ({group.Count()})");
            var t = new TextTable("Project", "Kind", "Used by", "Detail");
            foreach (var p in group) t.Add(p.NodeId, KindText(p.Kind), p.Dependents.ToString(), p.Detail);
            t.WriteTo(w, indent: "  ");
        }
        // Floors without a value are dropped, so a heading appears only if at least one floor is
        // known.
        var floors = report.Floors.Where(f => f.Value != null).ToList();
        if (floors.Count > 0)
        {
            Heading(w, "Next version must be greater than (lower bound only: check the feed for the real highest)");
            foreach (var f in floors) w.WriteLine("  " + f.NodeId + ": > " + f.Value);
        }
    }

    // ---------- unused ----------
    private static void Unused(Workspace ws, CliOptions o, TextWriter w)
    {
        // Lists packages that nothing references and packages used only by those.
        var report = ws.Unused();
        if (o.Json) { WriteJson(w, report, ws); return; }

        // The in-use figure is derived by subtraction. Example: 20 packages, 3 referenced by
        // nothing and 2 used only by unused packages gives 15 in use.
        w.WriteLine($"{report.TotalPackages} packages: {report.ReferencedByNothing.Count} referenced by nothing, {report.OnlyUsedByUnused.Count} used only by unused packages, {report.TotalPackages - report.ReferencedByNothing.Count - report.OnlyUsedByUnused.Count} in use.");
        w.WriteLine("\"Used\" means referenced by a project under the scanned roots; something outside them may still consume the package.");

        Heading(w, "1. Referenced by nothing");
        if (report.ReferencedByNothing.Count == 0) w.WriteLine("  none.");
        else foreach (var e in report.ReferencedByNothing) w.WriteLine($"  {e.Node.Id}  [{e.Node.PackageId} {e.Node.Version ?? "(no version)"}]  repo {e.Node.Repo}");

        Heading(w, "2. Used only by unused packages");
        // When the second list is empty the method returns after "none."; nothing follows it
        // either way.
        if (report.OnlyUsedByUnused.Count == 0) { w.WriteLine("  none."); return; }
        foreach (var e in report.OnlyUsedByUnused) w.WriteLine("  " + e.Node.Id + "  only used by: " + string.Join(", ", e.UsedBy));
    }

    // ---------- license ----------
    private static int LicenseCommand(CliOptions o, CliServices svc, TextWriter stdout, TextWriter stderr)
    {
        // Each subcommand checks its own argument count, and any mismatch throws the same usage
        // text, exit 2.
        var exe = "switchyard-cli";
        // The subcommand is lowercased, so "STATUS" and "status" behave the same; a missing
        // subcommand is null and falls to the usage error.
        var sub = o.Positional.FirstOrDefault()?.ToLowerInvariant();
        var args = o.Positional.Skip(1).ToList();
        var usage = $"Usage: {exe} license status | activate <key> <email> | trial <email> | import <file.lic>";

        switch (sub)
        {
            // "status" with extra arguments does not match this case and ends in the usage error.
            case "status" when args.Count == 0:
                // AppLicense is initialised before the state is read from svc.License.
                Licensing.AppLicense.Initialize();
                var gate = svc.License;
                if (o.Json)
                    stdout.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
                    {
                        edition = gate.Tier.ToString(),
                        status = gate.StatusText,
                        projectLimit = Core.Licensing.LicenseLimits.CapFor(gate.Tier),
                        trialIsCapped = Core.Licensing.LicenseLimits.TrialIsCapped
                    }, Core.Json.Options));
                else
                {
                    stdout.WriteLine(gate.StatusText);
                    var warn = Licensing.AppLicense.ExpiryWarning();
                    if (warn != null) stdout.WriteLine(warn);
                    // A cap of none prints "Project limit: none.", otherwise the number.
                    stdout.WriteLine(Core.Licensing.LicenseLimits.CapFor(gate.Tier) is int cap ? $"Project limit: {cap}." : "Project limit: none.");
                }
                return Ok;

            case "activate":
                // This needs exactly two arguments, key then email.
                if (args.Count != 2) throw new UsageException(usage);
                var (ok, msg) = Licensing.AppLicense.ActivateAsync(args[0], args[1]).GetAwaiter().GetResult();
                return Finish(ok, "License activated.", msg, stdout, stderr);

            case "trial":
                if (args.Count != 1) throw new UsageException(usage);
                // A trial of a capped edition offers nothing, so it is refused up front.
                if (Core.Licensing.LicenseLimits.TrialIsCapped)
                {
                    stderr.WriteLine($"A trial is not offered: it would have the same limit as the free edition (10 projects) and no time limit applies to the free edition, so a trial would change nothing. " +
                                     $"The free edition needs no trial. To remove the limit, enter a purchased key with `{exe} license activate <key> <email>` or import a license file with `{exe} license import <file.lic>`.");
                    return Failed;
                }
                // An address that fails the check is a usage error, exit 2, and no trial is
                // requested.
                if (!Licensing.AppLicense.IsValidEmail(args[0]))
                    throw new UsageException("That does not look like an email address.");
                var trial = Licensing.AppLicense.StartTrialAsync(args[0]).GetAwaiter().GetResult();
                // Trial start reports failure through its error text, which Finish prints.
                return Finish(trial.ok, "Trial started.", trial.error, stdout, stderr);

            case "import":
                {
                    // This needs exactly one argument, the license file path.
                    if (args.Count != 1) throw new UsageException(usage);
                    var (impOk, impMsg) = Licensing.AppLicense.ImportLicenseFileAsync(args[0]).GetAwaiter().GetResult();
                    return Finish(impOk, "License imported.", impMsg, stdout, stderr);
                }

            default:
                throw new UsageException(usage);
        }
    }

    /// <summary>Reports a license mutation's result: the new state on success, the refusal on stderr with a failure exit code otherwise.</summary>
    private static int Finish(bool ok, string success, string? error, TextWriter stdout, TextWriter stderr)
    {
        // On failure only the error is printed; a null error writes an empty line to stderr.
        if (!ok)
        {
            stderr.WriteLine(error);
            return Failed;
        }
        // The license is initialised again so that the status text shows the state after the
        // change.
        Licensing.AppLicense.Initialize();
        stdout.WriteLine(success + " " + Licensing.AppLicense.StatusText());
        return Ok;
    }

    // ---------- auth ----------
    private static int Auth(CliOptions o, CliServices svc, TextWriter stdout, TextWriter stderr)
    {
        // Exactly one positional argument is accepted, so "auth set extra" is refused.
        var sub = o.Positional.FirstOrDefault()?.ToLowerInvariant();
        if (sub is not ("set" or "clear" or "status") || o.Positional.Count != 1)
            throw new UsageException("Usage: switchyard-cli auth set|clear|status");
        var store = svc.Credentials;
        // The first store that can write is used; the order of Stores decides which one that is.
        var writable = store.Stores.FirstOrDefault(s => s.CanWrite);
        switch (sub)
        {
            case "set":
                // Without a writable store, set is refused as a usage error and the token is never
                // read.
                if (writable == null) throw new UsageException("No writable credential store on this platform. Set the AZDO_PAT environment variable instead.");
                // The token is trimmed before the checks, so only inner whitespace or control
                // characters cause the refusal below.
                var token = svc.ReadSecret()?.Trim();
                if (string.IsNullOrWhiteSpace(token)) throw new UsageException("No token entered; nothing was stored.");
                if (token.Any(char.IsWhiteSpace) || token.Any(char.IsControl)) throw new UsageException("That does not look like a token (it contains spaces or control characters); nothing was stored.");
                // The token is stored, and the confirmation names only the store, never the value.
                writable.Set(new Secret(token));
                stdout.WriteLine("Token stored in " + writable.Description + ".");
                // Any read-only store that currently holds a value triggers the note, since a
                // value there is used first.
                if (store.Stores.Where(s => !s.CanWrite).Any(s => s.Get() != null))
                    stdout.WriteLine("Note: the AZDO_PAT environment variable is also set and is used first.");
                return Ok;
            case "clear":
                // With no writable store this is false, so the message says nothing was removed.
                var cleared = writable?.Clear() == true;
                stdout.WriteLine(cleared ? "Removed the token from " + writable!.Description + "." : "No stored token to remove.");
                if (store.Stores.Where(s => !s.CanWrite).Any(s => s.Get() != null))
                    stdout.WriteLine("The AZDO_PAT environment variable is still set; remove it from the environment yourself.");
                return Ok;
            default:
                // Each store is listed as set or not set; Resolve then names the one whose value
                // is in use.
                foreach (var s in store.Stores) stdout.WriteLine(s.Description + ": " + (s.Get() != null ? "set" : "not set"));
                var (secret, source) = store.Resolve();
                stdout.WriteLine(secret != null ? "In use: " + source!.Description : "In use: none (status checks will skip the feed and build lookups).");
                return Ok;
        }
    }

    // ---------- status ----------
    private static void StatusCommand(Workspace ws, CliOptions o, CliServices svc, TextWriter w, TextWriter stderr)
    {
        // The feed URL is checked only for online runs, and a rejected URL ends the run with exit
        // 1 through InvalidDataException.
        if (!o.Offline)
        {
            var feedProblem = FeedUrlPolicy.Check(ws.Settings.FeedUrl);
            if (feedProblem != null) throw new InvalidDataException(feedProblem + " Fix feedUrl in the workspace file or --feed (or use --offline).");
        }
        // Offline runs never read a token, so no credential store is touched.
        Secret? token = o.Offline ? null : svc.Credentials.Get();
        // Progress lines go to stderr and only in text mode, so JSON on stdout stays a single
        // parseable document.
        Action<string>? progress = o.Json ? null : (string line) => stderr.WriteLine("  " + line);
        // The checker is disposed when the method returns, after the report is printed.
        using var checker = StatusChecker.Create(ws.Settings, token, o.Offline, svc.Git, svc.HttpHandler, progress);
        // Fetching happens only when neither --no-fetch nor --offline was given.
        var report = ws.StatusAsync(checker, new StatusRunOptions { Fetch = !o.NoFetch && !o.Offline }).GetAwaiter().GetResult();

        if (o.Json) { WriteJson(w, report, ws); return; }

        foreach (var note in report.Notes) w.WriteLine("> " + note);
        if (report.Notes.Count > 0) w.WriteLine();
        // Only packages and apps get a table; projects of other kinds are not listed in the text
        // tables.
        var sections = new (NodeKind kind, string title)[] { (NodeKind.Package, "NuGet packages"), (NodeKind.App, "Apps and services") };
        foreach (var (kind, title) in sections)
        {
            var kindProjects = report.Projects.Where(p => p.Kind == kind).ToList();
            // Projects needing attention are ordered release first, then update, then every other
            // non-ok state, and by id within each state.
            var attention = kindProjects
                .Where(p => p.State != StatusState.Ok)
                .OrderBy(p => p.State == StatusState.Release ? 0 : p.State == StatusState.Update ? 1 : 2).ThenBy(p => p.NodeId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            w.WriteLine($"{title}: {attention.Count} of {kindProjects.Count} need attention");
            // A section with nothing to do prints one line and moves on to the next kind.
            if (attention.Count == 0) { w.WriteLine("  Everything is up to date."); w.WriteLine(); continue; }
            var t = new TextTable("Project", "Status", "Reason");
            // Projects excluded from the chain are still listed, marked in the name.
            foreach (var p in attention) t.Add(p.NodeId + (p.Excluded ? " (excluded from the chain)" : ""), StateText(p.State, kind), p.Why);
            t.WriteTo(w, indent: "  ");
            w.WriteLine();
        }
        w.WriteLine(report.SummaryLine());
        if (report.SuggestFrom.Count > 0) w.WriteLine("Release the packages that need it, starting from: " + string.Join(", ", report.SuggestFrom));
        // A project counts as not fully checked when its state is ok but it carries notes; these
        // are only counted here, and the notes are in the JSON.
        int notFullyChecked = report.Projects.Count(p => p.Notes.Count > 0 && p.State == StatusState.Ok);
        if (notFullyChecked > 0) w.WriteLine($"{notFullyChecked} project(s) show 'ok' but could not be fully checked (no tag or build to compare against, or not a git repository): use --json to see the notes.");
    }

    /// <summary>
    /// An app that needs a release reads "release (rebuild)"; packages read "release".
    /// </summary>
    private static string StateText(StatusState s, NodeKind kind) => s switch
    {
        StatusState.Release => kind == NodeKind.App ? "release (rebuild)" : "release",
        StatusState.Update => "update",
        StatusState.Cascade => "cascade",
        _ => "ok"
    };

}
