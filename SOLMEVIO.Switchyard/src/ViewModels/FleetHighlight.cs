using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// What the canvas should draw for the package under the cursor: the change itself, what
/// feels it directly, what follows from that, and everything else.
/// </summary>
public sealed class FleetHighlight
{
    /// <summary>
    /// Shared empty instance; its sets are never exposed for writing, so sharing across callers is
    /// harmless.
    /// </summary>
    public static FleetHighlight None { get; } = new(null, new(), new());

    readonly HashSet<string> _direct;
    readonly HashSet<string> _cascade;

    FleetHighlight(string? selected, HashSet<string> direct, HashSet<string> cascade)
    {
        Selected = selected;
        _direct = direct;
        _cascade = cascade;
    }

    public string? Selected { get; }
    public bool Active => Selected is not null;
    public int DirectCount => _direct.Count;
    public int CascadeCount => _cascade.Count;

    /// <summary>
    /// The cascade for <paramref name="id"/>. An id the scan never saw is the same as nothing
    /// selected.
    /// </summary>
    public static FleetHighlight For(DependencyGraph g, string? id)
    {
        // A null or unknown id yields None, so callers need no separate check before asking for
        // roles.
        var node = id is null ? null : g.TryGet(id);
        if (node is null)
            return None;

        var impact = ImpactAnalyzer.Analyze(g, node);
        return new FleetHighlight(
            node.Id,
            new HashSet<string>(impact.Direct.Select(e => e.Node.Id), StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(impact.Cascade.Select(e => e.Node.Id), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// How one project is drawn under this highlight: the selected project is the change
    /// itself, then what feels it directly, then the cascade; everything else is dimmed.
    /// </summary>
    public FleetRole RoleOf(string id)
    {
        if (Selected is null)
            return FleetRole.Normal;
        // The check order matters: the selected project wins over direct, and direct over cascade,
        // if an id appears in more than one.
        if (string.Equals(id, Selected, StringComparison.OrdinalIgnoreCase))
            return FleetRole.Changed;
        if (_direct.Contains(id))
            return FleetRole.Direct;
        // Anything outside the analysis, isolated projects included, is dimmed.
        return _cascade.Contains(id) ? FleetRole.Cascade : FleetRole.Dimmed;
    }

    /// <summary>
    /// A relation is drawn in the colour of the change only when both ends are part of this
    /// one.
    /// </summary>
    public bool IsHot(FleetEdge e) => Active && RoleOf(e.From) != FleetRole.Dimmed && RoleOf(e.To) != FleetRole.Dimmed;
}
