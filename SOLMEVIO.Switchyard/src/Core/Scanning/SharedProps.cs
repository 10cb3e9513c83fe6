using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace SOLMEVIO.Switchyard.Core.Scanning;

/// <summary>
/// Parses <c>Directory.Build.props</c> and <c>Directory.Packages.props</c> along the folder chain from a project
/// up to the scan root – the part of MSBuild evaluation the scan needs without MSBuild.
/// Supports the standard inheritance idiom (an <c>Import</c> using <c>GetPathOfFileAbove</c>)
/// by stopping each chain at the first file that does not import its parent; conditioned property groups
/// are read but recorded as conditioned, and properties with variable references in the value are skipped
/// (the project's own values still resolve).
/// </summary>
public sealed class SharedProps
{
    public const string BuildPropsName = "Directory.Build.props";
    public const string PackagesPropsName = "Directory.Packages.props";

    private readonly List<string> _warnings;
    private readonly Dictionary<string, Parsed?> _files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Chains are cached per project folder and file name, and parsed files per path, so sibling
    /// projects share both; a file that failed or is missing is cached as null and not retried.
    /// </summary>
    private readonly Dictionary<(string Dir, string FileName), List<Parsed>> _chains = new();
    private static readonly string[] Interesting =
        ["Version", "VersionPrefix", "TargetFramework", "TargetFrameworks", "PackageId",
         "GeneratePackageOnBuild", "IsPackable", "ManagePackageVersionsCentrally"];

    public SharedProps(List<string> warnings) => _warnings = warnings;

    /// <summary>Inner-most value of a property in the shared <c>Directory.Build.props</c> files from <paramref name="projectDir"/>
    /// up to the scan root – the project's own values are checked by the caller first.
    /// A conditioned value is returned like any other, marked as conditioned.</summary>
    public PropertyValue? BuildProperty(string projectDir, string scanRoot, string name)
    {
        foreach (var p in Chain(projectDir, scanRoot, BuildPropsName))
            if (p.Props.TryGetValue(name, out var v)) return v;
        return null;
    }

    /// <summary>The <c>&lt;PackageVersion&gt;</c> pinning <paramref name="packageId"/> with central package management on
    /// (resolved from the shared files' <c>ManagePackageVersionsCentrally</c> when <paramref name="projectSwitch"/> is null), if any.</summary>
    public string? CentralVersion(string projectDir, string scanRoot, bool? projectSwitch, string packageId)
    {
        if (!CentralEnabled(projectDir, scanRoot, projectSwitch)) return null;
        var packages = Chain(projectDir, scanRoot, PackagesPropsName);
        // Unconditioned pins anywhere in the chain beat conditioned pins, even a conditioned pin
        // in a closer file.
        foreach (var p in packages)
            if (p.Central.TryGetValue(packageId, out var v)) return v;
        foreach (var p in packages)
            if (p.CentralConditional.TryGetValue(packageId, out var v)) return v;
        return null;
    }

