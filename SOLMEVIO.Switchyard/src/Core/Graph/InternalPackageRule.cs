namespace SOLMEVIO.Switchyard.Core.Graph;

/// <summary>
/// Which package references point back at our own pipeline.
///
/// Every project restores from the same feed, so a reference to a package
/// that nothing here produces (Newtonsoft.Json, xunit) says nothing about
/// ordering. The seeded prefixes cover discovery; the configured names cover
/// the known real packages stated plainly.
/// </summary>
public sealed class InternalPackageRule
{
    readonly string[] _prefixes;
    readonly HashSet<string> _names;

    /// <summary>
    /// Blank entries are dropped and the rest trimmed, so a stray empty prefix cannot match every
    /// package.
    /// </summary>
    public InternalPackageRule(IEnumerable<string> prefixes, IEnumerable<string> names)
    {
        _prefixes = prefixes
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToArray();

        _names = new HashSet<string>(
            names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exact names and prefixes both compare ignoring case; a prefix "Acme." matches "acme.Core".
    /// </summary>
    public bool IsInternal(string packageId) =>
        _names.Contains(packageId)
        || _prefixes.Any(p => packageId.StartsWith(p, StringComparison.OrdinalIgnoreCase));
}
