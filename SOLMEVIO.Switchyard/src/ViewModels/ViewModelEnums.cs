/*
 * Highlight roles for fleet and layout views, and the dark or light theme.
 */
namespace SOLMEVIO.Switchyard.ViewModels;

public enum FleetRole
{
    Normal,
    Changed,
    Direct,
    Cascade,
    Dimmed,
}

public enum LayoutRole
{
    Selected,
    Dependency,
    Dependent,
}

public enum ThemeMode
{
    Dark,
    Light,
}