    /// <summary>Whether central package management is on for the project, down the chain: its own switch, else the shared files.</summary>
    public bool CentralEnabled(string projectDir, string scanRoot, bool? projectSwitch)
    {
        if (projectSwitch.HasValue) return projectSwitch.Value;
        // Without any Directory.Packages.props there is nothing to pin, so the switch is treated
        // as off regardless of shared settings.
        if (Chain(projectDir, scanRoot, PackagesPropsName).Count == 0) return false;
        // A props file (conditioned or not) setting the switch is a decision and is applied.
        foreach (var file in new[] { BuildPropsName, PackagesPropsName })
            foreach (var p in Chain(projectDir, scanRoot, file))
                if (p.Props.TryGetValue("ManagePackageVersionsCentrally", out var v))
                    return v.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    private List<Parsed> Chain(string projectDir, string scanRoot, string fileName)
    {
        var key = (Path.GetFullPath(projectDir), fileName);
        if (_chains.TryGetValue(key, out var cached)) return cached;

        var chain = new List<Parsed>();
        var stop = Norm(scanRoot);
        // Walks upward from the project folder; the loop also ends at the filesystem top if the
        // project lies outside the scan root.
        for (var dir = Norm(projectDir); dir is not null;)
        {
            var file = Path.Combine(dir, fileName);
            if (Load(file) is { } parsed)
            {
                chain.Add(parsed);
                // A file that does not import its parent ends inheritance, so files further up are
                // never loaded for this chain.
                if (!parsed.ImportsParent) break;       // inheritance stops here
            }
            // The root's own folder is still checked before stopping, so a props file in the scan
            // root applies.
            if (string.Equals(dir, stop, StringComparison.OrdinalIgnoreCase)) break;
            var parent = Path.GetDirectoryName(dir);
            dir = parent is { Length: > 0 } ? Norm(parent) : null;
        }
        _chains[key] = chain;
        return chain;
    }

    private static string Norm(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private Parsed? Load(string path)
    {
        if (_files.TryGetValue(path, out var cached)) return cached;
        Parsed? result = null;
        try
        {
            if (File.Exists(path)) result = Parse(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            _warnings.Add($"Could not read '{path}': {ex.Message.Split('\n')[0].Trim()}");
        }
        _files[path] = result;
        return result;
    }

    private static Parsed Parse(string path)
    {
        var xml = XDocument.Load(path);
        var result = new Parsed { Path = path };
        var project = xml.Root;
        if (project is null || project.Name.LocalName != "Project") return result;

        // Any Import mentioning GetPathOfFileAbove, anywhere in the file and under any condition,
        // counts as importing the parent.
        foreach (var import in project.Descendants().Where(e => e.Name.LocalName == "Import"))
            if (((string?)import.Attribute("Project") ?? "").Contains("GetPathOfFileAbove", StringComparison.OrdinalIgnoreCase))
                result.ImportsParent = true;

        foreach (var group in project.Elements().Where(e => e.Name.LocalName == "PropertyGroup"))
        {
            var conditioned = !string.IsNullOrEmpty((string?)group.Attribute("Condition"));
            foreach (var element in group.Elements())
            {
                var name = element.Name.LocalName;
                if (!Interesting.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                // First occurrence in the file wins, case-insensitively, matching how project
                // values are read.
                if (result.Props.ContainsKey(name)) continue;
                var value = element.Value.Trim();
                // Values using $(...) cannot be evaluated without MSBuild, so they are dropped and
                // an outer file's value may show through.
                if (value.Length == 0 || value.Contains("$(", StringComparison.Ordinal)) continue;
                result.Props[name] = new PropertyValue(value, conditioned || !string.IsNullOrEmpty((string?)element.Attribute("Condition")));
            }
        }
        foreach (var group in project.Elements().Where(e => e.Name.LocalName == "ItemGroup"))
        {
            var conditioned = !string.IsNullOrEmpty((string?)group.Attribute("Condition"));
            foreach (var item in group.Elements().Where(e => e.Name.LocalName == "PackageVersion"))
            {
                var id = ((string?)item.Attribute("Include"))?.Trim();
                var version = (string?)item.Attribute("Version") ?? item.Elements().FirstOrDefault(e => e.Name.LocalName == "Version")?.Value;
                version = version?.Trim();
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(version) || version.Contains("$(", StringComparison.Ordinal)) continue;
                var target = conditioned || !string.IsNullOrEmpty((string?)item.Attribute("Condition"))
                    ? result.CentralConditional : result.Central;
                // TryAdd keeps the first pin of a package within a file; later duplicates are
                // ignored.
                target.TryAdd(id, version);
            }
        }
        return result;
    }

    private sealed class Parsed
    {
        public string Path = "";
        public Dictionary<string, PropertyValue> Props = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Central = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> CentralConditional = new(StringComparer.OrdinalIgnoreCase);
        public bool ImportsParent;
    }
}
