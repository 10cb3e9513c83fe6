/*
 * Turns command-line arguments into a CliOptions object and then layers those values over the
 * workspace settings. Parse must run first. It walks the arguments once, filling lists and flags,
 * and takes the first bare word as the lowercased command and every later bare word as a
 * positional argument. BuildSettings then loads the settings file unless --no-settings was given,
 * applies each override that was actually set, and rejects a result without a usable root folder.
 */
using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Cli;

/// <summary>Parsed command line.</summary>
public sealed class CliOptions
{
    public string? Command { get; private set; }
    public List<string> Positional { get; } = new();
    public List<string> Roots { get; } = new();
    public List<string> Prefixes { get; } = new();
    public List<string> Packages { get; } = new();
    public List<string> Excludes { get; } = new();
    public string? SettingsPath { get; private set; }
    public bool NoSettings { get; private set; }
    public bool PrefixOnly { get; private set; }
    public bool PackagesOnly { get; private set; }
    public bool Json { get; private set; }
    public bool NoFetch { get; private set; }
    public bool Offline { get; private set; }
    public string? Feed { get; private set; }
    public string? Org { get; private set; }
    public string? Project { get; private set; }
    public string? Branch { get; private set; }
    public string? Out { get; private set; }
    /// <summary>
    /// When both --secrets and --no-secrets appear, the later one wins, because each assignment
    /// overwrites the earlier value.
    /// </summary>
    public bool? Secrets { get; private set; }     // null = leave as configured
    public bool Undocumented { get; private set; }
    public bool Help { get; private set; }
    public bool ShowVersion { get; private set; }

    /// <summary>Parse argv. Throws UsageException with a user-facing message on bad input.</summary>
    public static CliOptions Parse(string[] args)
    {
        var o = new CliOptions();
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Consumes the next argument by advancing the shared loop index, so the loop's own
            // increment skips past it; for "--root a b", a becomes a root and b becomes the
            // command. It throws when the option is the final argument.
            string Value() => i + 1 < args.Length ? args[++i]
                : throw new UsageException($"Option {a} needs a value.");

            switch (a)
            {
                case "--root": o.Roots.Add(Value()); break;
                case "--prefix": o.Prefixes.Add(Value()); break;
                case "--package": o.Packages.Add(Value()); break;
                case "--exclude": o.Excludes.Add(Value()); break;
                case "--settings": o.SettingsPath = Value(); break;
                case "--no-settings": o.NoSettings = true; break;
                case "--prefix-only": o.PrefixOnly = true; break;
                case "--packages-only": o.PackagesOnly = true; break;
                case "--json": o.Json = true; break;
                case "--no-fetch": o.NoFetch = true; break;
                case "--offline": o.Offline = true; break;
                case "--feed": o.Feed = Value(); break;
                case "--org": o.Org = Value(); break;
                case "--project": o.Project = Value(); break;
                case "--branch": o.Branch = Value(); break;
                case "--out": o.Out = Value(); break;
                case "--secrets": o.Secrets = true; break;
                case "--no-secrets": o.Secrets = false; break;
                case "--undocumented": o.Undocumented = true; break;
                case "--help" or "-h" or "-?": o.Help = true; break;
                case "--version": o.ShowVersion = true; break;
                default:
                    // A lone "-" passes this check because of the length test, so it becomes the
                    // command or a positional argument.
                    if (a.StartsWith('-') && a.Length > 1)
                        throw new UsageException($"Unknown option {a}. Try --help.");
                    // Only the command is lowercased; positional arguments keep their case.
                    if (o.Command is null) o.Command = a.ToLowerInvariant();
                    else o.Positional.Add(a);
                    break;
            }
        }
        return o;
    }

    /// <summary>Merge the file settings with the command-line overrides (CLI wins).</summary>
    public WorkspaceSettings BuildSettings()
    {
        var s = NoSettings ? new WorkspaceSettings() : SettingsStore.Load(SettingsPath, explicitPath: SettingsPath is not null);
        // Root, prefix and package lists from the command line replace the file's lists outright.
        // Excludes, by contrast, are appended, skipping entries already present under a
        // case-insensitive match.
        if (Roots.Count > 0) s.Roots = Roots.ToList();
        if (Prefixes.Count > 0) s.InternalPrefixes = Prefixes.ToList();
        if (Packages.Count > 0) s.InternalPackages = Packages.ToList();
        foreach (var e in Excludes)
            if (!s.ExcludePatterns.Contains(e, StringComparer.OrdinalIgnoreCase)) s.ExcludePatterns.Add(e);
        // This can only switch the setting off; leaving out the flag keeps whatever the file says.
        if (PrefixOnly) s.ProducedPackagesAreInternal = false;
        if (Feed is not null) s.FeedUrl = Feed;
        if (Org is not null) s.AzureDevOps.Organization = Org;
        // The project override takes effect only for the "status" command; any other command keeps
        // the file's project.
        if (Project is not null && Command == "status") s.AzureDevOps.Project = Project;
        if (Out is not null) s.OutputDir = Out;
        if (Secrets is not null) s.ScanForSecrets = Secrets.Value;
        if (Branch is not null) s.Branch = Branch;

        // The blank-root check comes before the empty check, so roots [""] fail here with
        // InvalidDataException rather than as a usage error.
        if (s.Roots.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("A root folder is blank: pass --root <path> with a real folder (and no empty roots in the workspace file).");
        if (s.Roots.Count == 0)
            throw new UsageException("No root folder: pass --root <path> (repeatable) or set Roots in " + (SettingsPath ?? SettingsStore.DefaultPath) + ".");
        return s;
    }
}

/// <summary>
/// Signals a mistake in what the user typed, and carries a message meant to be shown to them as is.
/// </summary>
public sealed class UsageException : Exception
{
    public UsageException(string message) : base(message) { }
}
