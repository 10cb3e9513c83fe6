/*
 * Lets the user run a status check against the session's last scan and shows the report as a table
 * plus a text summary. ShowResult resets the table and enables Check now once a scan exists. The
 * button runs CheckAsync, which passes the offline and fetch options to the session and fills the
 * table from the returned report. The banner is rebuilt from the same two options whenever a
 * checkbox changes, the token dialog closes or the theme changes. One CancellationTokenSource
 * field is shared by the running check, the Cancel button and Dispose.
 */
using SOLMEVIO.Switchyard.UI.Theming;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Scan → "what needs an update". Built entirely from local checkouts; fetch and offline are offered here, not forced.</summary>
internal sealed class NeedsUpdatePanel : UserControl, IResultPanel
{
    private readonly SwitchyardSession _session;
    /// <summary>
    /// Replaced on each check, so Cancel and Dispose act on whichever check started last.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly TableView _table = new() { ExportName = "needs-update" };
    private readonly WrapLabel _banner = new() { Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 0, 6) };
    private readonly WrapLabel _summary = UiKit.Summary("Run a scan first, then check what needs an update.");
    private readonly CheckBox _offline = new() { Text = "Offline (local git only)", AutoSize = true };
    private readonly CheckBox _fetch = new() { Text = "Fetch tags first (git fetch --tags)", AutoSize = true };
    /// <summary>
    /// Starts disabled; ShowResult enables it only once a scan result exists.
    /// </summary>
    private readonly Button _check = new() { Text = "Check now", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false };
    private readonly Button _token = new() { Text = "Set Azure DevOps token...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly ProgressBar _busy = new() { Style = ProgressBarStyle.Marquee, Visible = false, MarqueeAnimationSpeed = 30 };

    public NeedsUpdatePanel(SwitchyardSession session)
    {
        _session = session;
        Dock = DockStyle.Fill;

        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        actions.Controls.AddRange(new Control[] { _check, _cancel, _token, _offline, _fetch });
        _offline.Margin = new Padding(12, 6, 3, 3);
        _fetch.Margin = new Padding(6, 6, 3, 3);
        _busy.Dock = DockStyle.Top;

        // Added first, so it is docked last and takes whatever room the later controls leave.
        Controls.Add(_table);                  // Fill
        Controls.Add(_summary);
        Controls.Add(_busy);
        Controls.Add(actions);
        Controls.Add(_banner);                 // added last, so it is docked first and owns the panel's very top edge

        // Offline greys out the fetch box, matching the options built below, where a fetch is only
        // requested while offline is unchecked.
        _offline.CheckedChanged += (_, _) => { _fetch.Enabled = !_offline.Checked; RefreshBanner(); };
        _fetch.CheckedChanged += (_, _) => RefreshBanner();

        _check.Click += async (_, _) => await CheckAsync();
        _cancel.Click += (_, _) => _cts?.Cancel();
        _token.Click += (_, _) =>
        {
            using TokenDialog dlg = new(_session.Credentials);
            dlg.ShowDialog(FindForm());
            RefreshBanner();
        };

        // A static event; Dispose unsubscribes so the disposed panel is not kept alive or
        // repainted.
        ThemeManager.Changed += RefreshBanner;
        RefreshBanner();
    }

    public void RefreshBanner()
    {
        // If both boxes are checked this passes (true, false). It uses the same expression as
        // CheckAsync, so the banner describes exactly what a check would do.
        StatusBanner banner = _session.Banner(new StatusCheckOptions(_offline.Checked, _fetch.Checked && !_offline.Checked));
        _banner.Text = banner.Text;
        ThemePalette p = ThemeManager.Palette;
        _banner.BackColor = banner.Level == BannerLevel.Warning ? p.WarnBg : p.SelBg;
        _banner.ForeColor = p.Ink;
    }

    public void ShowResult(ScanResult? r)
    {
        // Also stays disabled while the session reports a check already in progress.
        _check.Enabled = r is not null && !_session.IsCheckingStatus;
        _table.Model = null;
        _summary.Text = r is null
            ? "Run a scan first, then check what needs an update."
            : "Press Check now. Nothing is sent over the network until you do.";
        RefreshBanner();
    }

    private async Task CheckAsync()
    {
        // The previous source is disposed before being replaced, so only one is ever held.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _check.Enabled = false;
        _cancel.Enabled = true;
        _busy.Visible = true;
        _summary.Text = "Checking...";
        try
        {
            // Cancellation comes back as OperationCanceledException, caught below. A null Report
            // means failure, with Error giving the reason if the session supplied one.
            StatusOutcome outcome = await _session.CheckStatusAsync(new StatusCheckOptions(_offline.Checked, _fetch.Checked && !_offline.Checked), _cts.Token);
            if (outcome.Report is { } report)
            {
                _table.Model = ResultTables.Status(report);
                // Summary line first, then each note on its own line, then one line naming where
                // git fetch failed.
                _summary.Text = report.SummaryLine()
                    + (report.Notes.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, report.Notes) : "")
                    + (report.FetchFailed.Count > 0 ? Environment.NewLine + "git fetch failed in: " + string.Join(", ", report.FetchFailed) : "");
            }
            else { _table.Model = null; _summary.Text = outcome.Error ?? "The check failed."; }
        }
        catch (OperationCanceledException) { _summary.Text = "Cancelled."; }
        catch (InvalidOperationException ex) { _summary.Text = ex.Message; }
        finally
        {
            _busy.Visible = false;
            _cancel.Enabled = false;
            // Re-enabled from the session's current Result rather than the scan last passed to
            // ShowResult.
            _check.Enabled = _session.Result is not null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ThemeManager.Changed -= RefreshBanner;
            // Cancelled before disposal so a check still running is told to stop.
            _cts?.Cancel();
            _cts?.Dispose();
        }
        base.Dispose(disposing);
    }
}
