using SOLMEVIO.Switchyard.Core;

namespace SOLMEVIO.Switchyard.UI;

/// <summary>The desktop program's name, version and icon, as shown in titles and message boxes.</summary>
internal static class UiInfo
{
    public static string Name => AppInfo.Name;

    /// <summary>The name and the three-part version of this program, for example "Switchyard 1.0.0".</summary>
    public static string VersionText => Name + " " + typeof(UiInfo).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// The icon the shell shows for the program file, or <c>null</c> when it cannot be read; the
    /// caller then keeps the default window icon.
    /// </summary>
    public static Icon? AppIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
