namespace SOLMEVIO.Switchyard.Core.Graph;

/// <summary>Flat edge for tables and JSON.</summary>
public sealed record GraphEdge(
    string From,
    string To,
    DependencyVia Via,
    string? Pin,
    bool Floating);
