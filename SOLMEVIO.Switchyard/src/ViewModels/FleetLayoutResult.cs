namespace SOLMEVIO.Switchyard.ViewModels;

using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Graph;

/// <summary>A node positioned on the fleet canvas (grid cells, zoom-free). Immutable records throughout so the
/// renderer's painted snapshot holds no mutable view models.</summary>
public sealed record FleetNode(string Id, string Label, NodeKind Kind, int Tier, int Column, int Row, SecretMark Marks, bool VersionProblem);

/// <summary>An edge between two positioned nodes; Project true = a ProjectReference.</summary>
public sealed record FleetEdge(string From, string To, bool Project);

/// <summary>
/// One tiered column of the map, with its title and the number of nodes in it.
/// </summary>
public sealed record FleetColumn(int Column, int Tier, string Title, int Count);

/// <summary>The fleet-map layout: positioned nodes, edges, tiered columns and the isolated nodes.</summary>
public sealed class FleetLayoutResult
{
    /// <summary>
    /// Every collection defaults to empty rather than null, so a result built without them can
    /// still be enumerated.
    /// </summary>
    public IReadOnlyList<FleetNode> Nodes { get; init; } = Array.Empty<FleetNode>();
    public IReadOnlyList<FleetEdge> Edges { get; init; } = Array.Empty<FleetEdge>();
    public IReadOnlyList<FleetColumn> Columns { get; init; } = Array.Empty<FleetColumn>();
    public IReadOnlyList<string> Isolated { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Rows comes from the layout itself and is not recomputed from Nodes.
    /// </summary>
    public int Rows { get; init; }

    /// <summary>
    /// Ids match case-insensitively. Returns null when no node has the id, so callers must handle
    /// that.
    /// </summary>
    public FleetNode Find(string id) => Nodes.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
}
