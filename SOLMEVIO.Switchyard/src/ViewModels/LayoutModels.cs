using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// One project as the layout places it: where it sits, and the name it is shown under.
/// </summary>
/// <param name="Tier">The longest chain of project references below it, so the foundation is tier zero.</param>
/// <param name="Column">Which column it is in, left to right; the columns are the tiers.</param>
/// <param name="Row">Where it sits down the column.</param>
public sealed record LayoutNode(string Id, string Label, NodeKind Kind, int Tier, int Column, int Row, LayoutRole Role);
