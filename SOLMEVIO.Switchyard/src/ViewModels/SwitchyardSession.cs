using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Analysis;
using SOLMEVIO.Switchyard.Core.Licensing;
using SOLMEVIO.Switchyard.Core.Secrets;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// Holds the state a run of the tool shares: the workspace being edited, the
/// most recent scan, any status check that has been run, and the token. A
/// desktop front end keeps one of these alive while the user moves between tabs.
/// Nothing here knows about a particular UI toolkit.
/// </summary>
public sealed class SwitchyardSession
{
    public SwitchyardSession(WorkspaceEditorModel editor, CredentialService credentials, ILicenseGate license)
    {
        Editor = editor;
        Credentials = credentials;
        License = license;
    }

    /// <summary>The credential gate the workspace was launched under.</summary>
    public ILicenseGate License { get; }

    public WorkspaceEditorModel Editor { get; }
    public CredentialService Credentials { get; }

    /// <summary>The most recent scan, or <c>null</c> before the first one.</summary>
    public ScanResult? Result { get; private set; }

    /// <summary>The most recent local-versus-feed/build comparison, or <c>null</c> if none has been run.</summary>
    public StatusReport? Status { get; private set; }

    public bool IsScanning { get; private set; }
    public bool IsCheckingStatus { get; private set; }

    public event Action? ResultsChanged;

    /// <summary>
    /// Runs the analysis over what is currently in the workspace. Refuses, before
    /// any work starts, while the editor has errors, and drops the result when the
    /// license does not cover it, so the result is always governed by what the user
    /// can see on screen.
    /// </summary>
    /// <exception cref="InvalidOperationException">The workspace has validation errors.</exception>
    /// <exception cref="LicenseLimitException">The loaded estate is over the activated cap.</exception>
    public async Task<ScanResult> ScanAsync(
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (IsScanning)
        {
            throw new InvalidOperationException("A scan is already running.");
        }

        // Only errors block a scan. Validation problems that are not errors let it run.
        var errors = Editor.Validate().Where(p => p.IsError).Select(p => p.Message).ToList();
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", errors));
        }

