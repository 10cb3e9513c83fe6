namespace SOLMEVIO.Switchyard.Core.Scanning;

using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Glob-style exclusions (for example **/obj/** and **/*.Designer.cs) applied while walking, so build junk
/// and generated files never enter the code graph. A pattern with a slash is matched against the folder's
/// path; one without a slash is matched against a file or folder name.
/// </summary>
public sealed class PathFilter
{
    /// <summary>
    /// Patterns with no slash are compared to a single file, folder or project name.
    /// </summary>
    private readonly List<Regex> _names = new();
    /// <summary>
    /// Patterns that contain a slash are compared to the whole relative path.
    /// </summary>
    private readonly List<Regex> _paths = new();

    public PathFilter(IEnumerable<string> patterns)
    {
        foreach (var raw in patterns)
        {
            // Null, blank and slash-only patterns are skipped rather than turned into a regex that
            // matches everything or nothing.
            var p = raw?.Trim();
            if (string.IsNullOrEmpty(p)) continue;
            // Leading and trailing slashes are removed, so "/obj/" becomes a name pattern that
            // matches any folder called obj.
            var norm = p.Replace('\\', '/').Trim('/');
            if (norm.Length == 0) continue;
            if (norm.IndexOf('/') >= 0) _paths.Add(ToRegex(norm)); else _names.Add(ToRegex(norm));
        }
    }

    /// <summary>
    /// Only * and ? are wildcards, and * also crosses '/', so ** behaves the same as *.
    /// </summary>
    private static Regex ToRegex(string glob) =>
        new("^" + Regex.Escape(glob).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// True if a directory (by its name and relative path) matches an exclusion.
    public bool IsDirectoryExcluded(string name, string relativePath) =>
        _names.Any(r => r.IsMatch(name)) || MatchesPath(relativePath);

    /// True if a .cs file or a .csproj is excluded (by file name, project name or relative path).
    public bool IsProjectExcluded(string fileName, string projectName, string relativePath) =>
        _names.Any(r => r.IsMatch(fileName) || r.IsMatch(projectName)) || MatchesPath(relativePath);

    /// <summary>
    /// The relative path is normalised the same way as the patterns: forward slashes and no outer
    /// slashes.
    /// </summary>
    private bool MatchesPath(string relativePath)
    {
        if (_paths.Count == 0) return false;
        var rel = relativePath.Replace('\\', '/').Trim('/');
        return _paths.Any(r => r.IsMatch(rel));
    }
}
