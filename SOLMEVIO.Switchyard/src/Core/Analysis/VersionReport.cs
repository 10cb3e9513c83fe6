using System.Collections.Generic;
using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Analysis;

/// <summary>
/// Dependents is a count, not a list of ids.
/// </summary>
public sealed record VersionProblem(string NodeId, NodeKind Kind, VersionProblemKind Problem, string Detail, int Dependents);

/// <summary>
/// A floor carries the evidence behind Value plus every pin applying to the node. Value is null
/// when no consumer pins a keyed version.
/// </summary>
public sealed record VersionFloor(string NodeId, string? Value, IReadOnlyList<string> Evidence, IReadOnlyList<PinInfo> Pins, IReadOnlyList<string> DateStyle);

public sealed record PinInfo(string By, string Pin);

public sealed record VersionReport(IReadOnlyList<VersionProblem> Problems, IReadOnlyList<VersionFloor> Floors);
