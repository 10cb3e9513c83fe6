/*
 * Builds a public-API model for one package by enumerating its .cs files, skipping generated file
 * names and files over the size limit, and parsing each one into a Roslyn syntax tree. One Run
 * instance is shared across all files of a call, so its Types dictionary merges partial
 * declarations from different files into a single ApiType keyed by full dotted name. Run.Walk
 * descends namespaces, HandleType and HandleDelegate build type entries, and the Add* methods turn
 * members into ApiMember records with signatures rebuilt from syntax text. ParseDoc and Flatten
 * reduce XML doc trivia to plain strings. After every file is walked, Extract sorts types and
 * members and tallies the package statistics.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Scanning;

namespace SOLMEVIO.Switchyard.Core.Api;

/// <summary>
/// Public-API extraction: walks a solution's project files, parses each file with
/// <see cref="CSharpSyntaxTree.ParseText"/> (never compiles; malformed files parse with error nodes and are
/// counted, never skipped), and records every public/protected/protected-internal type and member with its
/// access level, signature, and parsed <c>&lt;summary&gt;</c>/<c>&lt;param&gt;</c>/<c>&lt;returns&gt;</c>/
/// <c>&lt;exception&gt;</c>/<c>&lt;remarks&gt;</c>, plus per-package counters. Output ordering is total and
/// ordinal, so the model (and the report rendered from it) is byte-stable.
/// </summary>
public static class ApiExtractor
{
    /// <summary>Default <c>maxFileSizeMb</c>: a .cs file larger than this is not read.</summary>
    public const long DefaultMaxFileBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Folder names handed to SourceWalker as its skip set; the set compares ignoring case, so
    /// "Bin" or "OBJ" match too.
    /// </summary>
    private static readonly HashSet<string> SkipFolders = new(StringComparer.OrdinalIgnoreCase)
        { "bin", "obj", "_Garbage", "node_modules", ".vs" };

    /// <summary>
    /// Tested against the bare file name only: "Form1.Designer.cs", "X.g.cs" and "X.g.i.cs" match
    /// the first alternative, "AssemblyInfo.cs" must match exactly, and any name beginning
    /// "GlobalUsings" matches; case is ignored.
    /// </summary>
    private static readonly Regex GeneratedFile = new(
        @"\.(Designer|g|g\.i)\.cs$|^AssemblyInfo\.cs$|^GlobalUsings", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Walks the directory that holds the project file; if GetDirectoryName returns null, an empty
    /// directory string is passed on.
    /// </summary>
    public static ApiPackage Extract(ProjectNode node, string scanRoot, PathFilter filter,
        long maxFileBytes = DefaultMaxFileBytes)
    {
        var dir = Path.GetDirectoryName(node.FullPath) ?? "";
        return Extract(node.Id, node.PackageId, node.Version, node.Kind, dir, scanRoot, filter, maxFileBytes);
    }

    /// <summary>
    /// Each call creates its own Run, so types from different packages never merge; read failures
    /// and oversize files become entries in pkg.Warnings instead of exceptions.
    /// </summary>
    public static ApiPackage Extract(string id, string packageId, string version, NodeKind kind,
        string dir, string scanRoot, PathFilter filter, long maxFileBytes = DefaultMaxFileBytes)
    {
        var pkg = new ApiPackage { Id = id, PackageId = packageId, Version = version, Kind = kind };
        var run = new Run();
        // DocumentationMode.Parse makes /// comments structured trivia, which ParseDoc needs
        // because it reads them through GetStructure; Preview lets the newest syntax parse without
        // error nodes.
        var opts = new CSharpParseOptions(LanguageVersion.Preview, DocumentationMode.Parse);
        foreach (var f in SourceWalker.EnumerateFiles(dir, scanRoot, filter, SkipFolders, Array.Empty<string>(), pkg.Warnings)
                     .Where(f => f.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
                                 && !GeneratedFile.IsMatch(Path.GetFileName(f))).ToList())
        {
            string text;
            try
            {
                // The size is checked before reading so a huge file is never loaded; the warning
                // uses integer MB, so the 5242880-byte default prints as 5 MB.
                if (new FileInfo(f).Length > maxFileBytes)
                {
                    pkg.Warnings.Add($"API reference: '{Path.GetFileName(f)}' in {id} is larger than the "
                                     + $"{maxFileBytes / 1048576} MB limit (maxFileSizeMb); it was not read.");
                    continue;
                }
                text = File.ReadAllText(f);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are turned into warnings; a file that fails here is
                // not counted in Files, and any other exception propagates out of Extract.
                pkg.Warnings.Add($"Could not read '{f}': {e.Message}");
                continue;
            }

            // Counts every file that was read, including files that go on to produce parse errors.
            pkg.Files++;
            var tree = CSharpSyntaxTree.ParseText(text, opts, path: f);
            // Parsing never stops on bad syntax; only error-severity diagnostics are added,
            // warnings are ignored.
            pkg.ParseErrors += tree.GetDiagnostics().Count(d => d.Severity == DiagnosticSeverity.Error);
            // Set before Walk because AddMember uses it as the default File of every member; a
            // Windows path such as "src\Foo.cs" becomes "src/Foo.cs".
            run.CurrentFile = Path.GetRelativePath(dir, f).Replace('\\', '/');
            // Starts at the compilation unit with an empty namespace and no enclosing type.
            run.Walk(tree.GetRoot(), "", outer: null, run.CurrentFile, tree);
        }

        // Total, ordinal ordering: namespace/type by (Namespace, Name); members by kind order then name then signature.
        pkg.Types = run.Types.Values
            .OrderBy(t => t.Namespace, StringComparer.Ordinal).ThenBy(t => t.Name, StringComparer.Ordinal).ToList();
        foreach (var t in pkg.Types)
        {
            // Members sort first by KindOrder, so a property named "Z" precedes a method named
            // "A"; Signature breaks ties between overloads that share a name.
            t.Members = t.Members.OrderBy(m => KindOrder(m.Kind)).ThenBy(m => m.Name, StringComparer.Ordinal)
                .ThenBy(m => m.Signature, StringComparer.Ordinal).ToList();
            // Counters are added onto pkg.Stats as each type and member is visited, after sorting
            // has finished.
            var s = pkg.Stats;
            s.Types++;
            if (t.Exposed) s.ExposedTypes++;
            foreach (var m in t.Members)
            {
                s.Members++;
                if (m.Exposed) s.ExposedMembers++;
                if (m.Documented) s.MembersDocumented++;
                // Incremented only when a member is both exposed and documented, independently of
                // the two single-flag counters above.
                if (m.Exposed && m.Documented) s.ExposedMembersDocumented++;
                // Constructors and operators count as methods; conversion operators are stored
                // with kind "operator", and a delegate's synthetic Invoke is "method", so both are
                // counted here too.
                if (m.Kind is "method" or "ctor" or "operator")
                {
                    s.Methods++;
                    if (m.Documented) s.MethodsDocumented++;
                    if (m.Exposed)
                    {
                        s.ExposedMethods++;
                        if (m.Documented) s.ExposedMethodsDocumented++;
                    }
                }
            }
        }

        return pkg;
    }

    /// <summary>
    /// Fields and enum members share a rank; any kind not listed gets 7 and sorts after all the
    /// others.
    /// </summary>
    private static int KindOrder(string k) => k switch
    {
        "ctor" => 0, "field" or "enummember" => 1, "property" => 2, "indexer" => 3, "event" => 4,
        "method" => 5, "operator" => 6, _ => 7
    };

    // ---------------------------------------------------------------- model walk

    private sealed class Run
    {
        /// <summary>
        /// Keyed by full dotted name including type-parameter text, e.g. "App.Box&lt;T&gt;"; it
        /// lives for the whole Run, which is how partial parts spread over several files end up in
        /// one entry.
        /// </summary>
        public readonly Dictionary<string, ApiType> Types = new();
        public string CurrentFile = "";
        private static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Only compilation units and namespace declarations yield members here; types nested in
        /// types are reached through HandleType, and top-level statements fall through the switch
        /// and are ignored.
        /// </summary>
        public void Walk(SyntaxNode container, string ns, ApiType? outer, string file, SyntaxTree tree)
        {
            IEnumerable<MemberDeclarationSyntax> members = container switch
            {
                CompilationUnitSyntax cu => cu.Members,
                BaseNamespaceDeclarationSyntax nd => nd.Members,
                _ => Enumerable.Empty<MemberDeclarationSyntax>()
            };
            foreach (var m in members)
            {
                switch (m)
                {
                    case BaseNamespaceDeclarationSyntax nd:
                        // File-scoped and block namespaces both arrive here; with ns "A" and a
                        // declared name "B.C" the result is "A.B.C", and outer resets to null
                        // because a namespace cannot sit inside a type.
                        Walk(nd, ns == "" ? nd.Name.ToString() : ns + "." + nd.Name, null, file, tree);
                        break;
                    case BaseTypeDeclarationSyntax td:
                        HandleType(td, ns, outer, file, tree);
                        break;
                    case DelegateDeclarationSyntax dd:
                        HandleDelegate(dd, ns, outer, file, tree);
                        break;
                }
            }
        }

        /// <summary>
        /// The two-keyword combinations are checked first so that "private protected" is not
        /// reported as "private" and "protected internal" is not reported as "protected"; dflt
        /// applies only when no access keyword is present.
        /// </summary>
        private static string Access(SyntaxTokenList mods, string dflt)
        {
            bool isPublic = mods.Any(SyntaxKind.PublicKeyword), isProtected = mods.Any(SyntaxKind.ProtectedKeyword),
                 isInternal = mods.Any(SyntaxKind.InternalKeyword), isPrivate = mods.Any(SyntaxKind.PrivateKeyword);
            if (isPrivate && isProtected) return "private protected";
            if (isProtected && isInternal) return "protected internal";
            if (isPublic) return "public";
            if (isProtected) return "protected";
            if (isInternal) return "internal";
            if (isPrivate) return "private";
            return dflt;
        }

        /// <summary>
        /// "internal" and "private protected" are reachable only inside the assembly, so they are
        /// not exposed.
        /// </summary>
        private static bool IsExposedAccess(string a) => a is "public" or "protected" or "protected internal";

        /// <summary>
        /// Keeps the other modifiers in source order, e.g. "public static readonly" gives
        /// ["static", "readonly"].
        /// </summary>
        private static string[] ModsWithoutAccess(SyntaxTokenList mods) =>
            mods.Where(t => !t.IsKind(SyntaxKind.PublicKeyword) && !t.IsKind(SyntaxKind.PrivateKeyword)
                && !t.IsKind(SyntaxKind.ProtectedKeyword) && !t.IsKind(SyntaxKind.InternalKeyword))
                .Select(t => t.Text).ToArray();

        /// <summary>
        /// Collapses every whitespace run, newlines included, to one space, so
        /// "Dictionary&lt;string,\n    int&gt;" becomes "Dictionary&lt;string, int&gt;".
        /// </summary>
        private static string Clean(string s) => Ws.Replace(s, " ").Trim();

        private void HandleType(BaseTypeDeclarationSyntax td, string ns, ApiType? outer, string file, SyntaxTree tree)
        {
            if (td.Modifiers.Any(SyntaxKind.FileKeyword)) return; // file-scoped, never part of the API
            // Defaults follow C#: top-level types are internal, types nested in an interface are
            // public, and types nested in a class or struct are private.
            string access = Access(td.Modifiers,
                outer == null ? "internal" : (outer.Kind == "interface" ? "public" : "private"));
            // A private type is dropped together with everything inside it, because its members
            // are never visited.
            if (access == "private") return;
            string kind = td switch
            {
                ClassDeclarationSyntax => "class",
                StructDeclarationSyntax => "struct",
                InterfaceDeclarationSyntax => "interface",
                EnumDeclarationSyntax => "enum",
                RecordDeclarationSyntax r => r.ClassOrStructKeyword.IsKind(SyntaxKind.StructKeyword) ? "record struct" : "record",
                _ => "type"
            };
            // Type parameters become part of the name, so "Box" and "Box<T>" are distinct entries.
            string tparams = td is TypeDeclarationSyntax tds && tds.TypeParameterList != null ? Clean(tds.TypeParameterList.ToString()) : "";
            string name = td.Identifier.Text + tparams;
            string full = outer != null ? outer.Name + "." + name : (ns == "" ? name : ns + "." + name);
            // Exposure needs every enclosing type to be exposed, so a public class nested inside
            // an internal class is not exposed.
            var expo = IsExposedAccess(access) && (outer == null || outer.Exposed);
            // The first part seen fixes Kind, Access, File and Line; later partial parts only add
            // modifiers, base types, docs and members.
            if (!Types.TryGetValue(full, out var t))
            {
                t = new ApiType { Name = full, Namespace = ns, Kind = kind, Access = access, File = file,
                    Line = tree.GetLineSpan(td.Span).StartLinePosition.Line + 1, Exposed = expo,
                    TypeParams = tparams == "" ? null : tparams };
                Types[full] = t;
            }

            // "partial" is left out so that parts with and without it produce the same modifier
            // list; repeats are skipped.
            foreach (var mod in ModsWithoutAccess(td.Modifiers))
                if (mod != "partial" && !t.Modifiers.Contains(mod)) t.Modifiers.Add(mod);
            if (td.BaseList != null)
                foreach (var bt in td.BaseList.Types)
                {
                    var c = Clean(bt.Type.ToString());
                    if (!t.BaseTypes.Contains(c)) t.BaseTypes.Add(c);
                }
            // Once any part carries the attribute the type stays obsolete; the same one-way rule
            // holds for the summary, remarks and Documented below.
            if (HasObsolete(td.AttributeLists)) t.Obsolete = true;
            var doc = ParseDoc(td);
            if (doc.Summary != null && t.Summary == null) t.Summary = doc.Summary;
            if (doc.Remarks != null && t.Remarks == null) t.Remarks = doc.Remarks;
            if (doc.Any) t.Documented = true;

            // Positional record parameters become public properties documented by the record's
            // matching <param>; a plain record struct gets set, while a record class or readonly
            // record struct gets init, so "record struct P(int X)" yields "public int X { get;
            // set; }". A parameter with no parsed type shows as "object".
            if (td is RecordDeclarationSyntax rec && rec.ParameterList != null)
                foreach (var p in rec.ParameterList.Parameters)
                {
                    var pt = p.Type == null ? "object" : Clean(p.Type.ToString());
                    if (!doc.Params.TryGetValue(p.Identifier.Text, out var ps)) ps = null;
                    AddMember(t, new ApiMember { Kind = "property", Name = p.Identifier.Text, Access = "public", Exposed = t.Exposed,
                        Signature = $"public {pt} {p.Identifier.Text} {{ get; {(kind == "record struct" && !td.Modifiers.Any(SyntaxKind.ReadOnlyKeyword) ? "set" : "init")}; }}", Summary = ps, Documented = ps != null || doc.Inherit,
                        RecordParam = true, Line = tree.GetLineSpan(p.Span).StartLinePosition.Line + 1 });
                }

            bool iface = kind == "interface";
            // Enum members are always public and inherit the enum's exposure; a value is kept as
            // written, so "B = A | 2" records "A | 2" rather than a computed number.
            if (td is EnumDeclarationSyntax ed)
            {
                foreach (var em in ed.Members)
                {
                    var d = ParseDoc(em);
                    AddMember(t, new ApiMember { Kind = "enummember", Name = em.Identifier.Text, Access = "public", Exposed = t.Exposed,
                        Signature = em.EqualsValue != null ? em.Identifier.Text + " = " + Clean(em.EqualsValue.Value.ToString()) : em.Identifier.Text,
                        Value = em.EqualsValue != null ? Clean(em.EqualsValue.Value.ToString()) : null,
                        Summary = d.Summary, Documented = d.Any, Obsolete = HasObsolete(em.AttributeLists),
                        Line = tree.GetLineSpan(em.Span).StartLinePosition.Line + 1 });
                }
                // An enum has no other member kinds, so it stops here.
                return;
            }

            // Enums have already returned above, so every declaration left here is a
            // TypeDeclarationSyntax.
            foreach (var m in ((TypeDeclarationSyntax)td).Members)
            {
                switch (m)
                {
                    // Nested types keep the same namespace and pass this type as outer, so their
                    // keys become "Outer.Inner".
                    case BaseTypeDeclarationSyntax nested: HandleType(nested, ns, t, file, tree); break;
                    case DelegateDeclarationSyntax nd: HandleDelegate(nd, ns, t, file, tree); break;
                    // Explicit interface implementations of methods, properties, indexers and
                    // events are skipped, as C# makes them callable only through the interface;
                    // destructors and other unlisted declarations fall through.
                    case MethodDeclarationSyntax md when md.ExplicitInterfaceSpecifier is null: AddMethod(t, md, iface, tree); break;
                    case ConstructorDeclarationSyntax cd: AddCtor(t, cd, tree); break;
                    case PropertyDeclarationSyntax pd when pd.ExplicitInterfaceSpecifier is null: AddProperty(t, pd, iface, tree); break;
                    case IndexerDeclarationSyntax id when id.ExplicitInterfaceSpecifier is null: AddIndexer(t, id, iface, tree); break;
                    case EventDeclarationSyntax ev when ev.ExplicitInterfaceSpecifier is null:
                        AddEvent(t, ev.Modifiers, ev.Type, new[] { ev.Identifier.Text }, ev, iface, tree); break;
                    // One declaration can name several events, e.g. "public event EventHandler A,
                    // B;" yields two members sharing one doc comment.
                    case EventFieldDeclarationSyntax ef:
                        AddEvent(t, ef.Modifiers, ef.Declaration.Type,
                            ef.Declaration.Variables.Select(v => v.Identifier.Text).ToArray(), ef, iface, tree); break;
                    case FieldDeclarationSyntax fd: AddField(t, fd, tree); break;
                    case OperatorDeclarationSyntax od: AddOperator(t, od, tree); break;
                    case ConversionOperatorDeclarationSyntax cod: AddConversion(t, cod, tree); break;
                }
            }
        }

        /// <summary>
        /// Deduplicates by kind plus signature, so matching declarations from two partial parts are
        /// recorded once while overloads stay separate.
        /// </summary>
        private void AddMember(ApiType t, ApiMember m)
        {
            if (t.Members.Any(x => x.Kind == m.Kind && x.Signature == m.Signature)) return;
            m.File ??= CurrentFile;
            t.Members.Add(m);
        }

        /// <summary>
        /// Interface members default to public and class or struct members to private.
        /// </summary>
        private static string MemberAccess(SyntaxTokenList mods, bool isIface) =>
            Access(mods, isIface ? "public" : "private");

        /// <summary>
        /// Matches by the text of the attribute name, so "Obsolete", "ObsoleteAttribute" and
        /// "System.ObsoleteAttribute" all count.
        /// </summary>
        private static bool HasObsolete(SyntaxList<AttributeListSyntax> al) =>
            al.SelectMany(a => a.Attributes).Any(a => a.Name.ToString().StartsWith("Obsolete") || a.Name.ToString().StartsWith("System.Obsolete"));

        /// <summary>
        /// One-based start line of the node's span; the span covers attribute lists but not leading
        /// doc trivia, so an attributed member reports the line of its first attribute.
        /// </summary>
        private static int Line(SyntaxTree tree, SyntaxNode n) => tree.GetLineSpan(n.Span).StartLinePosition.Line + 1;

        /// <summary>
        /// The Type text carries parameter modifiers, so "this string s" gives Type "this string";
        /// Summary is null when no &lt;param&gt; tag names the parameter.
        /// </summary>
        private static List<ApiParam> ParamsOf(IEnumerable<ParameterSyntax> ps, Doc d) =>
            ps.Select(p => new ApiParam
            {
                Name = p.Identifier.Text,
                Type = p.Type == null ? "" : Clean((string.Join(" ", p.Modifiers.Select(x => x.Text)) + " " + p.Type).Trim()),
                Summary = d.Params.TryGetValue(p.Identifier.Text, out var s) ? s : null
            }).ToList();

        /// <summary>
        /// Uses each parameter's full text, keeping attributes and default values such as "int x =
        /// 1".
        /// </summary>
        private static string ParamsText(ParameterListSyntax pl) =>
            Clean(string.Join(", ", pl.Parameters.Select(p => Clean(p.ToString()))));

        /// <summary>
        /// Overwrites the doc fields and access on m; a member counts as exposed only when its own
        /// access is exposed and its type is.
        /// </summary>
        private static void Fill(ApiMember m, Doc d, ApiType t, string access)
        {
            m.Summary = d.Summary; m.Returns = d.Returns; m.Remarks = d.Remarks; m.Exceptions = d.Exceptions;
            m.Documented = d.Any;
            m.Access = access; m.Exposed = IsExposedAccess(access) && t.Exposed;
        }

        /// <summary>
        /// The " (extension)" suffix on Name marks methods whose first parameter has "this"; the
        /// signature reads like "public static T Pick&lt;T&gt;(this IList&lt;T&gt; items) where T :
        /// class", and Clean removes the double space left when there are no other modifiers.
        /// </summary>
        private void AddMethod(ApiType t, MethodDeclarationSyntax md, bool iface, SyntaxTree tree)
        {
            string access = MemberAccess(md.Modifiers, iface); if (access == "private") return;
            var d = ParseDoc(md);
            string tparams = md.TypeParameterList != null ? Clean(md.TypeParameterList.ToString()) : "";
            string constraints = md.ConstraintClauses.Count > 0 ? " " + Clean(md.ConstraintClauses.ToString()) : "";
            bool ext = md.ParameterList.Parameters.FirstOrDefault()?.Modifiers.Any(SyntaxKind.ThisKeyword) == true;
            string sig = Clean($"{access} {string.Join(" ", ModsWithoutAccess(md.Modifiers))} {md.ReturnType} {md.Identifier.Text}{tparams}({ParamsText(md.ParameterList)}){constraints}");
            var m = new ApiMember { Kind = "method", Name = md.Identifier.Text + (ext ? " (extension)" : ""), Signature = sig,
                Params = ParamsOf(md.ParameterList.Parameters, d),
                Obsolete = HasObsolete(md.AttributeLists), Static = md.Modifiers.Any(SyntaxKind.StaticKeyword),
                Line = Line(tree, md) };
            Fill(m, d, t, access);
            AddMember(t, m);
        }

        private void AddCtor(ApiType t, ConstructorDeclarationSyntax cd, SyntaxTree tree)
        {
            // Static constructors are skipped along with private ones, and the default is private
            // even inside an interface; Name is the last dotted segment of the type's name, so
            // "App.Box<T>" gives "Box<T>".
            string access = MemberAccess(cd.Modifiers, false); if (access == "private" || cd.Modifiers.Any(SyntaxKind.StaticKeyword)) return;
            var d = ParseDoc(cd);
            var m = new ApiMember { Kind = "ctor", Name = t.Name.Split('.').Last(),
                Signature = Clean($"{access} {cd.Identifier.Text}({ParamsText(cd.ParameterList)})"),
                Params = ParamsOf(cd.ParameterList.Parameters, d),
                Obsolete = HasObsolete(cd.AttributeLists), Line = Line(tree, cd) };
            Fill(m, d, t, access);
            AddMember(t, m);
        }

        /// <summary>
        /// Expression-bodied properties and indexers are shown as "{ get; }"; an accessor's own
        /// access appears only when it differs from the member's, so a public property with a
        /// private setter gives "{ get; private set; }".
        /// </summary>
        private static string Accessors(AccessorListSyntax? al, bool expressionBodied, string propAccess)
        {
            if (expressionBodied || al == null) return "{ get; }";
            var parts = al.Accessors.Select(a =>
            {
                string acc = Access(a.Modifiers, "");
                return (acc != "" && acc != propAccess ? acc + " " : "") + a.Keyword.Text + ";";
            });
            return "{ " + string.Join(" ", parts) + " }";
        }

        private void AddProperty(ApiType t, PropertyDeclarationSyntax pd, bool iface, SyntaxTree tree)
        {
            string access = MemberAccess(pd.Modifiers, iface); if (access == "private") return;
            var d = ParseDoc(pd);
            string mods = string.Join(" ", ModsWithoutAccess(pd.Modifiers));
            var m = new ApiMember { Kind = "property", Name = pd.Identifier.Text,
                Signature = Clean($"{access} {mods} {pd.Type} {pd.Identifier.Text} {Accessors(pd.AccessorList, pd.ExpressionBody != null, access)}"),
                Obsolete = HasObsolete(pd.AttributeLists), Static = pd.Modifiers.Any(SyntaxKind.StaticKeyword),
                Line = Line(tree, pd) };
            Fill(m, d, t, access);
            AddMember(t, m);
        }

        private void AddIndexer(ApiType t, IndexerDeclarationSyntax id, bool iface, SyntaxTree tree)
        {
            string access = MemberAccess(id.Modifiers, iface); if (access == "private") return;
            var d = ParseDoc(id);
            // Every indexer shares the name "this[]", so overloads are told apart only by their
            // signatures.
            var m = new ApiMember { Kind = "indexer", Name = "this[]",
                Signature = Clean($"{access} {string.Join(" ", ModsWithoutAccess(id.Modifiers))} {id.Type} this[{Clean(string.Join(", ", id.ParameterList.Parameters.Select(p => p.ToString())))}] {Accessors(id.AccessorList, id.ExpressionBody != null, access)}"),
                Params = ParamsOf(id.ParameterList.Parameters, d), Obsolete = HasObsolete(id.AttributeLists), Line = Line(tree, id) };
            Fill(m, d, t, access);
            AddMember(t, m);
        }

        /// <summary>
        /// The doc comment is parsed once for the declaration and applied to every event name in
        /// it.
        /// </summary>
        private void AddEvent(ApiType t, SyntaxTokenList mods, TypeSyntax type, string[] names, SyntaxNode node, bool iface, SyntaxTree tree)
        {
            string access = MemberAccess(mods, iface); if (access == "private") return;
            var d = ParseDoc(node);
            foreach (var name in names)
            {
                var m = new ApiMember { Kind = "event", Name = name,
                    Signature = Clean($"{access} {string.Join(" ", ModsWithoutAccess(mods))} event {type} {name}"),
                    Static = mods.Any(SyntaxKind.StaticKeyword), Line = Line(tree, node) };
                Fill(m, d, t, access);
                AddMember(t, m);
            }
        }

        private void AddField(ApiType t, FieldDeclarationSyntax fd, SyntaxTree tree)
        {
            // Only const fields record a value; it also marks the field static, since a const is
            // implicitly static.
            string access = MemberAccess(fd.Modifiers, t.Kind == "interface"); if (access == "private") return;
            var d = ParseDoc(fd);
            bool konst = fd.Modifiers.Any(SyntaxKind.ConstKeyword);
            foreach (var v in fd.Declaration.Variables)
            {
                string? value = konst && v.Initializer != null ? Clean(v.Initializer.Value.ToString()) : null;
                // Long constant text is cut to 80 characters plus "...", so a 100-character
                // literal keeps its first 80; the cut text also goes into the signature.
                if (value != null && value.Length > 80) value = value[..80] + "...";
                var m = new ApiMember { Kind = "field", Name = v.Identifier.Text, Value = value,
                    Signature = Clean($"{access} {string.Join(" ", ModsWithoutAccess(fd.Modifiers))} {fd.Declaration.Type} {v.Identifier.Text}{(value != null ? " = " + value : "")}"),
                    Obsolete = HasObsolete(fd.AttributeLists), Static = fd.Modifiers.Any(SyntaxKind.StaticKeyword) || konst,
                    Line = Line(tree, fd) };
                Fill(m, d, t, access);
                AddMember(t, m);
            }
        }

        private void AddOperator(ApiType t, OperatorDeclarationSyntax od, SyntaxTree tree)
        {
            string access = MemberAccess(od.Modifiers, t.Kind == "interface"); if (access == "private") return;
            var d = ParseDoc(od);
            var m = new ApiMember { Kind = "operator", Name = "operator " + od.OperatorToken.Text,
                Signature = Clean($"{access} {string.Join(" ", ModsWithoutAccess(od.Modifiers))} {od.ReturnType} operator {od.OperatorToken.Text}({ParamsText(od.ParameterList)})"),
                Params = ParamsOf(od.ParameterList.Parameters, d), Line = Line(tree, od), Static = true };
            Fill(m, d, t, access);
            AddMember(t, m);
        }

        private void AddConversion(ApiType t, ConversionOperatorDeclarationSyntax cod, SyntaxTree tree)
        {
            string access = MemberAccess(cod.Modifiers, t.Kind == "interface"); if (access == "private") return;
            var d = ParseDoc(cod);
            // Conversions share the "operator" kind and get names like "implicit operator Money",
            // which keeps them distinct from one another.
            var m = new ApiMember { Kind = "operator", Name = $"{cod.ImplicitOrExplicitKeyword.Text} operator {cod.Type}",
                Signature = Clean($"{access} {string.Join(" ", ModsWithoutAccess(cod.Modifiers))} {cod.ImplicitOrExplicitKeyword.Text} operator {cod.Type}({ParamsText(cod.ParameterList)})"),
                Params = ParamsOf(cod.ParameterList.Parameters, d), Line = Line(tree, cod), Static = true };
            Fill(m, d, t, access);
            AddMember(t, m);
        }

        /// <summary>
        /// A delegate becomes a type with a single synthetic Invoke member carrying its signature
        /// and docs; assigning into Types replaces any earlier entry under the same key instead of
        /// merging.
        /// </summary>
        private void HandleDelegate(DelegateDeclarationSyntax dd, string ns, ApiType? outer, string file, SyntaxTree tree)
        {
            string access = outer == null ? "internal" : (outer.Kind == "interface" ? "public" : "private");
            access = Access(dd.Modifiers, access);
            if (access == "private") return;
            string tparams = dd.TypeParameterList != null ? Clean(dd.TypeParameterList.ToString()) : "";
            string name = dd.Identifier.Text + tparams;
            string full = outer != null ? outer.Name + "." + name : (ns == "" ? name : ns + "." + name);
            var d = ParseDoc(dd);
            var expo = IsExposedAccess(access) && (outer == null || outer.Exposed);
            var t = new ApiType { Name = full, Namespace = ns, Kind = "delegate", Access = access, File = file,
                Line = Line(tree, dd), TypeParams = tparams == "" ? null : tparams, Summary = d.Summary, Remarks = d.Remarks,
                Documented = d.Any, Obsolete = HasObsolete(dd.AttributeLists), Exposed = expo };
            // Invoke is added directly rather than through AddMember, so its File is set here
            // explicitly.
            t.Members.Add(new ApiMember { Kind = "method", Name = "Invoke", Access = access,
                Signature = Clean($"{access} delegate {dd.ReturnType} {dd.Identifier.Text}{tparams}({ParamsText(dd.ParameterList)})"),
                Params = ParamsOf(dd.ParameterList.Parameters, d), Returns = d.Returns, Summary = d.Summary,
                Documented = d.Any, Exposed = expo, Line = Line(tree, dd), File = file });
            Types[full] = t;
        }

        private static Doc ParseDoc(SyntaxNode node)
        {
            var d = new Doc();
            // When several doc blocks precede the declaration, the one nearest to it is used; only
            // that block's top-level elements are read.
            var trivia = node.GetLeadingTrivia().Select(x => x.GetStructure()).OfType<DocumentationCommentTriviaSyntax>().LastOrDefault();
            if (trivia == null) return d;
            foreach (var n in trivia.Content)
            {
                // Only the self-closing <inheritdoc/> form sets Inherit, which alone is enough to
                // make the member count as documented.
                if (n is XmlEmptyElementSyntax ee && ee.Name.ToString() == "inheritdoc") { d.Inherit = true; continue; }
                if (n is not XmlElementSyntax el) continue;
                string name = el.StartTag.Name.ToString();
                // Reads a double-quoted attribute from the raw start-tag text; a missing or
                // single-quoted attribute yields "", so a <param> without a name is stored under
                // the empty key.
                string attr(string attrName)
                {
                    var a = Regex.Match(el.StartTag.ToString(), attrName + "=\"([^\"]*)\"");
                    return a.Success ? a.Groups[1].Value : "";
                }
                string text = Flatten(el.Content);
                switch (name)
                {
                    // An element whose flattened text is empty leaves Summary null, so
                    // "<summary></summary>" does not make the member documented.
                    case "summary": if (text != "") d.Summary = text; break;
                    case "remarks": if (text != "") d.Remarks = text; break;
                    // <value> for properties shares the Returns slot; when both tags appear, the
                    // later one wins.
                    case "returns" or "value": if (text != "") d.Returns = text; break;
                    // Empty param text is stored as "" rather than null, which still makes a
                    // record positional property count as documented.
                    case "param": d.Params[attr("name")] = text; break;
                    case "exception": d.Exceptions.Add(new ApiException { Type = CleanCref(attr("cref")), Text = text == "" ? null : text }); break;
                }
            }
            return d;
        }

        /// <summary>
        /// Strips a one-letter ID prefix and turns braces into angle brackets, so
        /// "T:System.Collections.Generic.List{T}" becomes
        /// "System.Collections.Generic.List&lt;T&gt;".
        /// </summary>
        private static string CleanCref(string c) => Regex.Replace(c, @"^[A-Z]:", "").Replace("{", "<").Replace("}", ">");

        /// <summary>
        /// Recursively reduces mixed XML content to one line: text tokens contribute their value
        /// text, which excludes the /// markers, and Clean collapses the newlines between them.
        /// </summary>
        private static string Flatten(SyntaxList<XmlNodeSyntax> content)
        {
            var sb = new StringBuilder();
            foreach (var n in content)
            {
                switch (n)
                {
                    case XmlTextSyntax t:
                        foreach (var tok in t.TextTokens) sb.Append(tok.ValueText);
                        break;
                    case XmlEmptyElementSyntax ee:
                        // Self-closing references reduce to their target, so <paramref name="x"/>
                        // gives "x" and <see langword="null"/> gives "null"; other empty elements
                        // give "".
                        sb.Append(RefText(ee.ToString()));
                        break;
                    case XmlElementSyntax el:
                        string name = el.StartTag.Name.ToString();
                        if (name is "see" or "seealso")
                        {
                            string r = RefText(el.StartTag.ToString());
                            // A see or seealso with no usable attribute falls back to its inner
                            // text.
                            sb.Append(r != "" ? r : Flatten(el.Content));
                        }
                        else
                        {
                            // Spaces around para, list and item keep adjacent blocks from running
                            // together; the extra spaces are collapsed by Clean at the end.
                            if (name is "para" or "list" or "item") sb.Append(' ');
                            sb.Append(Flatten(el.Content));
                            if (name is "para" or "item") sb.Append(' ');
                        }
                        break;
                }
            }
            return Clean(sb.ToString());
        }

        private static string RefText(string tag)
        {
            // Takes whichever of cref, name or langword appears first in the tag text and cleans
            // it like a cref.
            var m = Regex.Match(tag, @"(cref|name|langword)=""([^""]*)""");
            return m.Success ? CleanCref(m.Groups[2].Value) : "";
        }
    }

    // ---------------------------------------------------------------- XML doc comments

    private sealed class Doc
    {
        public string? Summary, Remarks, Returns;
        public Dictionary<string, string?> Params = new();
        public List<ApiException> Exceptions = new();
        public bool Inherit;
        /// <summary>
        /// Only a summary or inheritdoc counts; remarks, params or returns alone leave a member
        /// undocumented.
        /// </summary>
        public bool Any => Summary != null || Inherit;
    }
}
