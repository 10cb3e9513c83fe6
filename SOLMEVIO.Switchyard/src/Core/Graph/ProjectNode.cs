namespace SOLMEVIO.Switchyard.Core.Graph;

/// <summary>
/// One project in the graph.
///
/// Three roles:
///
/// * Package  - produces a NuGet package. This is what consumers pin.
/// * Leaf     - application or harness; depends, nothing depends on it.
/// * Shared   - produces no package, but another project references it
///              by project.
///
/// Id is a unique readable key: the project name, or for duplicated
/// names it becomes Repo\Name.
/// </summary>
public sealed class ProjectNode
{
    /// <summary>
    /// Unique across the graph; it is what Dependency.To and ToString return.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";          // csproj base name
    public string Repo { get; init; } = "";          // repository name
    public string Root { get; init; } = "";          // checkout folder
    public string RelativePath { get; init; } = "";  // csproj path relative to Root
    public string FullPath { get; init; } = "";      // absolute csproj path

    public NodeKind Kind { get; init; }

    /// <summary>The id consumers reference this project by, when it produces a package.</summary>
    public string? PackageId { get; init; }

    /// <summary>
    /// Raw text as declared; VersionState says whether it is missing, a placeholder or concrete.
    /// </summary>
    public string? Version { get; init; }
    public VersionState VersionState { get; init; }

    /// <summary>Version declared under a PropertyGroup condition.</summary>
    public bool VersionConditional { get; init; }

    public string? TargetFramework { get; init; }
    /// <summary>
    /// Null means the project did not say, which is not the same as false.
    /// </summary>
    public bool? IsPackable { get; init; }

    /// <summary>Outgoing edges.</summary>
    public List<Dependency> Dependencies { get; init; } = [];

    /// <summary>
    /// Warnings about this node; a node can carry several, including several of the same code.
    /// </summary>
    public List<NodeFlag> Flags { get; init; } = [];

    public override string ToString() => Id;
}

public sealed class NodeFlag
{
    public FlagCode Code { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// One outgoing edge.
///
/// To is null when the target could not be resolved: a renamed or retired
/// package that nothing here produces any more. Keeping it rather than
/// dropping it is the point - the stale reference that breaks a checkout.
/// </summary>
public sealed class Dependency
{
    /// <summary>
    /// Holds a node Id, never a package name; the name goes in UnresolvedPackage instead.
    /// </summary>
    public string? To { get; init; }
    public DependencyVia Via { get; init; }

    /// <summary>The version asserted by the package reference.</summary>
    public string? Pin { get; init; }

    /// <summary>
    /// Set from the reference; the Pin text is then a range or wildcard rather than one version.
    /// </summary>
    public bool Floating { get; init; }

    /// <summary>Set when To is null: the package named by the reference.</summary>
    public string? UnresolvedPackage { get; init; }
}
