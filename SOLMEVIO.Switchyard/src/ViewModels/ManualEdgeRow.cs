using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.ViewModels;

/// One row of the Manual Edges ledger — From node → To node,
/// with the edge's kind and note.
public sealed class ManualEdgeRow
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    /// <summary>
    /// New rows default to a runtime edge; Kind is free text, not checked here.
    /// </summary>
    public string Kind { get; set; } = "runtime";
    public string Note { get; set; } = "";
}
