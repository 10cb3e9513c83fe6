using SOLMEVIO.Switchyard.Core.Graph;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SOLMEVIO.Switchyard.Core.Analysis;

public readonly record struct VersionKey(long Major, long Minor, long Patch) : IComparable<VersionKey>
{
    /// <summary>
    /// Lexicographic over major, minor, patch: 1.10.0 sorts after 1.9.9.
    /// </summary>
    public int CompareTo(VersionKey o) => Major != o.Major ? Major.CompareTo(o.Major)
                                        : Minor.CompareTo(o.Minor) is var n && n != 0 ? n
                                        : Patch.CompareTo(o.Patch);
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

/// <summary>
/// A package version the way the analyzer reads it. Deliberately loose: <c>5.0</c> stays <c>[5, 0]</c> instead of
/// becoming <c>5.0.0</c>.
/// </summary>
public sealed record ParsedVersion(long[] Numbers, string? PreRelease)
{
    /// <summary>
    /// Numeric part, an optional pre-release label and optional build metadata; anything else fails
    /// to parse.
    /// </summary>
    static readonly Regex Shape = new(@"^(?<nums>\d+(?:\.\d+)*)(?<pre>-[0-9A-Za-z.\-]+)?(?<meta>\+[0-9A-Za-z.\-]+)?$", RegexOptions.Compiled);

    public static ParsedVersion? Parse(string? s)
    {
        // Null, a leading "v", or a component too large for long all give null.
        if (s is null) return null;
        var m = Shape.Match(s);
        if (!m.Success) return null;

        var parts = m.Groups["nums"].Value.Split('.');
        var numbers = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!long.TryParse(parts[i], out numbers[i])) return null;

        // The pre-release label keeps its leading hyphen, which FeedForm relies on when appending
        // it.
        return new ParsedVersion(numbers, m.Groups["pre"].Success ? m.Groups["pre"].Value : null);
    }

    /// <summary>A major component of 100 or more, or a year-sized minor component.</summary>
    public bool IsDateStyle => Numbers[0] >= 100 || (Numbers.Length > 1 && Numbers[1] >= 1000);
}

public static class VersionUtil
{
    // The floor key is the first three components only.
    static readonly Regex KeyShape = new(@"^(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading 20xx component followed by a dot, so 2024.3 counts as a year and 2024
    /// alone does not.
    /// </summary>
    static readonly Regex DatePrefix = new(@"^20\d\d\.", RegexOptions.Compiled);

    /// <summary>Null for a date-style or unparseable value; those take no part in floor detection.</summary>
    public static VersionKey? Key(string? s)
    {
        if (s is null) return null;
        var m = KeyShape.Match(s);
        if (!m.Success) return null;
        // A major of 100 or more is treated as date-style and gets no key, matching IsDateStyle.
        if (!long.TryParse(m.Groups[1].Value, out var major) || major >= 100) return null;
        if (!long.TryParse(m.Groups[2].Value, out var minor) || !long.TryParse(m.Groups[3].Value, out var patch)) return null;
        return new VersionKey(major, minor, patch);
    }

    public static bool LooksLikeYear(string? s) => s is not null && DatePrefix.IsMatch(s);

    /// <summary>
    /// -1 / 0 / 1 by precedence, null when either side has no position in that ordering. Numeric components are
    /// compared as numbers and missing ones as zero, so <c>7.1</c> is earlier than <c>7.1.0.1</c> and a release
    /// outranks a pre-release of the same number.
    /// </summary>
    public static int? Compare(string? a, string? b)
    {
        var pa = ParsedVersion.Parse(a);
        var pb = ParsedVersion.Parse(b);
        if (pa is null || pb is null) return null;

        // Missing components count as zero, so 7.1 and 7.1.0 compare equal.
        var count = Math.Max(pa.Numbers.Length, pb.Numbers.Length);
        for (var i = 0; i < count; i++)
        {
            var x = i < pa.Numbers.Length ? pa.Numbers[i] : 0;
            var y = i < pb.Numbers.Length ? pb.Numbers[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }

        // Labels are compared as whole strings ignoring case, not identifier by identifier:
        // "-rc.10" sorts before "-rc.2".
        if (pa.PreRelease == pb.PreRelease) return 0;
        if (pa.PreRelease is null) return 1;
        if (pb.PreRelease is null) return -1;
        return Math.Sign(string.Compare(pa.PreRelease, pb.PreRelease, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reduces a version to the form the feed stores: at least three numeric components, trailing zero components
    /// after the third dropped, the pre-release label kept and build metadata dropped, all in lower case.
    /// </summary>
    public static string FeedForm(string v)
    {
        var p = ParsedVersion.Parse(v);
        // Unparseable input is only lower-cased.
        if (p is null) return v.ToLowerInvariant();

        var nums = p.Numbers.ToList();
        while (nums.Count < 3) nums.Add(0);
        while (nums.Count > 3 && nums[^1] == 0) nums.RemoveAt(nums.Count - 1);
        return (string.Join('.', nums) + p.PreRelease).ToLowerInvariant();
    }
}
