using System.Text.Json;

namespace SOLMEVIO.Switchyard.Core.Settings;

/// <summary>Reads and writes the workspace file.</summary>
public static class SettingsStore
{
    /// <summary>%LOCALAPPDATA%\SOLMEVIO\Switchyard (~/.local/share/SOLMEVIO/Switchyard elsewhere).</summary>
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.CompanyFolder, AppInfo.Name);

    public static string DefaultPath { get; } = Path.Combine(DefaultDirectory, "workspace.json");

    /// <summary>
    /// An explicit path must exist; the default file is used only when it exists, else the
    /// defaults apply. A file that is not valid JSON is an <see cref="InvalidDataException"/>.
    /// </summary>
    public static WorkspaceSettings Load(string? path, bool explicitPath)
    {
        path ??= DefaultPath;
        if (!File.Exists(path))
        {
            if (explicitPath) throw new FileNotFoundException($"The workspace file '{path}' does not exist.", path);
            return new WorkspaceSettings();
        }
        try
        {
            return JsonSerializer.Deserialize<WorkspaceSettings>(File.ReadAllText(path), Json.Options) ?? new WorkspaceSettings();
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"The workspace file '{path}' is not valid: {e.Message}");
        }
    }

    /// <summary>Writes to a temporary file and renames it over the old one, so a crash mid-write
    /// never leaves a truncated workspace file. Failures are thrown.</summary>
    public static void Save(WorkspaceSettings settings, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json.Options));
        File.Move(tmp, path, overwrite: true);
    }
}
