using System.Collections.Generic;
using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Analysis;

/// <summary>One package in an unused-package list, with the nodes that reference it.</summary>
public sealed record UnusedEntry(NodeRef Node, IReadOnlyList<string> UsedBy);

/// <summary>The packages nothing references, and those referenced only by unused packages.</summary>
public sealed record UnusedResult(int TotalPackages, IReadOnlyList<UnusedEntry> ReferencedByNothing,
    IReadOnlyList<UnusedEntry> OnlyUsedByUnused);
