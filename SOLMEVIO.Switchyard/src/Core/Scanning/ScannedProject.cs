namespace SOLMEVIO.Switchyard.Core.Scanning;

/// <summary>An MSBuild property or <c>&lt;PackageVersion&gt;</c> plus whether it came from between a <c>Condition</c> (ignored by the scanner).</summary>
public sealed record PropertyValue(string Value, bool Conditional);

/// <summary>A <c>PackageReference</c>; <c>Floating</c> when its version contains a wildcard (<c>Version="4.*"</c>).</summary>
public sealed record ScannedPackageReference(string Name, string? Version, bool Floating);

/// <summary>One scanned <c>.csproj</c>.</summary>
public sealed class ScannedProject
{
    /// <summary>The .csproj itself.</summary>
    public required string FullPath { get; init; }

    /// <summary>Relative to the scan root it was found under.</summary>
    public required string RelativePath { get; init; }

    /// <summary>The scan root it was found under, normalised.</summary>
    public required string Root { get; init; }

    /// <summary>First path segment under the root – a folder, not necessarily a git repository.</summary>
    public required string Repo { get; init; }

    /// <summary>File name without extension.</summary>
    public required string Name { get; init; }

    /// <summary>The <c>&lt;Version&gt;</c>, else the <c>&lt;VersionPrefix&gt;</c>, found in this project or its shared props files; <c>null</c> if neither is set.</summary>
    public PropertyValue? Version { get; init; }

    /// <summary>The <c>&lt;PackageId&gt;</c> found in this project or its shared props files, if any.</summary>
    public string? PackageId { get; init; }

    /// <summary>The <c>&lt;GeneratePackageOnBuild&gt;</c> switch found in this project or its shared props files, if any.</summary>
    public bool GeneratePackageOnBuild { get; init; }

    /// <summary>The <c>&lt;IsPackable&gt;</c> switch found in this project or its shared props files, three-valued: false actively disables packing.</summary>
    public bool? IsPackable { get; init; }

    /// <summary>The <c>TargetFramework</c>, else the <c>TargetFrameworks</c>, found in this project or its shared props files, verbatim; <c>null</c> if neither is declared.</summary>
    public string? TargetFramework { get; init; }

    /// <summary>Absolute paths of the referenced .csproj (normalised; referenced files need not exist).</summary>
    public List<string> ProjectReferences { get; init; } = [];

    /// <summary>The PackageReferences declared directly in the file; without a <c>Version</c> the <c>VersionOverride</c> is used, else the pin from <c>Directory.Packages.props</c> under central package management (conditioned pins last).</summary>
    public List<ScannedPackageReference> PackageReferences { get; init; } = [];
}

/// <summary>Result of one scan.</summary>
public sealed class ScanResult
{
    /// <summary>Number of root folders actually found on disk.</summary>
    public int RootsScanned { get; set; }

    /// <summary>Every project found, deduplicated by full path and pruned by the exclude patterns, in discovery order.</summary>
    public List<ScannedProject> Projects { get; } = [];

    /// <summary>Something went wrong during the scan.</summary>
    public List<string> Warnings { get; } = [];
}
