/*
 * Holds an editable copy of the workspace settings as plain lists and strings, and converts it
 * back into a WorkspaceSettings for validation and saving. Apply copies a settings object into the
 * editable properties and records a serialized baseline. ToSettings rebuilds settings on a clone
 * of the last applied or saved object, so fields the editor does not expose carry through. IsDirty
 * compares a fresh serialization with that baseline. Save refuses when Validate reports an error,
 * writes through SettingsStore, and then rebases so the model reads as clean again.
 */
using System.IO;
using System.Text.Json;
using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Settings;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// Backs the workspace editor: edits the settings file as lists — roots, internal prefixes,
/// internal packages, exclude patterns, manual edges — plus the feed and Azure DevOps options.
/// Load, let the page edit the lists, then save (which validates and writes the settings file).
/// </summary>
public sealed class WorkspaceEditorModel
{
    public List<string> Roots { get; set; } = [];
    public List<string> InternalPrefixes { get; set; } = [];
    public List<string> InternalPackages { get; set; } = [];
    public List<string> ExcludePatterns { get; set; } = [];
    public List<ManualEdgeRow> ManualEdges { get; set; } = [];

    public bool ProducedPackagesAreInternal { get; set; } = true;
    public string FeedUrl { get; set; } = "";
    public string Organization { get; set; } = "";
    public string Project { get; set; } = "";
    public string Branch { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public bool ScanForSecrets { get; set; } = true;

    /// <summary>
    /// The last applied or saved settings; ToSettings starts from a clone of this, so
    /// WorkspaceSettings members not edited here keep their values.
    /// </summary>
    WorkspaceSettings _base = new();
    /// <summary>
    /// JSON of what ToSettings produced right after Apply or Save; IsDirty compares against it.
    /// </summary>
    string _baseline = "";

    public WorkspaceEditorModel(string? path = null)
    {
        Path = path ?? SettingsStore.DefaultPath;
        // Applying defaults gives the lists, the base and the baseline defined values even if Load
        // is never called.
        Apply(new WorkspaceSettings());
    }

    public string Path { get; set; }

    /// <summary>Split a textarea (one item per line; semicolons also work).</summary>
    public static List<string> ParseLines(string? text) =>
        (text ?? "")
            .Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Joins with the platform newline, so ParseLines splits the result back into the same items.
    /// </summary>
    public static string JoinLines(IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);

    /// <summary>Load from the settings file.</summary>
    public void Load() => Apply(SettingsStore.Load(Path, false));

    /// <summary>Load, returning a friendly message if the file exists but cannot be loaded.</summary>
    public string? TryLoad()
    {
        // An InvalidDataException message is returned as is; any other failure is wrapped with the
        // file path.
        try { Load(); return null; }
        catch (Exception e) { return e is InvalidDataException ? e.Message : $"The workspace file '{Path}' could not be loaded: {e.Message}"; }
    }

    public void Apply(WorkspaceSettings s)
    {
        // Cloned so later changes to the caller's object do not reach the base.
        _base = s.Clone();
        Roots = [.. s.Roots];
        InternalPrefixes = [.. s.InternalPrefixes];
        InternalPackages = [.. s.InternalPackages];
        ExcludePatterns = [.. s.ExcludePatterns];
        // Rows are copied so page edits never change the ManualEdge objects inside s.
        ManualEdges = s.ManualEdges.Select(e => new ManualEdgeRow { From = e.From, To = e.To, Kind = e.Kind, Note = e.Note }).ToList();
        ProducedPackagesAreInternal = s.ProducedPackagesAreInternal;
        FeedUrl = s.FeedUrl ?? "";
        Organization = s.AzureDevOps?.Organization ?? "";
        Project = s.AzureDevOps?.Project ?? "";
        Branch = s.Branch ?? "";
        OutputDir = s.OutputDir ?? "";
        ScanForSecrets = s.ScanForSecrets;
        // The baseline goes through ToSettings rather than s so both sides of the IsDirty
        // comparison are cleaned the same way; a file with duplicate or padded roots therefore
        // does not read as dirty straight after loading.
        _baseline = Serialize(ToSettings());
    }

    public WorkspaceSettings ToSettings()
    {
        var s = _base.Clone();
        s.Roots = Clean(Roots);
        s.InternalPrefixes = Clean(InternalPrefixes);
        s.InternalPackages = Clean(InternalPackages);
        s.ExcludePatterns = Clean(ExcludePatterns);
        // A row is dropped only when From, To and Note are all blank; a row with just a note is
        // kept so Validate reports its missing ends. A blank Kind becomes "runtime".
        s.ManualEdges = ManualEdges
            .Where(e => !string.IsNullOrWhiteSpace(e.From) || !string.IsNullOrWhiteSpace(e.To) || !string.IsNullOrWhiteSpace(e.Note))
            .Select(e => new ManualEdge { From = (e.From ?? "").Trim(), To = (e.To ?? "").Trim(), Kind = string.IsNullOrWhiteSpace(e.Kind) ? "runtime" : e.Kind.Trim(), Note = (e.Note ?? "").Trim() })
            .ToList();
        s.ProducedPackagesAreInternal = ProducedPackagesAreInternal;
        s.FeedUrl = Nullable(FeedUrl);
        // After this AzureDevOps is never null, which the organization check in Validate relies
        // on.
        s.AzureDevOps ??= new AzureDevOpsSettings();
        s.AzureDevOps.Organization = Nullable(Organization);
        s.AzureDevOps.Project = Nullable(Project);
        s.Branch = Nullable(Branch);
        s.OutputDir = Nullable(OutputDir);
        s.ScanForSecrets = ScanForSecrets;
        return s;
    }

    /// <summary>
    /// Trims, drops empties and removes case-insensitive duplicates, keeping the first spelling: ["
    /// a", "A", ""] gives ["a"].
    /// </summary>
    static List<string> Clean(IEnumerable<string> items) => items.Select(i => (i ?? "").Trim()).Where(i => i.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// "  x " gives "x"; blank or whitespace gives null, so empty fields are stored as absent.
    /// </summary>
    internal static string? Nullable(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    static string Serialize(WorkspaceSettings s) => JsonSerializer.Serialize(s, Core.Json.Options);

    /// <summary>
    /// Re-serializes on every read, so it reflects the current state without change tracking.
    /// </summary>
    public bool IsDirty => Serialize(ToSettings()) != _baseline;

    /// <summary>Problems found: errors (block saving) and informational warnings.</summary>
    public IReadOnlyList<WorkspaceProblem> Validate()
    {
        var problems = new List<WorkspaceProblem>();
        WorkspaceSettings s = ToSettings();

        // The first argument marks an error (true, blocks Save) or a warning (false).
        if (s.Roots.Count == 0) problems.Add(new WorkspaceProblem(true, "Add at least one root folder to scan."));
        foreach (string root in s.Roots)
        {
            // A relative root is an error, while a full path that is missing here is only a
            // warning.
            if (!System.IO.Path.IsPathFullyQualified(root)) problems.Add(new WorkspaceProblem(true, $"Root '{root}' is not a full path."));
            else if (!Directory.Exists(root)) problems.Add(new WorkspaceProblem(false, $"Root '{root}' does not exist on this computer; it is skipped by the scan."));
        }

        if (s.FeedUrl is { } url)
        {
            // The policy check runs first; the parts of the URL are inspected only when it passes
            // and the text parses as an absolute URI.
            string? policy = FeedUrlPolicy.Check(url);
            if (policy is not null) problems.Add(new WorkspaceProblem(true, policy));
            else if (Uri.TryCreate(url, UriKind.Absolute, out Uri? u))
            {
                if (!string.IsNullOrEmpty(u.UserInfo)) problems.Add(new WorkspaceProblem(true, "The feed URL must not contain a user name, password or token. The token is stored separately (Set Azure DevOps token...)."));
                if (!u.AbsolutePath.EndsWith("index.json", StringComparison.OrdinalIgnoreCase)) problems.Add(new WorkspaceProblem(false, "The feed URL normally ends in index.json (the NuGet v3 service index)."));
                if (!string.IsNullOrEmpty(u.Query)) problems.Add(new WorkspaceProblem(false, "The feed URL has a query string; keys or tokens must not be put in it."));
            }
        }

        // Any character other than a letter, digit, '-', '.' or '_' is an error, so
        // "dev.azure.com/name" fails on its '/'.
        if (!string.IsNullOrWhiteSpace(s.AzureDevOps.Organization)
            && s.AzureDevOps.Organization!.Any(c => !(char.IsLetterOrDigit(c) || c is '-' or '.' or '_')))
            problems.Add(new WorkspaceProblem(true, "The Azure DevOps organization is just the name (the 'name' in dev.azure.com/name)."));

        if (!string.IsNullOrWhiteSpace(s.OutputDir) && !System.IO.Path.IsPathFullyQualified(s.OutputDir))
            problems.Add(new WorkspaceProblem(true, "The output folder must be a full path (or empty for the default)."));

        for (int i = 0; i < s.ManualEdges.Count; i++)
        {
            ManualEdge e = s.ManualEdges[i];
            // The 1-based number counts rows left after blank rows were dropped, so it can differ
            // from the row's position on the page.
            if (e.From.Length == 0 || e.To.Length == 0) problems.Add(new WorkspaceProblem(true, $"Manual edge {i + 1}: both 'from' and 'to' are required."));
        }

        if (s.InternalPrefixes.Count == 0 && s.InternalPackages.Count == 0 && !s.ProducedPackagesAreInternal)
            problems.Add(new WorkspaceProblem(false, "No internal prefixes or package names and 'packages built here are internal' is off: nothing will be treated as internal."));

        return problems;
    }

    /// <summary>
    /// Runs the full Validate each time, including the Directory.Exists checks.
    /// </summary>
    public bool HasErrors => Validate().Any(x => x.IsError);

    /// <summary>Validate, write the settings file, and rebase.</summary>
    public void Save()
    {
        // Only errors block saving; warnings are ignored here.
        var errors = Validate().Where(x => x.IsError).Select(x => x.Message).ToList();
        if (errors.Count > 0) throw new InvalidOperationException("The workspace has errors: " + string.Join(" ", errors));
        WorkspaceSettings s = ToSettings();
        SettingsStore.Save(s, Path);
        // The rebase happens only after the write succeeds; if SettingsStore.Save throws, the base
        // and baseline stay as they were and IsDirty remains true.
        _base = s.Clone();
        _baseline = Serialize(s);
    }
}
