/*
 * Holds the help paragraphs for the Workspace tab as string constants, one per control, and
 * provides a word-wrapping helper for displaying them. The constants are plain text with no markup
 * or line breaks, so any layout comes from Wrap or the control that shows them. The All property
 * lists the same thirteen constants in display order, so a new paragraph has to be added both as a
 * constant and to that array to be shown.
 */
using System.Text;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// The explanation shown on the Workspace tab, one per control. Written for someone who has never
/// configured Switchyard before: what the field is for, what a sensible value looks like, and the
/// effect of leaving it empty.
/// </summary>
public static class WorkspaceHelp
{
    /// <summary>
    /// Because these are const, their text is copied into any code that references them when that
    /// code is built, so other assemblies see edited wording only after they are rebuilt.
    /// </summary>
    public const string File =
        "The settings file this tab edits (JSON). Open a different file to switch between setups, for example one per team or product line. Save writes it, Reload throws away unsaved edits and reads it again. The command line tool reads the same file with --settings. It never contains a token or password.";

    public const string Roots =
        "WHERE to look. Switchyard searches every subfolder of each root for project files (*.csproj) and builds the dependency graph from them. A root can be a folder of cloned repositories (such as C:\\Code) or a single repository. Switchyard only reads these folders; it never changes them. At least one existing folder is needed, otherwise a scan finds nothing.";

    public const string Prefixes =
        "WHICH packages are yours. A package id that starts with one of these (ignoring upper/lower case; one per line) is an internal package: it becomes a box in the graph, the projects that use it show up in Impact and Build order, and the Needs update check compares their version pins with your feed. Example: Contoso. matches Contoso.Core and Contoso.Logging. Third-party packages such as Newtonsoft.Json are ignored on purpose.";

    public const string Packages =
        "Exact package ids to treat as internal when they do not share a prefix, for example an old package called LegacyTools that predates your naming. Leave empty if the prefixes above cover everything.";

    public const string Produced =
        "When ticked (the default), any package that one of the scanned projects builds (it generates a package or sets a PackageId) counts as internal, even without a matching prefix. Untick it to count only the prefixes and names above: stricter, and useful when you build packages you do not want treated as part of the release train.";

    public const string Excludes =
        "WHAT to skip while scanning: a folder name (bin, obj), a project file name or pattern (*.Tests.csproj) or a path with a slash. * and ? work. Use it to keep test projects, samples, archives and build output out of the graph, the API pages and the secrets scan. One entry per line.";

    public const string Edges =
        "Links that exist but are not package references: an app calling another app's HTTP API, a shared database, a queue. Fill From and To with project names as the Projects tab shows them, a Kind (for example http, queue, db) and a short note. They are shown next to the Impact result of either end so the link is not forgotten. They never change the build order and never mark anything as needing an update.";

    public const string Feed =
        "Your NuGet package feed, as the v3 service index address (ends in /index.json). Used only by the Needs update check: Switchyard asks the feed which versions of your internal packages exist, so it can flag a reference pinned to an older version and a package whose version has not been published yet. Azure Artifacts, GitHub Packages, ProGet, Artifactory and other v3 feeds work. The address must be https. Never put a user name or token in it: the token is stored separately (Needs update tab, Set Azure DevOps token). Leave empty to skip the feed check.";

    public const string Organization =
        "Your Azure DevOps organization: the name in dev.azure.com/<name>. Used only by the Needs update check, to look up the last successful build of each app or package, which tells Switchyard what it was last built from and so how many commits have happened since. Empty = no build lookups, and nothing is sent to Azure DevOps.";

    public const string Project =
        "Optional. The Azure DevOps project that holds your pipelines. Usually leave it empty: Switchyard reads the project and repository from each repository's git origin address. Fill it only as a fallback when the origin address does not name the project.";

    public const string Branch =
        "Which branch's last successful build counts as the last release. Empty = the branch each repository currently has checked out. Set it (usually main) when you work on feature branches but release from main.";

    public const string Output =
        "Where exported reports go: the API reference pages and the Secrets report (Markdown), when you click an export button. Empty = your local application data folder (the path shown in grey). Nothing is written until you export.";

    public const string Secrets =
        "When ticked, a scan also reads every source and configuration file of each project and looks for hard-coded secrets such as keys, passwords and connection strings. The Secrets tab lists file, line and rule only, never the secret itself. Untick it to read nothing but the project files (faster, and no file contents are looked at).";

    /// <summary>Breaks text into lines of at most the given width, splitting only at spaces.</summary>
    public static string Wrap(string text, int width = 76)
    {
        // The result is built word by word, and lineLength tracks the characters on the current
        // output line so the width check needs no rescan.
        var builder = new StringBuilder();
        int lineLength = 0;
        // Splitting only on spaces with RemoveEmptyEntries collapses runs of spaces into one and
        // drops leading and trailing spaces; an empty or all-space text yields no words and
        // returns an empty string.
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A break happens only when the line already holds a word, so a word longer than width
            // is placed alone on its own line and exceeds the width. For example, with width 10
            // and "alpha beta gamma": beta gives 5 + 1 + 4 = 10, which still fits; gamma gives 10
            // + 1 + 5 = 16, so the result is "alpha beta", a line break, then "gamma".
            if (lineLength > 0 && lineLength + 1 + word.Length > width)
            {
                // AppendLine writes Environment.NewLine, and the space that would have separated
                // the words is dropped, so wrapped lines never begin or end with a space.
                builder.AppendLine();
                lineLength = 0;
            }
            else if (lineLength > 0)
            {
                // The separating space is counted in lineLength so that the next width check
                // includes it.
                builder.Append(' ');
                lineLength++;
            }
            builder.Append(word);
            // No line break is added after the last word, so the result has no trailing newline.
            lineLength += word.Length;
        }
        return builder.ToString();
    }

    /// <summary>Every paragraph in display order.</summary>
    public static IReadOnlyList<string> All { get; } = new[] { File, Roots, Prefixes, Packages, Produced, Excludes, Edges, Feed, Organization, Project, Branch, Output, Secrets };
}