        IsScanning = true;
        try
        {
            ScanResult result = await ScanRunner.RunAsync(Editor.ToSettings(), progress, ct);
            // The license check can only run after the scan, because the project count is known
            // only once the estate has been read.
            LicenseDecision check = License.Check(result.ProjectCount);
            if (!check.Allowed)
            {
                // The estate was read (the caps are per-scan), but never shared.
                Result = null;
                Status = null;
                ResultsChanged?.Invoke();
                throw new LicenseLimitException(check.Message);
            }

            Result = result;
            // A new scan makes any earlier status check stale, so it is dropped.
            Status = null;
            ResultsChanged?.Invoke();
            return result;
        }
        finally
        {
            // The flag is reset even when the scan throws or is cancelled, so the next scan is not
            // refused.
            IsScanning = false;
        }
    }

    /// <summary>
    /// Drops the scan/status results if the session's license went away or no
    /// longer covers the loaded estate. Called by the UI on sign-out/activation.
    /// Returns true while the displayed results are still covered.
    /// </summary>
    public bool OnLicenseChanged()
    {
        // With no result there is nothing to withdraw, so this counts as still covered.
        if (Result == null)
        {
            return true;
        }

        if (License.Check(Result.ProjectCount).Allowed)
        {
            return true;
        }

        Result = null;
        Status = null;
        ResultsChanged?.Invoke();
        return false;
    }

    private ScanResult RequireResultWithinCap()
    {
        ScanResult result = Result ?? throw new InvalidOperationException("Scan first.");
        LicenseDecision check = License.Check(result.ProjectCount);
        if (!check.Allowed)
        {
            // Clears the stored result and notifies the views before throwing, so the UI does not
            // keep showing results the license no longer covers.
            OnLicenseChanged();
            throw new LicenseLimitException(check.Message);
        }

        return result;
    }

    /// <summary>The project ids in the last scan, for filling a combo box.</summary>
    public IReadOnlyList<string> ProjectIds()
    {
        if (Result != null)
        {
            // Rechecking the license first means that if the cap no longer holds, Result is
            // cleared and an empty list is returned.
            OnLicenseChanged();
        }

        return Result?.Graph.Nodes.Select(n => n.Id).OrderBy(i => i, StringComparer.OrdinalIgnoreCase).ToList()
            ?? new List<string>();
    }

    /// <summary>The per-repo rows for the "Projects" view, or <c>null</c> before a scan.</summary>
    public FleetView? Fleet()
    {
        if (Result != null)
        {
            // Same recheck as above. When the license no longer covers the result, the view gets
            // null instead of rows.
            OnLicenseChanged();
        }

        return Result is null ? null : FleetView.Build(Result);
    }

    /// <summary>The tab badges for the last scan and status check.</summary>
    public IReadOnlyDictionary<string, TabBadge> TabBadgeSet()
    {
        if (Result != null)
        {
            // Same recheck as above. If the result is cleared, Compute receives a null scan and
            // returns no badges.
            OnLicenseChanged();
        }

        return TabBadges.Compute(Result, Status);
    }

    /// <summary>The impact of changing one project, for the dialog. Needs a scan.</summary>
    /// <exception cref="InvalidOperationException">No scan yet.</exception>
    public ImpactResult Impact(string project)
        => RequireResultWithinCap().Workspace.Impact(project);

    /// <summary>What the current settings will and will not do, as the dialog's information bar.</summary>
    public StatusBanner Banner(StatusCheckOptions options)
    {
        var settings = Editor.ToSettings();

        if (options.Offline)
        {
            return new StatusBanner(BannerLevel.Info,
                "Offline: nothing is sent over the network. Only the local git state of each repo is shown " +
                "(uncommitted work, unpushed commits, commits since the last release tag).");
        }

        // A null source means no token is stored, so the feed and build checks cannot run.
        string? source = Credentials.ActiveSource();
        if (source is null)
        {
            return new StatusBanner(BannerLevel.Warning,
                "No Azure DevOps token: only the local git state is checked. The feed and build checks are " +
                "skipped, so \"update\" and \"not on the feed\" cannot be found. Use Set Azure DevOps token... " +
                "to add a read-only token.");
        }

        string text = $"Credentialed ({source}): the feed and the Azure DevOps builds will be read with a " +
                      "read-only token. This contacts the feed host and dev.azure.com and changes nothing.";
        if (string.IsNullOrWhiteSpace(settings.FeedUrl))
        {
            text += " No feed URL is set in the workspace, so published versions will not be checked.";
        }

        if (string.IsNullOrWhiteSpace(settings.AzureDevOps?.Organization))
        {
            text += " No Azure DevOps organization is set, so build lookups are skipped and the token is not " +
                    "sent to Azure DevOps.";
        }

        if (options.FetchTags)
        {
            text += " \"Fetch tags\" is on: git fetch --tags runs in each repo (adds tags and remote-tracking " +
                    "refs inside .git only).";
        }

        // A missing feed URL raises the banner to Warning even though a token is present.
        return new StatusBanner(string.IsNullOrWhiteSpace(settings.FeedUrl) ? BannerLevel.Warning : BannerLevel.Info, text);
    }

    /// <summary>
    /// Runs the whole comparison off the UI thread, with a fresh token read for this run and a checker
    /// that only exists for the duration of this call. The error message is described with the token
    /// passed along, so it can be kept out of what is returned.
    /// </summary>
    /// <exception cref="InvalidOperationException">No scan yet.</exception>
    public async Task<StatusOutcome> CheckStatusAsync(
        StatusCheckOptions options,
        CancellationToken ct = default)
    {
        // The cap is checked before the busy flag, so a refused license reports that rather than
        // "already running".
        ScanResult scan = RequireResultWithinCap();
        if (IsCheckingStatus)
        {
            throw new InvalidOperationException("A status check is already running.");
        }

        IsCheckingStatus = true;
        Secret? token = null;
        try
        {
            // Offline runs never read the token, so Describe gets null and has nothing to mask.
            token = options.Offline ? null : Credentials.TryGetToken();
            var settings = Editor.ToSettings();
            // Fetching tags reaches the remote, so it is switched off whenever the run is offline.
            var run = new StatusRunOptions { Fetch = options.FetchTags && !options.Offline };
            Secret? passed = token;

            StatusReport report = await Task.Run(async () =>
            {
                using StatusChecker checker = StatusChecker.Create(settings, passed, options.Offline);
                return await scan.Workspace.StatusAsync(checker, run, ct);
            }, ct);
            // The license may have changed while the check ran. If it no longer covers the scan,
            // the report is discarded and this throws.
            RequireResultWithinCap();
            // A scan that finished meanwhile replaced the result; the report belongs to the old one.
            if (!ReferenceEquals(scan, Result)) throw new InvalidOperationException("A new scan finished during the status check; check again.");

            Status = report;
            ResultsChanged?.Invoke();
            return new StatusOutcome(report, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged rather than being turned into an error message.
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure comes back as a message, with the token passed along so Describe
            // can keep it out of the returned text.
            return new StatusOutcome(null, "The status check failed: " + Secret.Describe(ex, token));
        }
        finally
        {
            IsCheckingStatus = false;
        }
    }

    /// <summary>The folder the desktop export uses.</summary>
    public string? OutputFolder => Editor.ToSettings().EffectiveOutputDir;

    /// <summary>Writes the public API reports into the output folder and returns where they went.</summary>
    /// <exception cref="InvalidOperationException">No scan yet.</exception>
    public string ExportApiMarkdown(string? folder = null)
    {
        ScanResult scan = RequireResultWithinCap();
        // An empty or blank folder falls back to the workspace output folder. The reports always
        // go into its Api subfolder.
        string dir = Path.Combine(string.IsNullOrWhiteSpace(folder) ? OutputFolder! : folder, "Api");
        Workspace.WriteApiMarkdown(scan.Api, dir);
        return dir;
    }

    /// <summary>Writes the secret report into the output folder and returns the file.</summary>
    /// <exception cref="InvalidOperationException">No scan yet, or the secrets scan is switched off.</exception>
    public string? ExportSecretsReport(string? folder = null)
    {
        ScanResult scan = RequireResultWithinCap();
        // Secrets is null only when the workspace turned the secrets scan off, because ScanRunner
        // builds the report only in that case.
        if (scan.Secrets is null)
        {
            throw new InvalidOperationException("The secrets scan is switched off for this workspace.");
        }

        return SecretsMarkdown.Write(scan.Secrets, string.IsNullOrWhiteSpace(folder) ? OutputFolder! : folder, DateTime.Now);
    }
}

/// <summary>
/// What a status check came back with: either a report, or a message safe to show.
/// Exactly one of the two is set.
/// </summary>
public sealed record StatusOutcome(StatusReport? Report, string? Error);
