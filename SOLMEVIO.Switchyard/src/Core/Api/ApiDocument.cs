/*
 * Holds the results of a documentation scan as a mutable tree with plain settable properties. An
 * ApiReport holds ApiPackages, each package holds ApiTypes, and each type holds ApiMembers with
 * their ApiParams and ApiExceptions. ApiStats keeps per-package counts, and Sum folds them into
 * one total. List properties start as empty lists and string properties mostly start as "", so a
 * new object can be read without null checks on those properties.
 */
namespace SOLMEVIO.Switchyard.Core.Api;

/// <summary>One documented (or undocumented) source element.</summary>
public sealed class ApiMember
{
    /// <summary>ctor, method, property, field, event, indexer, operator, enummember.</summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = ""; // unqualified member name
    public string Access { get; set; } = ""; // public | protected | protected internal | internal | private | explicit
    public string Signature { get; set; } = ""; // pretty type + param signature
    public bool Static { get; set; }
    public bool Exposed { get; set; } // public/protected surface
    public bool Obsolete { get; set; }
    public bool Documented { get; set; }
    public string? File { get; set; }
    public int Line { get; set; }
    public string? Summary { get; set; }
    public string? Returns { get; set; }
    public string? Remarks { get; set; }
    public string? Value { get; set; }
    /// <summary>
    /// Both lists are created empty by their initializers, so a member with no parameters or
    /// documented exceptions has empty lists rather than null.
    /// </summary>
    public List<ApiParam> Params { get; set; } = new();
    public List<ApiException> Exceptions { get; set; } = new();
    public bool RecordParam { get; set; }
}

public sealed class ApiParam
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Summary { get; set; }
}

public sealed class ApiException
{
    public string Type { get; set; } = "";
    public string? Text { get; set; }
}

/// <summary>A class/struct/interface/record/enum/delegate with its members.</summary>
public sealed class ApiType
{
    public string Name { get; set; } = ""; // possibly "Outer.Inner"
    public string Namespace { get; set; } = "";
    public string Kind { get; set; } = ""; // Class | Struct | Interface | Record ... | Enum | Delegate
    public string Access { get; set; } = "";
    public string? TypeParams { get; set; }
    public List<string> BaseTypes { get; set; } = new();
    public List<string> Modifiers { get; set; } = new(); // partial, sealed, static, abstract, readonly, ref
    public bool Exposed { get; set; }
    public bool Obsolete { get; set; }
    public bool Documented { get; set; }
    /// <summary>
    /// Unlike ApiMember.File, this is non-nullable and defaults to an empty string.
    /// </summary>
    public string File { get; set; } = "";
    public int Line { get; set; }
    public string? Summary { get; set; }
    public string? Remarks { get; set; }
    public List<ApiMember> Members { get; set; } = new();
}

public sealed class ApiStats
{
    public int Types { get; set; }
    public int ExposedTypes { get; set; }
    public int Members { get; set; }
    public int ExposedMembers { get; set; }
    public int MembersDocumented { get; set; }
    public int Methods { get; set; }
    public int MethodsDocumented { get; set; }
    public int ExposedMethods { get; set; }
    public int ExposedMethodsDocumented { get; set; }
    public int ExposedMembersDocumented { get; set; }

    /// <summary>
    /// Returns null, not zero, when there are no exposed methods, so callers can tell "nothing to
    /// measure" apart from "nothing documented". For example, 3 documented out of 4 exposed gives
    /// 0.75.
    /// </summary>
    public double? Coverage => ExposedMethods == 0 ? null : (double)ExposedMethodsDocumented / ExposedMethods;

    /// <summary>
    /// Gives the same ratio as Coverage, as a whole-number percent formatted with the invariant
    /// culture so the output does not depend on the machine's locale. For example, 2 of 3 gives
    /// 66.66… and prints "67%". With zero exposed methods it prints "n/a".
    /// </summary>
    public string CoverageText => ExposedMethods == 0
        ? "n/a"
        : (100.0 * ExposedMethodsDocumented / ExposedMethods).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Adds every counter field by field into a fresh zeroed instance, and an empty sequence yields
    /// all zeros. Coverage on the result is computed from the summed counts, so it is weighted by
    /// method count. For example, 1/1 and 0/3 sum to 1/4, which is 25%, not the 50% average of the
    /// two percentages.
    /// </summary>
    public static ApiStats Sum(IEnumerable<ApiStats> all)
    {
        var s = new ApiStats();
        foreach (var a in all)
        {
            s.Types += a.Types;
            s.ExposedTypes += a.ExposedTypes;
            s.Members += a.Members;
            s.ExposedMembers += a.ExposedMembers;
            s.MembersDocumented += a.MembersDocumented;
            s.Methods += a.Methods;
            s.MethodsDocumented += a.MethodsDocumented;
            s.ExposedMethods += a.ExposedMethods;
            s.ExposedMethodsDocumented += a.ExposedMethodsDocumented;
            s.ExposedMembersDocumented += a.ExposedMembersDocumented;
        }
        return s;
    }
}

/// <summary>All public and internal documentation for one project / package.</summary>
public sealed class ApiPackage
{
    public string Id { get; set; } = ""; // project name, unique within a run
    public string? PackageId { get; set; } // nuget id when present
    public string? Version { get; set; }
    public Graph.NodeKind Kind { get; set; }
    public int Files { get; set; }
    public List<ApiType> Types { get; set; } = new();
    public ApiStats Stats { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public int ParseErrors { get; set; }

    /// <summary>Exposed methods, constructors and operators that have no doc comment.</summary>
    public IEnumerable<(ApiType Type, ApiMember Member)> UndocumentedExposedMethods() =>
        Types.SelectMany(t => t.Members.Where(m => m.Exposed && !m.Documented && m.Kind is "method" or "ctor" or "operator").Select(m => (t, m)));
}

/// <summary>Whole-scan report: one entry per documented project.</summary>
public sealed class ApiReport
{
    /// <summary>
    /// The list starts empty, and Totals is a separate object that is not derived from it.
    /// </summary>
    public List<ApiPackage> Packages { get; set; } = new();
    public ApiStats Totals { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
