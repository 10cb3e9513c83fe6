namespace SOLMEVIO.Switchyard.Core.Graph;

/// <summary>A lightweight view of a node for neighbour lists.</summary>
public sealed record NodeRef(
    string Id,
    string Name,
    string? PackageId,
    NodeKind Kind,
    string Repo,
    string? Version,
    string Path)
{
    /// <summary>
    /// Path is the path relative to Root, not FullPath.
    /// </summary>
    public static NodeRef From(ProjectNode n) =>
        new(n.Id, n.Name, n.PackageId, n.Kind, n.Repo, n.Version, n.RelativePath);
}
