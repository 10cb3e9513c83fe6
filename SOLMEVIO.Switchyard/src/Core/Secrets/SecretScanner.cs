namespace SOLMEVIO.Switchyard.Core.Secrets;

using System.Text.RegularExpressions;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.Core.Scanning;
using SOLMEVIO.Switchyard.Core.Settings;

/// <summary>
/// Finds source code that probably contains a secret (a password baked into a program, a key pulled
/// from a file that has to be copied along with the repository, and so on) and remembers only
/// <b>where</b> the secret is and what kind of secret it looks like. The value itself is read, used
/// for the test, and thrown away: it never reaches the report, the terminal, the log or an error, so
/// the files Switchyard writes are safe to commit.
///
/// <para>This is a heuristic scan, the same contract as the code scan: it has to find the thing before
/// somebody ships a password to a public repository, and it has to be explainable when it is wrong.
/// It can miss a secret (one assigned from a call, or built from pieces) and it can flag something
/// that is not one (a "password" help text). Every finding carries the rule that produced it so the
/// reader can tell which. The report says so.</para>
/// </summary>
public static class SecretScanner
{
    /// <summary>A cap per project so one generated file with thousands of hits does not turn the report into noise;
    /// beyond it the project is marked truncated.</summary>
    private const int MaxPerProject = 60;

    /// <summary>
    /// Options shared by rules that want case-insensitive matching; the case-sensitive rules such
    /// as the PEM header and the file-read APIs build their own options instead.
    /// </summary>
    private const RegexOptions IgnoreCaseOptions = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>Regex timeout; a pathological line must not hang the scan.</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>A quoted <c>name = "value"</c> (or cs <c>{ get; } =></c>) pair. The name side needs to look
    /// like a secret on its own so a random string literal with a word in it does not match.</summary>
    private static readonly Regex NameValue = new(@"(?<name>[A-Za-z0-9_\.]*(?:api[_\-]?key|secret|passw(?:or)?d|pwd|token|private[_\-]?key|encryption[_\-]?(?:id|key)|access[_\-]?key|connection[_\-]?string)[A-Za-z0-9_]*)""?(?:\s*\{\s*get;[^}]*\})?\s*(?:=>|=|:)\s*@?""(?<val>[^""\r\n]{6,})""",
        IgnoreCaseOptions, RegexTimeout);

    /// <summary>A connection string with an inline credential. Covers the common provider spellings.</summary>
    private static readonly Regex ConnPwd = new(@"(?:password|pwd|accountkey|sharedaccesskey|sharedaccesssignature)\s*=\s*(?<val>[^;""'\s{][^;""']*)",
        IgnoreCaseOptions, RegexTimeout);

