using SOLMEVIO.Switchyard.Core.Graph;
using System.Collections.Generic;

namespace SOLMEVIO.Switchyard.Core.Analysis;

/// <summary>
/// Dependents is the number of distinct nodes that depend on NodeId.
/// </summary>
public sealed record VersionProblem(string NodeId, NodeKind NodeKind, VersionProblemKind Problem, string Detail, int Dependents);

/// <summary>
/// Floor is null when no consumer pins a keyed version; Warnings holds the date-style pin messages.
/// </summary>
public sealed record VersionFloor(string NodeId, string? Floor, IReadOnlyList<string> Sources, IReadOnlyList<PinInfo> Pins, IReadOnlyList<string> Warnings);
