using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Theming;

/// <summary>
/// The one theme of the whole window: dark or light, read from ui-settings.json by
/// <see cref="Load"/> and switched by <see cref="Toggle"/>. Owner-drawn controls read
/// <see cref="Palette"/> on every paint; everything else is recoloured by
/// <see cref="ThemeApplier"/> when <see cref="Changed"/> is raised.
/// </summary>
internal static class ThemeManager
{
    public static ThemeMode Mode { get; private set; } = ThemeMode.Dark;

    /// <summary>The colours of the current <see cref="Mode"/>.</summary>
    public static ThemePalette Palette => ThemePalette.For(Mode);

    /// <summary>Raised after every switch, once <see cref="Mode"/> and <see cref="Palette"/> are the new ones.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Takes the mode saved in ui-settings.json; a missing or unreadable file gives dark. Raises
    /// nothing: it runs before the window is built.
    /// </summary>
    public static void Load() => Mode = UiSettingsStore.Load().Mode;

    /// <summary>
    /// Switches between dark and light and, when <paramref name="save"/> is true, keeps the choice
    /// in ui-settings.json for the next start. A failed save keeps the switch for this run only.
    /// </summary>
    public static void Toggle(bool save)
    {
        Mode = Mode == ThemeMode.Dark ? ThemeMode.Light : ThemeMode.Dark;
        if (save) UiSettingsStore.Save(new UiSettings { Mode = Mode });
        Changed?.Invoke();
    }

    /// <summary>
    /// <paramref name="top"/> laid over <paramref name="under"/> at opacity <paramref name="amount"/>
    /// (0 gives <paramref name="under"/>, 1 gives <paramref name="top"/>); the result is opaque.
    /// </summary>
    public static Color Mix(Color top, Color under, float amount)
    {
        var a = Math.Clamp(amount, 0f, 1f);
        int Channel(int t, int u) => (int)Math.Round(u + (t - u) * a);
        return Color.FromArgb(Channel(top.R, under.R), Channel(top.G, under.G), Channel(top.B, under.B));
    }
}
