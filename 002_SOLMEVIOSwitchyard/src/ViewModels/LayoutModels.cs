using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// What one project is for, on the layout.
/// </summary>
public enum LayoutRole
{
    Plain,
    Anchor,
    Leaf,
}

/// <summary>
/// One project as the layout places it: where it sits, and the name it is shown under.
/// </summary>
/// <param name="Tier">The longest chain of project references below it, so the foundation is tier zero.</param>
/// <param name="Column">Which column it is in, left to right; the columns are the tiers.</param>
/// <param name="Row">Where it sits down the column.</param>
public sealed record LayoutNode(string Id, string Label, NodeKind Kind, int Tier, int Column, int Row, LayoutRole Role);

/// <summary>
/// One reference, from what depends on what to what it depends on.
/// </summary>
/// <remarks>
/// <c>InSolution</c> is true when any of the references between the two ends is a project
/// reference.
/// </remarks>
public sealed record FleetEdge(string From, string To, bool InSolution);

/// <summary>One line of foundation: the projects at this depth, named.</summary>
public sealed record FleetColumn(int Index, int Tier, string Title, int Count);

/// <summary>
/// The fleet laid out left to right by dependency.
/// </summary>
public sealed class FleetLayoutResult
{
    public IReadOnlyList<FleetNode> Nodes { get; init; } = Array.Empty<FleetNode>();
    public IReadOnlyList<FleetEdge> Edges { get; init; } = Array.Empty<FleetEdge>();
    public IReadOnlyList<FleetColumn> Columns { get; init; } = Array.Empty<FleetColumn>();
    /// <summary>
    /// Rows is the length of the longest column, zero when nothing is drawn.
    /// </summary>
    public int Rows { get; init; }

    /// <summary>Projects the scan knows of but nothing in it connects: one integration
    /// nothing else references, or an old executable nothing holds any more.</summary>
    /// <remarks>They are still part of the fleet, and the list names them; the canvas does
    /// not draw a node with no line to it.</remarks>
    public IReadOnlyList<string> Isolated { get; init; } = Array.Empty<string>();
}
