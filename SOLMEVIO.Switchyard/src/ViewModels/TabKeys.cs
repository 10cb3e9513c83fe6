/*
 * Short string keys naming each tab. BuildOrder maps to "order" and NeedsUpdate to "needs"; the
 * other keys are the lower-case tab name.
 */
namespace SOLMEVIO.Switchyard.ViewModels;

public static class TabKeys
{
    public const string Workspace = "workspace";
    public const string Projects = "projects";
    public const string Impact = "impact";
    public const string BuildOrder = "order";
    public const string NeedsUpdate = "needs";
    public const string Versions = "versions";
    public const string Unused = "unused";
    public const string Api = "api";
    public const string Secrets = "secrets";
    public const string Graph = "graph";
    public const string License = "license";
}
