using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Theming;

/// <summary>
/// A control that colours itself. <see cref="ThemeApplier"/> gives it and its children the plain
/// colours first and calls this last, so what the control sets here wins.
/// </summary>
internal interface IThemed
{
    void ApplyTheme(ThemePalette p);
}
