namespace SOLMEVIO.Switchyard.Core.Scanning;

/// <summary>
/// Shared file walk for project folders; like the project scan it never follows reparse points and
/// turns unreadable folders into warnings.
/// </summary>
public static class SourceWalker
{
    /// <summary>Recursive file walk under a project directory skipping the given folders (by
    /// name), folder-relative path suffixes (<c>skipFolderPaths</c>, case-insensitive), and exclude patterns.
    /// Returns an empty list if <paramref name="dir"/> does not exist. Read-only.</summary>
    public static List<string> EnumerateFiles(string dir, string scanRoot, PathFilter? filter,
        IReadOnlySet<string> skipFolders, IReadOnlyList<string> skipFolderPaths, List<string> warnings)
    {
        var files = new List<string>();
        if (!Directory.Exists(dir)) return files;
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            var folder = stack.Pop();
            try
            {
                files.AddRange(Directory.EnumerateFiles(folder));
                foreach (var sub in Directory.EnumerateDirectories(folder))
                {
                    var name = Path.GetFileName(sub);
                    // Skip folders match by plain name at any depth, with the set's own comparer.
                    if (skipFolders.Contains(name)) continue;
                    var relToDir = Path.GetRelativePath(dir, sub).Replace('\\', '/');
                    // Suffix must end on a segment boundary: "obj/Debug" matches "src/obj/Debug"
                    // but not "src/xobj/Debug".
                    if (skipFolderPaths.Any(p => relToDir.EndsWith(p, StringComparison.OrdinalIgnoreCase)
                        && (relToDir.Length == p.Length || relToDir[relToDir.Length - p.Length - 1] == '/'))) continue;
                    // Exclude patterns are matched relative to the scan root, not the project
                    // folder, to agree with the project scan.
                    if (filter is not null && filter.IsDirectoryExcluded(name, Path.GetRelativePath(scanRoot, sub))) continue;
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                    stack.Push(sub);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                warnings.Add($"Could not read folder '{folder}': {ex.Message}");
            }
        }
        // Sorted because stack order reverses folder order; ordinal case-insensitive keeps results
        // repeatable.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <summary>The files directly in a project directory (no recursion), sorted.
    /// An unreadable or missing folder adds a warning and gives an empty list. Read-only.</summary>
    public static List<string> TopLevelFiles(string dir, List<string> warnings)
    {
        var files = new List<string>();
        // A missing folder throws DirectoryNotFoundException, an IOException, so it lands here as
        // a warning.
        try { files.AddRange(Directory.EnumerateFiles(dir)); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            warnings.Add($"Could not read folder '{dir}': {ex.Message}");
        }
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }
}
