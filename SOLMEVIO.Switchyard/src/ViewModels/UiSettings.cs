/*
 * Keeps the theme choice in its own JSON file, apart from other settings. Load returns defaults
 * whenever the file is missing, unreadable or malformed. Save writes a temporary file and then
 * moves it over the target.
 */
using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.ViewModels;

/// The workspace dial (theme). Its own small file beside the layout
/// file: same SettingsStore atomic JSON pattern, but SEPARATELY loaded
/// and written — a dial nudge can never read-modify-write the
/// engineer's committed settings.json (every writer
/// touches only the fields it owns).
public sealed class UiSettings
{
    [System.Text.Json.Serialization.JsonIgnore]
    public ThemeMode Mode
    {
        // Any other Theme value, including null or an unknown word, reads as Dark; case and
        // surrounding spaces are ignored, so " Light " counts as light.
        get => string.Equals(Theme?.Trim(), "light", StringComparison.OrdinalIgnoreCase)
            ? ThemeMode.Light
            : ThemeMode.Dark;
        set => Theme = value == ThemeMode.Light ? "light" : "dark";
    }

    /// <summary>
    /// Only this string is serialized, since Mode is marked JsonIgnore.
    /// </summary>
    public string Theme { get; set; } = "dark";
}

public static class UiSettingsStore
{
    public static string DefaultPath { get; } =
        Path.Combine(SettingsStore.DefaultDirectory, "ui-settings.json");

    public static UiSettings Load(string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            // A file holding JSON null deserializes to null, which also falls back to defaults.
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<UiSettings>(
                      File.ReadAllText(path), Json.Options) ?? new UiSettings()
                : new UiSettings();
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException
                      or System.Text.Json.JsonException or NotSupportedException
                      or ArgumentException)
        {
            return new UiSettings();
        }
    }

    public static bool Save(UiSettings settings, string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // Saving a fresh object built from Mode normalizes Theme, so " Light " is written as
            // "light" and "blue" as "dark".
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(
                new UiSettings { Mode = settings.Mode }, Json.Options));
            // If the write fails, the existing file stays as it was.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException
                      or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }
}
