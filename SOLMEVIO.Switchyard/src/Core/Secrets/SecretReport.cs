using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Secrets;

/// <summary>One secrets scan over a set of projects. Only projects with findings are listed.</summary>
public sealed class SecretReport
{
    public int ProjectsScanned { get; set; }
    /// <summary>Findings hidden by the workspace ignore list.</summary>
    public int Ignored { get; set; }
    /// <summary>Files that could not be read or were over the size limit.</summary>
    public int FilesSkipped { get; set; }
    public List<SecretProjectResult> Projects { get; set; } = [];
    public List<string> Warnings { get; set; } = [];

    public int Total => Projects.Sum(p => p.Findings.Count);
    /// <summary>[S] findings: hard-coded in source.</summary>
    public int HardCoded => Projects.Sum(p => p.HardCoded);
    /// <summary>[F] findings: read from or kept in files.</summary>
    public int FromFile => Projects.Sum(p => p.FromFile);
    /// <summary>Some files were not scanned, so a clean result is not proof.</summary>
    public bool Incomplete => FilesSkipped > 0;
}

public sealed class SecretProjectResult
{
    public string Id { get; init; } = "";
    /// <summary>The project file, relative to its root.</summary>
    public string Path { get; init; } = "";
    public NodeKind Kind { get; init; }
    public List<SecretFinding> Findings { get; } = [];
    /// <summary>The per-project limit was reached; there may be more.</summary>
    public bool Truncated { get; set; }
    public int Ignored { get; set; }
    public int FilesSkipped { get; set; }
    public int HardCoded { get; set; }
    public int FromFile { get; set; }
}

/// <summary>Where a secret probably is, and by which rule; never the value.</summary>
public sealed class SecretFinding
{
    public SecretKind Kind { get; init; }
    public string Rule { get; init; } = "";
    public string File { get; init; } = "";
    /// <summary>1-based; 0 when the finding is the file itself.</summary>
    public int Line { get; init; }
    /// <summary>The identifier the value was assigned to, when it is safe to show.</summary>
    public string? Name { get; init; }
    public SecretSeverity Severity { get; init; }

    public string Badge => Kind == SecretKind.HardCoded ? "S" : "F";
    public string Description => SecretRules.Describe(Rule);
}
