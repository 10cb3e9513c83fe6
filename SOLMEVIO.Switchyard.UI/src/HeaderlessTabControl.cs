namespace SOLMEVIO.Switchyard.UI;

/// <summary>
/// A <see cref="TabControl"/> that keeps the pages and the selection but shows no headers and no
/// border: the pages cover the whole control, and the <see cref="Panels.TabStrip"/> above draws
/// the tabs. Both WinForms on .NET Framework and Mono size the pages to
/// <see cref="DisplayRectangle"/>, so this one override hides the headers on both.
/// </summary>
internal sealed class HeaderlessTabControl : TabControl
{
    public override Rectangle DisplayRectangle => ClientRectangle;
}
