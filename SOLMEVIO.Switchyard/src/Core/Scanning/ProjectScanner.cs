using System.IO;
using System.Xml.Linq;
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Core.Scanning;

/// <summary>Finds <c>.csproj</c> files under the scan roots and extracts their MSBuild-effective properties.
/// MSBuild itself is never needed – it resolves <c>Directory.Build.props</c>, <c>Directory.Packages.props</c> and project references by hand:
/// values the project itself sets win, the inner-most shared file wins otherwise,
/// and <c>Condition</c>s are ignored (recorded as a fact).</summary>
public static class ProjectScanner
{
    /// <summary>Scans <paramref name="settings"/>' roots. Read-only, no MSBuild, no <c>dotnet</c>.</summary>
    public static ScanResult Scan(WorkspaceSettings settings)
    {
        // Warnings, the shared-props cache and the duplicate set live for the whole scan, so
        // nested or repeated roots parse each file once and report each project once.
        var result = new ScanResult();
        var filter = new PathFilter(settings.ExcludePatterns);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var shared = new SharedProps(result.Warnings);

        foreach (var root in settings.Roots)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                result.Warnings.Add("A blank root folder was ignored.");
                continue;
            }
            string scanRoot;
            // Trailing separators are trimmed (a drive root keeps its own) so relative paths and
            // the chain's stop folder compare equal however the root was typed; an invalid path
            // becomes a warning instead of ending the scan.
            try { scanRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root.Trim())); }
            catch (Exception ex) { result.Warnings.Add($"Root '{root}' is not a valid path: {ex.Message}"); continue; }
            if (!Directory.Exists(scanRoot))
            {
                result.Warnings.Add($"Root '{scanRoot}' does not exist; skipped.");
                continue;
            }

            result.RootsScanned++;
            // The folder itself may legitimately contain a project; name it after the folder.
            var rootName = Path.GetFileName(scanRoot);
            // A drive root such as "C:\" has no file name, so the full root path is used as the
            // name.
            if (rootName.Length == 0) rootName = scanRoot;

            foreach (var file in EnumerateProjectFiles(scanRoot, filter, result.Warnings))
            {
                // Keyed by full path, case-insensitive; the first root that finds a file owns it,
                // so a later nested root never reports it again.
                if (!seen.Add(file)) continue;                      // the same root listed twice, or nested roots

                var relative = Path.GetRelativePath(scanRoot, file);
                var name = Path.GetFileNameWithoutExtension(file);
                if (filter.IsProjectExcluded(Path.GetFileName(file), name, relative)) continue;

                // Parse returns null for unreadable or non-project files, and has already added
                // the warning.
                var project = Parse(file, relative, scanRoot, rootName, result.Warnings, shared);
                if (project is not null) result.Projects.Add(project);
            }
        }
        return result;
    }

    // ----- file discovery -----

    /// <summary>Depth-first enumeration, sorted. Unreadable folders become warnings, not failures;
    /// reparse points (junction loops, symlinks to shared folders) are not followed.</summary>
    private static List<string> EnumerateProjectFiles(string root, PathFilter filter, List<string> warnings)
    {
        var files = new List<string>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                    if (string.Equals(Path.GetExtension(file), ".csproj", StringComparison.OrdinalIgnoreCase))
                        files.Add(file);
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(sub);
                    if (filter.IsDirectoryExcluded(name, Path.GetRelativePath(root, sub))) continue;
                    // Checked after the exclude filter so excluded folders never cost an attribute
                    // read; a junction loop would otherwise never end.
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                    stack.Push(sub);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                warnings.Add($"Could not read folder '{dir}': {ex.Message}");
            }
        }
        // The stack visits folders in reverse order, so the sort is what makes the order
        // repeatable; it is ordinal, so "B.csproj" sorts before "a.csproj" only by case-folded
        // value.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    // ----- project parsing -----

    private static ScannedProject? Parse(string file, string rel, string root, string rootName,
        List<string> warnings, SharedProps shared)
    {
        XDocument xml;
        try { xml = XDocument.Load(file); }
        catch (Exception ex)
        {
            // Only the first line of the parser message is kept, so one warning stays one line.
            warnings.Add($"Could not parse '{file}': {ex.Message.Split('\n')[0].Trim()}");
            return null;
        }
        var project = xml.Root;
        if (project is null || project.Name.LocalName != "Project")
        {
            warnings.Add($"'{file}' is not an MSBuild project; skipped.");
            return null;
        }

        var dir = Path.GetDirectoryName(file)!;

        // The project's own value wins even when it is conditioned; only when it is absent or
        // blank are the shared Directory.Build.props files consulted.
        PropertyValue? Shared(string name) => Prop(project, name) ?? shared.BuildProperty(dir, root, name);

        // Version and VersionPrefix are resolved separately, so a project's VersionPrefix loses to
        // a Version set in a shared file.
        var version = Shared("Version") ?? Shared("VersionPrefix");
        var packageId = Shared("PackageId");
        var generatePackageOnBuild = Shared("GeneratePackageOnBuild");
        var isPackable = Shared("IsPackable");
        var targetFramework = Shared("TargetFramework") ?? Shared("TargetFrameworks");
        // Only the project's own switch is read here; null means "not stated" and lets
        // CentralVersion fall back to the shared files.
        var central = Prop(project, "ManagePackageVersionsCentrally");
        var centralMode = central is null ? (bool?)null : central.Value.Equals("true", StringComparison.OrdinalIgnoreCase);

        var projectReferences = new List<string>();
        var packageReferences = new List<ScannedPackageReference>();
        // Only top-level ItemGroups are read, and their Condition is ignored, so conditioned
        // references are listed like any other.
        foreach (var item in project.Elements().Where(e => e.Name.LocalName == "ItemGroup").SelectMany(g => g.Elements()))
        {
            var include = (string?)item.Attribute("Include");
            if (string.IsNullOrWhiteSpace(include)) continue;
            switch (item.Name.LocalName)
            {
                case "ProjectReference":
                    // Backslashes become the platform separator so Windows-style references
                    // resolve on other systems; the target need not exist.
                    try { projectReferences.Add(Path.GetFullPath(Path.Combine(dir, include.Trim().Replace('\\', Path.DirectorySeparatorChar)))); }
                    catch (Exception) { warnings.Add($"'{file}': ProjectReference '{include}' is not a valid path."); }
                    break;
                case "PackageReference":
                    var packageVersion = (string?)item.Attribute("Version");
                    // Order of precedence: Version attribute, Version element, VersionOverride
                    // attribute, VersionOverride element, then the central pin.
                    if (string.IsNullOrWhiteSpace(packageVersion))
                        packageVersion = item.Elements().FirstOrDefault(e => e.Name.LocalName == "Version")?.Value.Trim();
                    if (string.IsNullOrWhiteSpace(packageVersion))
                    {
                        packageVersion = (string?)item.Attribute("VersionOverride");
                        if (string.IsNullOrWhiteSpace(packageVersion))
                            packageVersion = item.Elements().FirstOrDefault(e => e.Name.LocalName == "VersionOverride")?.Value.Trim();
                    }
                    if (string.IsNullOrWhiteSpace(packageVersion))
                        packageVersion = shared.CentralVersion(dir, root, centralMode, include.Trim());   // central management
                    if (string.IsNullOrWhiteSpace(packageVersion)) packageVersion = null;
                    else packageVersion = packageVersion.Trim();
                    packageReferences.Add(new ScannedPackageReference(include.Trim(), packageVersion,
                        packageVersion is not null && packageVersion.Contains('*')));
                    break;
            }
        }

        // For "repoA/src/App/App.csproj" Repo is "repoA"; a project directly in the root gets the
        // root's folder name.
        var segments = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        return new ScannedProject
        {
            FullPath = file,
            RelativePath = rel,
            Root = root,
            Repo = segments.Length > 1 ? segments[0] : rootName,
            Name = Path.GetFileNameWithoutExtension(file),
            Version = version,
            PackageId = packageId?.Value,
            GeneratePackageOnBuild = generatePackageOnBuild is not null
                && generatePackageOnBuild.Value.Equals("true", StringComparison.OrdinalIgnoreCase),
            IsPackable = isPackable is null ? null
                : isPackable.Value.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                : isPackable.Value.Equals("false", StringComparison.OrdinalIgnoreCase) ? false
                : null,
            TargetFramework = targetFramework?.Value,
            ProjectReferences = projectReferences,
            PackageReferences = packageReferences,
        };
    }

    /// <summary>First non-empty value of a property in the project's own (unconditional-or-conditional) top-level PropertyGroups.</summary>
    private static PropertyValue? Prop(XElement project, string name)
    {
        foreach (var group in project.Elements().Where(e => e.Name.LocalName == "PropertyGroup"))
            foreach (var element in group.Elements().Where(e => e.Name.LocalName == name))
            {
                var value = element.Value.Trim();
                // The first non-empty occurrence across all groups wins, unlike MSBuild where the
                // last assignment wins.
                if (value.Length > 0) return new PropertyValue(value, !string.IsNullOrEmpty((string?)element.Attribute("Condition")));
            }
        return null;
    }
}
