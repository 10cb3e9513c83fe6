using System.Text.Json;
using System.Text.Json.Serialization;

namespace SOLMEVIO.Switchyard.Core.Settings;

/// <summary>
/// The workspace file: which folders to scan, what counts as internal, the manual edges, and the
/// feed, Azure DevOps and output options. Read and written as camelCase JSON with <see cref="Json.Options"/>.
/// </summary>
public sealed class WorkspaceSettings
{
    public List<string> Roots { get; set; } = [];
    public List<string> InternalPrefixes { get; set; } = [];
    public List<string> InternalPackages { get; set; } = [];
    public List<string> ExcludePatterns { get; set; } = [];
    public List<ManualEdge> ManualEdges { get; set; } = [];
    /// <summary>Every package a scanned project produces counts as internal, whatever its prefix.</summary>
    public bool ProducedPackagesAreInternal { get; set; } = true;
    /// <summary>The NuGet v3 service index of the package source.</summary>
    public string? FeedUrl { get; set; }
    public AzureDevOpsSettings AzureDevOps { get; set; } = new();
    /// <summary>The branch whose last successful build counts as the last release; null means each repo's current branch.</summary>
    public string? Branch { get; set; }
    /// <summary>Folder for the Markdown reports; null means the default output folder.</summary>
    public string? OutputDir { get; set; }
    public bool ScanForSecrets { get; set; } = true;
    /// <summary>Files larger than this many MB are not read by the secrets scan.</summary>
    public int MaxFileSizeMb { get; set; } = 5;
    /// <summary>Reviewed and accepted secret findings (rule + file + name; never a value).</summary>
    public List<IgnoredFinding>? IgnoredFindings { get; set; }
    /// <summary>Projects the status check never asks to release (id, name, package id or repo name).</summary>
    public List<string> ReleaseExclude { get; set; } = [];

    [JsonIgnore]
    public long MaxFileBytes => MaxFileSizeMb * 1048576L;

    /// <summary>OutputDir, else the <c>out</c> folder beside the default workspace file.</summary>
    [JsonIgnore]
    public string EffectiveOutputDir => string.IsNullOrWhiteSpace(OutputDir)
        ? Path.Combine(SettingsStore.DefaultDirectory, "out")
        : OutputDir!;

    /// <summary>A deep copy: no list or nested object is shared with the original.</summary>
    public WorkspaceSettings Clone()
        => JsonSerializer.Deserialize<WorkspaceSettings>(JsonSerializer.Serialize(this, Json.Options), Json.Options)!;
}

/// <summary>A dependency the project files do not show (a runtime call, a message queue), entered by hand.</summary>
public sealed class ManualEdge
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Kind { get; set; } = "runtime";
    public string Note { get; set; } = "";
}

public sealed class AzureDevOpsSettings
{
    /// <summary>Builds are only asked about repositories whose origin is in this organization.</summary>
    public string? Organization { get; set; }
    /// <summary>The fallback team project.</summary>
    public string? Project { get; set; }
}

/// <summary>A reviewed secret finding the team accepted: rule and file, optionally project and name.</summary>
public sealed class IgnoredFinding
{
    public string? Rule { get; set; }
    public string? File { get; set; }
    public string? Project { get; set; }
    public string? Name { get; set; }
}