    /// <summary>A PEM private key block in source. Catching the header catches RSA, EC and OpenSSH alike.</summary>
    private static readonly Regex Pem = new(@"-----BEGIN [A-Z ]*PRIVATE KEY-----", RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>A comment or template line that still names a secret and carries a value (commented-out demo
    /// code is where the leaks live). Runs on comment lines only.</summary>
    private static readonly Regex CommentSecret = new(@"^\s*(?://|/\*|\*|#)\s*.*?(?<name>api\s*key|secret|passw(?:or)?d|token|private\s*key)\s*[:=]\s*(?<val>\S{10,})",
        IgnoreCaseOptions, RegexTimeout);

    /// <summary>A call that reads a file from disk; used to make "this code reads a key file" findings.</summary>
    private static readonly Regex FileRead = new(@"(?<api>File\.ReadAll(?:Text|Bytes|Lines)(?:Async)?|File\.OpenRead|X509Certificate2\(|X509CertificateLoader\.\w+|\.AddUserSecrets|\.AddKeyPerFile)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>Words in a nearby string that suggest the file read is key material (a cert, a .pfx, a key path).</summary>
    private static readonly Regex KeyWord = new(@"(?<kw>key|secret|passw|token|cert|\.pem|\.pfx|\.p12|credential)",
        IgnoreCaseOptions, RegexTimeout);

    /// <summary>
    /// Applied only to the matched API name, so a certificate constructor or loader counts as a key
    /// read only when the line also names a file or path.
    /// </summary>
    private static readonly Regex X509Api = new(@"X509", RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>A file the source names explicitly, so a read is key material rather than a log file.</summary>
    private static readonly Regex FileHint = new(@"(file|path|\.pfx|\.p12|\.pem)", IgnoreCaseOptions, RegexTimeout);

    /// <summary>Names that mark a connection string or a password.</summary>
    private static readonly Regex ConnName = new(@"connection[_\-]?string", IgnoreCaseOptions, RegexTimeout);
    /// <summary>
    /// Used only to choose Medium severity for a password-named value that is not random-looking
    /// but still is not a plain word.
    /// </summary>
    private static readonly Regex PwdName = new(@"passw|pwd", IgnoreCaseOptions, RegexTimeout);

    /// <summary>A value that is machine-generated-looking: no spaces, digits and mixed-case/punctuation.</summary>
    private static readonly Regex RandomChars = new(@"^[A-Za-z0-9+/=_\-\.~!@#$%^&*]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>A placeholder, a reference to config the app fills in, or an obvious example value, which
    /// are the normal, correct way to write one of these secrets in a default config file.</summary>
    private static readonly string[] Placeholders = ["guest", "password", "secret", "token", "apikey", "changeme", "change_me", "none", "null", "xxxx", "your", "replace", "example", "placeholder", "todo", "<", ">", "***", "...", "enter", "sample", "dummy", "test", "{"];

    /// <summary>Prefixes that mark a real provider token, so a "name" that starts a word with one of them is
    /// treated as a pasted secret value rather than an identifier.</summary>
    private static readonly string[] TokenPrefixes = ["ghp_", "gho_", "ghu_", "ghs_", "ghr_", "github_pat_", "glpat-", "xoxb-", "xoxa-", "xoxp-", "xoxs-", "xoxr-", "xapp-", "sk-", "sk_live_", "sk_test_", "rk_live_", "pk_live_", "AIza", "npm_", "eyJ", "SG.", "shpat_", "dop_v1_"];

    /// <summary>The shape of an AWS access key id.</summary>
    private static readonly Regex AwsKeyId = new(@"^(?:AKIA|ASIA|AGPA|AIDA|AROA|ANPA)[A-Z0-9]{12,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Folder names match case-insensitively at any depth, while SkipFolderPaths holds relative
    /// paths that need more than one segment to match.
    /// </summary>
    private static readonly HashSet<string> SkipFolders = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", "_Garbage", "node_modules", ".vs", "packages", ".git", "publish" };
    private static readonly string[] SkipFolderPaths = ["wwwroot/lib"];

    /// <summary>Text files we read for secrets. Binary and generated formats are skipped (and an oversized
    /// file is skipped with a note rather than read at all).</summary>
    private static readonly HashSet<string> CodeExt = new(StringComparer.OrdinalIgnoreCase) { ".cs", ".cshtml", ".razor", ".ps1" };
    /// <summary>
    /// A .json file found by the scan is treated as config, so a literal found there is reported as
    /// FromFile with the config-file-secret rule, not as hard-coded.
    /// </summary>
    private static readonly HashSet<string> ConfigExt = new(StringComparer.OrdinalIgnoreCase) { ".json", ".config" };
    /// <summary>
    /// Key files are flagged by extension alone, are never opened, and are recorded at line 0,
    /// which the report shows as the bare file name.
    /// </summary>
    private static readonly HashSet<string> KeyFileExt = new(StringComparer.OrdinalIgnoreCase) { ".pfx", ".pem", ".p12", ".key", ".jks" };

    /// <summary>Scan every project in the run for hard-coded and file-borne secrets.</summary>
    public static SecretReport Scan(IEnumerable<ProjectNode> projects, WorkspaceSettings settings)
    {
        var r = new SecretReport();
        var filter = new PathFilter(settings.ExcludePatterns);
        // Projects are walked in Id order so the per-project truncation and warning order are the
        // same on every run.
        foreach (var node in projects.OrderBy(n => n.Id, StringComparer.OrdinalIgnoreCase))
        {
            // Warnings go into the shared report list, so skipped-file notes from all projects end
            // up together.
            var one = ScanProject(node, settings, filter, r.Warnings);
            r.ProjectsScanned++;
            r.Ignored += one.Ignored;
            r.FilesSkipped += one.FilesSkipped;
            // Only projects with at least one finding are listed, but every scanned project still
            // adds to the ignored and skipped totals.
            if (one.Findings.Count > 0) r.Projects.Add(one);
        }
        // The most-flagged projects come first, and ties are broken by Id so the report order
        // stays stable.
        r.Projects = r.Projects.OrderByDescending(p => p.Findings.Count).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
        return r;
    }

    /// <summary>Scan one project: its own folder for source and config files, plus, for a library, the
    /// top-level files of its repository folder. Ignores the repository folder for a plain application.</summary>
    public static SecretProjectResult ScanProject(ProjectNode node, WorkspaceSettings settings, PathFilter filter, List<string> warnings)
    {
        var o = new SecretProjectResult { Id = node.Id, Path = node.RelativePath, Kind = node.Kind };
        // A project path with no directory part gives an empty string, which the walker receives
        // as it is.
        var projDir = Path.GetDirectoryName(node.FullPath) ?? "";
        var files = new List<(string Path, string Dir)>();
        foreach (var file in SourceWalker.EnumerateFiles(projDir, node.Root, filter, SkipFolders, SkipFolderPaths, warnings))
            files.Add((file, projDir));
        // Every kind other than a plain application project also gets its repository's top-level
        // files scanned.
        if (node.Kind != NodeKind.App)
        {
            // Also catch a secret in the top-level files of the library's repository folder, when that
            // folder is not the project folder itself.
            var repoDir = Path.Combine(node.Root, node.Repo);
            // Both paths are made full and have trailing separators removed before the
            // case-insensitive compare, so "lib" and "lib/" count as the same folder and nothing
            // is scanned twice.
            if (Directory.Exists(repoDir) && !Path.TrimEndingDirectorySeparator(Path.GetFullPath(projDir)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(repoDir)), StringComparison.OrdinalIgnoreCase))
                foreach (var file in SourceWalker.TopLevelFiles(repoDir, warnings)) files.Add((file, repoDir));
        }
        foreach (var (path, dir) in files)
        {
            // The cap is checked before each file, so a project stops at MaxPerProject findings
            // and is marked truncated, even if the remaining files would have added nothing.
            if (o.Findings.Count >= MaxPerProject) { o.Truncated = true; break; }
            var fn = Path.GetFileName(path);
            var ext = Path.GetExtension(path);
            // Generated code and build-only artefacts have no secrets we committed; skip them.
            if (fn.EndsWith(".Designer.cs", StringComparison.OrdinalIgnoreCase) || fn.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)
                || fn.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) || fn.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                || fn.Equals("package-lock.json", StringComparison.OrdinalIgnoreCase) || fn.EndsWith(".schema.json", StringComparison.OrdinalIgnoreCase)) continue;
            // Paths are relative to the folder they were found under, with forward slashes, so
            // ignore entries match on any OS.
            var rel = Path.GetRelativePath(dir, path).Replace('\\', '/');
            var isCode = CodeExt.Contains(ext);
            var isCfg = ConfigExt.Contains(ext);
            var isKeyFile = KeyFileExt.Contains(ext);
            // Anything that is not code, config or a key file is dropped before any I/O.
            if (!isKeyFile && !isCode && !isCfg) continue;
            if (isKeyFile)
            {
                // A certificate or key file living inside the app folder: it may be the intended deployment
                // (copied in), but it is one more copy to keep out of git.
                Add(o, settings, new SecretFinding { Kind = SecretKind.FromFile, Rule = "key-file-in-folder", File = rel, Line = 0, Severity = SecretSeverity.High });
                continue;
            }
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            long fileLength;
            string[] lines;
            try { fileLength = new FileInfo(path).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Skipped(o, warnings, rel, "could not be read (locked or access denied)"); continue; }
            // With MaxFileBytes of 5242880 the message reads "5 MB"; integer division means a cap
            // below 1 MB shows as 0.
            if (fileLength > settings.MaxFileBytes) { Skipped(o, warnings, rel, $"is larger than the {settings.MaxFileBytes / 1048576} MB limit (maxFileSizeMb)"); continue; }
            try { lines = File.ReadAllLines(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Skipped(o, warnings, rel, "could not be read (locked or access denied)"); continue; }
            ScanLines(o, settings, lines, rel, isCode, isCfg);
        }
        // The per-kind counts are worked out after all files, so they include findings from both
        // the project and repository folders.
        o.HardCoded = o.Findings.Count(f => f.Kind == SecretKind.HardCoded);
        o.FromFile = o.Findings.Count(f => f.Kind == SecretKind.FromFile);
        return o;
    }

    /// <summary>Record a file the scan could not read (locked, access denied, or over the size cap) so the
    /// report and JSON carry the same count and names as the console.</summary>
    private static void Skipped(SecretProjectResult o, List<string> warnings, string rel, string why)
    {
        // Every skipped file is counted, whatever the reason, so the report can say the scan was
        // incomplete.
        o.FilesSkipped++;
        // Only the file name goes into the warning, not its folder.
        warnings.Add($"Secrets scan: '{Path.GetFileName(rel)}' in {o.Id} {why}; it was not scanned.");
    }

    /// <summary>Scan the lines of one file, one rule family per cheap pass. A regex that exceeds its timeout
    /// skips that line; a missing match is a miss the "nothing found here" reader can live with.</summary>
    private static void ScanLines(SecretProjectResult o, WorkspaceSettings settings, string[] lines, string rel, bool isCode, bool isCfg)
    {
        // A literal found in a config file is counted as file-borne, and one found in code as
        // hard-coded.
        var kindForLiteral = isCfg ? SecretKind.FromFile : SecretKind.HardCoded;
        for (var i = 0; i < lines.Length; i++)
        {
            // Checked again per line, because one file can push a project over the cap partway
            // through.
            if (o.Findings.Count >= MaxPerProject) { o.Truncated = true; return; }
            var line = lines[i];
            // Lines longer than 4000 characters are skipped completely, so a secret on a minified
            // line is missed.
            if (line.Length > 4000) continue;            // a one-line blob; not worth the cost
            var trimmed = line.TrimStart();
            // Doc comments are skipped before the comment rule runs, so example values in xmldoc
            // are never flagged.
            if (trimmed.StartsWith("///", StringComparison.Ordinal)) continue;   // xmldoc (often examples)
            var lineNo = i + 1;
            // A regex timeout drops only the current line; the checks that ran earlier on that
            // line may already have added a finding.
            try { ScanLine(o, settings, line, trimmed, rel, lineNo, isCode, isCfg, kindForLiteral); }
            catch (RegexMatchTimeoutException) { /* a pathological line; skip it, keep the scan going */ }
        }
    }

    /// <summary>
    /// The rules run in order and the first one that reports returns, so each line gets at most one
    /// finding from here.
    /// </summary>
    private static void ScanLine(SecretProjectResult o, WorkspaceSettings settings, string line, string trimmed, string rel, int lineNo, bool isCode, bool isCfg, SecretKind kindForLiteral)
    {
        // In config files the literal and connection-string rules share one rule name, so a single
        // ignore entry covers both.
        var litRule = isCfg ? "config-file-secret" : "hardcoded-secret";
        var cnRule = isCfg ? "config-file-secret" : "connection-string-password";
        // Private key block.
        if (Pem.IsMatch(line))
        {
            Add(o, settings, new SecretFinding { Kind = kindForLiteral, Rule = "private-key-block", File = rel, Line = lineNo, Severity = SecretSeverity.High });
            return;
        }
        // A leading '*' or '#' also counts as a comment, so a markdown-style or PowerShell comment
        // line gets the comment rule and nothing else.
        var inComment = trimmed.StartsWith("//", StringComparison.Ordinal) || trimmed.StartsWith("/*", StringComparison.Ordinal) || trimmed.StartsWith('*') || trimmed.StartsWith('#');
        if (inComment)
        {
            // Commented-out code still ships the secret, so a comment that names a secret and has a value
            // is flagged with a lower bar. Where is only the line; the value is never kept.
            var cm = CommentSecret.Match(line);
            // The value must be both a non-placeholder and random-looking, i.e. at least 16
            // characters with both digits and letters, after trailing punctuation and quotes are
            // trimmed.
            if (cm.Success && !IsPlaceholder(cm.Groups["val"].Value) && LooksRandom(cm.Groups["val"].Value.Trim(',', ';', '"', '\'')))
                Add(o, settings, new SecretFinding { Kind = SecretKind.HardCoded, Rule = "secret-in-comment", File = rel, Line = lineNo, Name = SafeName(Regex.Replace(cm.Groups["name"].Value, @"\s+", " ")), Severity = SecretSeverity.High });
            // A comment is otherwise skipped: its "algorithm = RS256" must not look like assignment.
            return;
        }
        // name = "secret-looking value"
        var m = NameValue.Match(line);
        // When a name/value match is a placeholder or is not suspicious enough, the line falls
        // through to the later connection-string and file-read checks.
        if (m.Success)
        {
            var name = m.Groups["name"].Value;
            var val = m.Groups["val"].Value;
            // An assembly's PublicKeyToken is not a credential.
            if (name.Contains("publickeytoken", StringComparison.OrdinalIgnoreCase)) return;
            var isConn = ConnName.IsMatch(name);
            // For example, a value like "changeme123" is kept, because a placeholder word only
            // suppresses a value that has no digits.
            if (!IsPlaceholder(val))
            {
                // A connection-string-named value is reported only if it carries an inline
                // credential; otherwise it falls through to the bare connection-string check.
                if (isConn)
                {
                    var cp = ConnPwd.Match(val);
                    if (cp.Success && !IsPlaceholder(cp.Groups["val"].Value))
                    { Add(o, settings, new SecretFinding { Kind = kindForLiteral, Rule = cnRule, File = rel, Line = lineNo, Name = SafeName(name), Severity = SecretSeverity.High }); return; }
                }
                else
                {
                    // A random-looking value is high; a password-named value that is not a plain word is medium.
                    var pwdName = PwdName.IsMatch(name);
                    // Random-looking takes precedence, so such a value is High whatever its name.
                    if (LooksRandom(val))
                        { Add(o, settings, new SecretFinding { Kind = kindForLiteral, Rule = litRule, File = rel, Line = lineNo, Name = SafeName(name), Severity = SecretSeverity.High }); return; }
                    // For example, "Enter password" is a plain word and is skipped, while
                    // "Hunter2!" has a digit and is reported as Medium.
                    if (pwdName && !PlainWord(val))
                        { Add(o, settings, new SecretFinding { Kind = kindForLiteral, Rule = litRule, File = rel, Line = lineNo, Name = SafeName(name), Severity = SecretSeverity.Medium }); return; }
                }
            }
        }
        // A connection string with an inline credential, with or without a surrounding name (per line, not
        // per quoted string, so a connection string inside a larger object is caught).
        var cn = ConnPwd.Match(line);
        if (cn.Success && !IsPlaceholder(cn.Groups["val"].Value))
        {
            // A bare password= only counts when the line also looks like a connection string, so
            // ordinary "pwd = x" code does not match here.
            if (line.Contains("Server=", StringComparison.OrdinalIgnoreCase) || line.Contains("Data Source", StringComparison.OrdinalIgnoreCase) || line.Contains("User ID", StringComparison.OrdinalIgnoreCase))
            { Add(o, settings, new SecretFinding { Kind = kindForLiteral, Rule = cnRule, File = rel, Line = lineNo, Severity = SecretSeverity.High }); return; }
        }
        // A source line that reads a secret file (cert, key, credentials path): we do not report the value,
        // which lives in the file, but the app is going to need that file shipped when it runs.
        if (isCode)
        {
            var fr = FileRead.Match(line);
            // Setting the match to empty turns off an X509 match that has no file hint, so the
            // KeyWord test below cannot fire on it.
            if (fr.Success && X509Api.IsMatch(fr.Groups["api"].Value) && !FileHint.IsMatch(line)) fr = Match.Empty;
            if (fr.Success && KeyWord.IsMatch(line))
                Add(o, settings, new SecretFinding { Kind = SecretKind.FromFile, Rule = "reads-secret-file", File = rel, Line = lineNo, Severity = SecretSeverity.Medium });
        }
    }

    private static bool IsPlaceholder(string v)
    {
        // Placeholder matching is case-insensitive on the trimmed value.
        var t = v.Trim().ToLowerInvariant();
        if (t.Length == 0) return true;
        // Values starting with '$', containing '{' or "%(", or starting with "@(" are read as
        // configuration or variable references, not literals.
        if (t.StartsWith('$') || t.Contains('{') || t.Contains("%(") || t.StartsWith("@(")) return true;   // a config reference
        foreach (var p in Placeholders)
            if (t == p || (p.Length >= 4 && t.Contains(p)) && !t.Any(char.IsDigit)) return true;
        return false;
    }

    /// <summary>A value that is clearly machine-generated: all in one token, long, in the random character set.</summary>
    private static bool LooksRandom(string v)
    {
        // Anything under 16 characters, or containing a space, is never treated as random.
        if (v.Length < 16 || v.Contains(' ')) return false;
        return v.Any(char.IsDigit) && v.Any(char.IsLetter) && RandomChars.IsMatch(v);
    }
    /// <summary>A value that reads as a plain word or phrase (letters, spaces and a little punctuation, no
    /// digits), such as a label, rather than a password.</summary>
    private static bool PlainWord(string v) => PlainWordRx.IsMatch(v);
    /// <summary>
    /// Matches 1 to 41 characters that start with a letter and have no digits.
    /// </summary>
    private static readonly Regex PlainWordRx = new(@"^[A-Za-z][A-Za-z\-_ \.]{0,40}$", RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>The name for the report: the identifier path only, max 80 letters/digits/punctuation and no
    /// space-joined value. Returns null for a name that looks like a value or is too long to be a name.</summary>
    public static string? SafeName(string name)
    {
        var n = name.Trim();
        // Returning null leaves the Name column empty, and an ignore entry that names one cannot
        // match it.
        if (n.Length == 0 || n.Length > 80) return null;
        // Only letters, digits, space, '-', '.' and '_' are allowed; any other character drops the
        // name.
        if (!n.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_')) return null;
        if (LooksLikeToken(n)) return null;      // a name that is really a secret value (sk-…, a github_pat, …): redact
        return n;
    }

    /// <summary>True when the "name" is itself a secret: a value pasted in the name position, or a
    /// long token-shaped string. Short names ("ApiKeyHeaderName") still pass as a name.</summary>
    private static bool LooksLikeToken(string name)
    {
        for (var i = 0; i < name.Length; i++)
        {
            // Prefixes are checked only at the start of the string or right after a space or dot.
            if (i > 0 && name[i - 1] is not (' ' or '.')) continue;   // only where a word starts
            var rest = name.AsSpan(i);
            foreach (var p in TokenPrefixes)
                if (rest.StartsWith(p.AsSpan(), StringComparison.Ordinal) && rest.Length >= p.Length + 8) return true;   // a provider token in the name position
            // The AWS shape is compared case-sensitively, since this regex has no IgnoreCase.
            if (AwsKeyId.IsMatch(rest.ToString())) return true;                                    // AWS key-id shape
        }
        // A run of a per-char-class-varied, 20+ word with digits (a base64-ish assembled string): in a
        // name position this is a paste mistake, never a readable name.
        var cur = 0; var digits = 0; var letters = 0;
        // The trailing space appended to the name ensures the last run is judged too.
        foreach (var c in name.Append(' '))
        {
            if (char.IsLetterOrDigit(c)) { cur++; if (char.IsDigit(c)) digits++; else letters++; }
            else
            {
                // For example, "abc123" repeated to 21 characters has digits and letters, so it is
                // treated as a token.
                if (cur >= 20 && digits > 0 && letters > 0) return true;
                if (cur >= 40) return true;       // a long unbroken token
                cur = 0; digits = 0; letters = 0;
            }
        }
        return false;
    }

    private static void Add(SecretProjectResult o, WorkspaceSettings settings, SecretFinding f)
    {
        // One finding per file+line (two rules can fire on one line; the first one wins, more are noise).
        if (o.Findings.Any(x => x.File == f.File && x.Line == f.Line)) return;
        // Ignored findings are counted but not stored, so they do not add to the per-project cap.
        if (IsIgnored(settings.IgnoredFindings, o.Id, f)) { o.Ignored++; return; }     // a reviewed item the team has accepted
        o.Findings.Add(f);
    }

    /// <summary>True when a reviewed-and-accepted entry matches the finding: the rule and file named there, and the project
    /// too when one was given (a rule + value-free name is already precise enough on its own). Record only names and locations.</summary>
    public static bool IsIgnored(IEnumerable<IgnoredFinding>? ignores, string projectId, SecretFinding f)
    {
        if (ignores is null) return false;
        var file = f.File.Replace('\\', '/');
        foreach (var i in ignores)
        {
            // An entry needs both a rule and a file; an entry missing either never matches
            // anything.
            if (i is null || string.IsNullOrWhiteSpace(i.Rule) || string.IsNullOrWhiteSpace(i.File)) continue;
            if (!string.Equals(i.Rule.Trim(), f.Rule, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(i.File.Trim().Replace('\\', '/'), file, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(i.Project) && !string.Equals(i.Project.Trim(), projectId, StringComparison.OrdinalIgnoreCase)) continue;
            // An entry with a Name matches only when the finding's name is the same, so it cannot
            // match a finding whose name was redacted to null.
            if (!string.IsNullOrWhiteSpace(i.Name) && !string.Equals(i.Name.Trim(), f.Name, StringComparison.OrdinalIgnoreCase)) continue;
            return true;
        }
        return false;
    }
}
