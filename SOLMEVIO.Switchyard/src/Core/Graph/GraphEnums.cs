/*
 * Enums for the dependency graph: dependency route, node flags, node kind and whether a node's
 * version is usable.
 */
namespace SOLMEVIO.Switchyard.Core.Graph;

public enum DependencyVia
{
    Project,
    Package,
}

public enum FlagCode
{
    DuplicatePackageId,
    UnresolvedInternalPackage,
    Floating,
    NoVersion,
}

public enum NodeKind
{
    Package,
    App,
    InSolutionLibrary,
}

public enum VersionState
{
    Ok,
    Missing,
    Placeholder,
}
