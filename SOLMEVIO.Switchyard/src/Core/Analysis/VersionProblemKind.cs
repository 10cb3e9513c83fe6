using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.Core.Analysis;

/// <summary>
/// One finding. Ordered so rows sort straight into the working order: missing before placeholder before a date-style
/// version.
/// </summary>
public enum VersionProblemKind
{
    /// <summary>
    /// Declaration order is the report sort order; reordering members reorders the report.
    /// </summary>
    Missing,
    Placeholder,
    DateStyleVersion,
    PinnedDateStyle,
    Floating,
    PinnedBehindSource,
    ManyPins,
    DuplicatePackageId,
    UnresolvedInternalPackage,
}
