using System.Globalization;
using SOLMEVIO.Switchyard.Core.Secrets;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// The per-project mark the interface draws: which kinds of secret were found in that project's files.
/// Counts only, never the matched text.
/// </summary>
/// <param name="HardCoded">Findings hard-coded in source (bucket [S]).</param>
/// <param name="FromFile">Findings from local files (bucket [F]).</param>
/// <param name="Rules">Rule names involved. They identify what was found, which is not the credential.</param>
public sealed record SecretMark(int HardCoded, int FromFile, IReadOnlyList<string> Rules)
{
    /// <summary>No marks: an empty list, an empty text, and no tooltip.</summary>
    public static SecretMark None { get; } = new(0, 0, Array.Empty<string>());

    /// <summary>True when the hard-coded bucket is non-empty.</summary>
    public bool HasS => HardCoded > 0;

    /// <summary>True when the local-file bucket is non-empty.</summary>
    public bool HasF => FromFile > 0;

    /// <summary>True when either bucket is non-empty.</summary>
    public bool Any => HasS || HasF;

    /// <summary>The mark text: <c>" [S F]"</c>, <c>" [S]"</c>, <c>" [F]"</c> or empty.</summary>
    public string Text => (HasS, HasF) switch { (true, true) => " [S F]", (true, false) => " [S]", (false, true) => " [F]", _ => "" };

    /// <summary>
    /// What the mark means, for a tooltip. Empty when there is no mark.
    /// </summary>
    public string Tooltip => Any ? $"secrets: {HardCoded.ToString(CultureInfo.InvariantCulture)} hard-coded in source [S], {FromFile.ToString(CultureInfo.InvariantCulture)} from local files [F]" + (Rules.Count > 0 ? " (" + string.Join("; ", Rules.Select(SecretRules.Describe)) + ")" : "") : "";
}

/// <summary>
/// Joins one run's <see cref="SecretReport"/> to the projects that were scanned, keyed by project id.
/// </summary>
public sealed class SecretMarks
{
    /// <summary>No marks; every lookup returns <see cref="SecretMark.None"/>.</summary>
    public static SecretMarks Empty { get; } = new();

    /// <summary>
    /// Ids compare case-insensitively, so "App" and "app" share one mark and a later project in the
    /// report overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, SecretMark> _byId = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the per-project counters out of <paramref name="report"/>; a project with no findings has no mark.</summary>
    public static SecretMarks From(SecretReport? report)
    {
        var marks = new SecretMarks();
        // A missing report yields a fresh empty set, never null.
        if (report is null) return marks;
        foreach (var p in report.Projects)
        {
            // Rules are de-duplicated and sorted ordinally so the tooltip reads the same whatever
            // order findings arrive in; rules b, a, b become [a, b].
            var mark = new SecretMark(p.HardCoded, p.FromFile, p.Findings.Select(f => f.Rule).Distinct(StringComparer.Ordinal).OrderBy(r => r, StringComparer.Ordinal).ToList());
            // Only the two counters decide; a project whose counters are both zero gets no entry,
            // even with findings, so Count counts marked projects only.
            if (mark.Any) marks._byId[p.Id] = mark;
        }
        return marks;
    }

    /// <summary>How many projects carry a mark.</summary>
    public int Count => _byId.Count;

    /// <summary>The project's mark, or <see cref="SecretMark.None"/> when it has none.</summary>
    public SecretMark Get(string id) => _byId.GetValueOrDefault(id, SecretMark.None);
}
