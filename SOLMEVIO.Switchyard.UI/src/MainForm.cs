/*
 * Builds the main window and drives a scan from it. The constructor lays out a title row, a scan
 * bar, tab pages with a separate nav strip and a status strip, then wires panel, session, theme
 * and license events. A scan commits and validates the workspace edits, runs the session scan with
 * progress and a fresh cancellation source, and hands the result to every result panel. License
 * changes and scan outcomes write to the same stage label and status text. Closing the window asks
 * to save unsaved edits and cancels a running scan.
 */
using SOLMEVIO.Switchyard.Core.Licensing;
using SOLMEVIO.Switchyard.Licensing;
using SOLMEVIO.Switchyard.UI.Licensing;
using SOLMEVIO.Switchyard.UI.Panels;
using SOLMEVIO.Switchyard.UI.Theming;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI;

public sealed class MainForm : Form
{
    private readonly SwitchyardSession _session;
    private readonly ILicenseGate _license;
    private readonly LicensePanel _licensePanel;
    /// <summary>
    /// Paints no headers of its own, so the TabStrip built from it is the only way to switch pages.
    /// </summary>
    private readonly HeaderlessTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TabStrip _strip;

    // The title row: the page title, the fleet counts, and the theme switch.
    private readonly ToolTip _themeTip = new();
    private readonly Button _theme = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Anchor = AnchorStyles.Right,
        Margin = new Padding(8, 0, 0, 0),
    };
    private readonly Label _title = new()
    {
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 0, 14, 0),
    };
    private readonly Label _counts = new()
    {
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        ForeColor = SystemColors.GrayText,
    };
    private readonly Button _scan = new()
    {
        Text = "Scan",
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
    };
    private readonly Button _cancel = new()
    {
        Text = "Cancel",
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Enabled = false,
    };
    /// <summary>
    /// A range of 0 to 1000 gives the bar a step of a tenth of a percent for the scan's fraction.
    /// </summary>
    private readonly ProgressBar _progress = new()
    {
        Dock = DockStyle.Fill,
        Style = ProgressBarStyle.Continuous,
        Minimum = 0,
        Maximum = 1000,
        Margin = new Padding(8, 8, 8, 8),
    };
    private readonly Label _stage = new() { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Ready." };
    private readonly ToolStripStatusLabel _statusText = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly StatusStrip _statusStrip = new();

    private readonly WorkspacePanel _workspace;
    private readonly ProjectsPanel _projects = new();
    private readonly ImpactPanel _impact;
    private readonly BuildOrderPanel _order = new();
    private readonly NeedsUpdatePanel _needs;
    private readonly VersionsPanel _versions = new();
    private readonly UnusedPanel _unused = new();
    private readonly ApiPanel _api;
    private readonly SecretsPanel _secrets;
    private readonly GraphPanel _graph;
    /// <summary>
    /// The panels that take each scan result; the Workspace and License panels are not in this
    /// list.
    /// </summary>
    private readonly List<IResultPanel> _resultPanels = new();
    /// <summary>
    /// Kept so that activating a project in the Projects panel can switch straight to this page.
    /// </summary>
    private readonly TabPage _impactPage;
    /// <summary>
    /// Null until the first scan, then replaced at the start of each scan and disposed in Dispose.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainForm(SwitchyardSession session, string? loadProblem = null)
    {
        _session = session;
        _license = session.License;
        ScreenFit.Init(this, false);
        // Loaded before ThemeApplier.Apply and UpdateThemeButton further down, which read the
        // current mode.
        ThemeManager.Load();

        Text = UiInfo.VersionText;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(760, 520);
        // MessageBoxFont can be null, in which case the form keeps its default font.
        Font = SystemFonts.MessageBoxFont ?? Font;
        var icon = UiInfo.AppIcon();
        if (icon is not null) Icon = icon;

        _workspace = new WorkspacePanel(session.Editor);
        _impact = new ImpactPanel(session);
        _needs = new NeedsUpdatePanel(session);
        _api = new ApiPanel(session);
        _secrets = new SecretsPanel(session);
        _graph = new GraphPanel(session);
        _licensePanel = new LicensePanel(session.License);
        _resultPanels.AddRange([_projects, _impact, _order, _needs, _versions, _unused, _api, _secrets, _graph]);
        _impactPage = Page("Impact", TabKeys.Impact, _impact);

        // The order matters elsewhere: ScanAsync selects index 0 for Workspace problems and the
        // last index for the License page.
        _tabs.TabPages.AddRange([
            Page("Workspace", TabKeys.Workspace, _workspace),
            Page("Projects", TabKeys.Projects, _projects),
            _impactPage,
            Page("Build order", TabKeys.BuildOrder, _order),
            Page("Needs update", TabKeys.NeedsUpdate, _needs),
            Page("Versions", TabKeys.Versions, _versions),
            Page("Unused", TabKeys.Unused, _unused),
            Page("API", TabKeys.Api, _api),
            Page("Secrets", TabKeys.Secrets, _secrets),
            Page("Graph", TabKeys.Graph, _graph),
            Page("License", TabKeys.License, _licensePanel),
        ]);
        _strip = new TabStrip(_tabs);

        var title = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(10, 8, 10, 4),
        };
        title.ColumnStyles.Add(new ColumnStyle());
        // Only the middle column stretches, so the counts take the spare width and the theme
        // button sits at the right edge.
        title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        title.ColumnStyles.Add(new ColumnStyle());
        title.RowStyles.Add(new RowStyle());
        _title.Text = UiInfo.Name + " dependency chart";
        // Scales the form font, for example 9 pt becomes 11.25 pt bold, keeping its family and
        // unit.
        _title.Font = new Font(Font.FontFamily, Font.Size * 1.25f, FontStyle.Bold, Font.Unit);
        title.Controls.Add(_title, 0, 0);
        title.Controls.Add(_counts, 1, 0);
        title.Controls.Add(_theme, 2, 0);
        _theme.Text = "Dark";
        _theme.AccessibleName = "Switch between the dark and the light theme";
        _theme.Click += (_, _) => ThemeManager.Toggle(true);
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            RowCount = 1,
            Padding = new Padding(8, 6, 8, 2),
        };
        bar.ColumnStyles.Add(new ColumnStyle());
        bar.ColumnStyles.Add(new ColumnStyle());
        // The progress bar's column takes all the width the buttons and stage label leave.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle());
        bar.RowStyles.Add(new RowStyle());
        bar.Controls.Add(_scan, 0, 0);
        bar.Controls.Add(_cancel, 1, 0);
        bar.Controls.Add(_progress, 2, 0);
        bar.Controls.Add(_stage, 3, 0);

        _statusStrip.Items.Add(_statusText);
        _statusStrip.Items.Add(new ToolStripStatusLabel(UiInfo.VersionText) { ForeColor = SystemColors.GrayText });

        // Added bottom to top: the tab content fills the middle, the nav bar sits above
        // the status strip, and the buttons and the title stay at the top.
        Controls.Add(_tabs);
        Controls.Add(_statusStrip);
        Controls.Add(_strip);
        Controls.Add(bar);
        Controls.Add(title);

        _scan.Click += async (_, _) => await ScanAsync();
        _cancel.Click += (_, _) =>
        {
            // Only requests cancellation; the scan ends through the OperationCanceledException
            // branch of ScanAsync, which replaces this text. The button stays disabled until a
            // scan starts, so _cts is set by then.
            _cts?.Cancel();
            _stage.Text = "Cancelling...";
        };

        _workspace.Edited += UpdateTitle;
        _workspace.Reloaded += () => _needs.RefreshBanner();
        _projects.ProjectActivated += id =>
        {
            _tabs.SelectedTab = _impactPage;
            _impact.Show(id);
        };

        _tabs.SelectedIndexChanged += (_, _) => _needs.RefreshBanner();

        FormClosing += OnFormClosing;
        // ThemeManager is used as a static type, so both subscriptions are removed again in
        // Dispose.
        _session.ResultsChanged += RefreshBadges;
        ThemeManager.Changed += OnThemeChanged;
        // Starts every result panel in its empty state and shows the "No scan yet" count line.
        ShowResults(null);
        ThemeApplier.Apply(this);
        UpdateThemeButton();
        _statusText.Text = _license.StatusText;
        _licensePanel.LicenseChanged += OnLicenseChanged;

        // The load warning waits until the window is shown, and until the license check ends, so
        // the box has a visible owner.
        Shown += async (_, _) =>
        {
            await RevalidateLicenseAsync();
            if (loadProblem is not null)
            {
                MessageBox.Show(this, loadProblem + Environment.NewLine + Environment.NewLine +
                                      "The file was not changed. Saving the workspace will replace it.",
                                UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
    }

    /// <summary>
    /// Any failure other than cancellation is ignored, which leaves the current license state on
    /// screen; cancellation reaches the Shown handler.
    /// </summary>
    private async Task RevalidateLicenseAsync()
    {
        try
        {
            if (await AppLicense.RevalidateIfDueAsync()) OnLicenseChanged();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>The Licence panel calls this after the user has been shown the result.</summary>
    private void OnLicenseChanged()
    {
        _licensePanel.RefreshState();
        _statusText.Text = _license.StatusText;
        // A false answer clears the shown results, since they may hold more projects than the
        // edition allows.
        if (!_session.OnLicenseChanged())
        {
            ShowResults(null);
            _stage.Text = "More projects than the free edition shows. See the License tab.";
        }
    }

    private void UpdateTitle() =>
        Text = UiInfo.VersionText + (_session.Editor.IsDirty ? "  -  workspace has unsaved changes" : "");

    private static TabPage Page(string title, string key, Control content)
    {
        var page = UiKit.Page(title, content);
        // The tab's key travels in Tag.
        page.Tag = key;
        return page;
    }

    private void ShowResults(ScanResult? r)
    {
        foreach (var p in _resultPanels) p.ShowResult(r);
        // Null stands for "no scan": the panels clear and the count line asks for a scan.
        _counts.Text = r is null ? "No scan yet. Press Scan." : FleetSummary.Line(r);
        RefreshBadges();
    }

    /// <summary>Counts under the tab titles, since the strip sits where the tab headers went
    /// and the OS paints no counts there.</summary>
    private void RefreshBadges() => _strip.SetBadges(_session.TabBadgeSet());

    private void OnThemeChanged()
    {
        ThemeApplier.Apply(this);
        UpdateThemeButton();
        // True repaints the child controls too, not only the form.
        Invalidate(true);
    }

    /// <summary>The button and its tip name the current theme.</summary>
    private void UpdateThemeButton()
    {
        _theme.Text = ThemeManager.Mode == ThemeMode.Dark ? "Dark" : "Light";
        _themeTip.SetToolTip(_theme,
            ThemeManager.Mode == ThemeMode.Dark ? "Dark theme. Click for light." : "Light theme. Click for dark.");
    }

    private async Task ScanAsync()
    {
        // Pending edits are committed first so validation and the scan see them; only problems
        // marked as errors block the scan.
        _workspace.Commit();
        _workspace.ShowProblems();
        var errors = _session.Editor.Validate().Where(p => p.IsError).Select(p => p.Message).ToList();
        if (errors.Count > 0)
        {
            _tabs.SelectedIndex = 0;
            MessageBox.Show(this, "The workspace needs fixing before it can be scanned:" + Environment.NewLine +
                                  Environment.NewLine + string.Join(Environment.NewLine, errors),
                UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The previous scan has already finished here, because Scan is disabled while busy.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        SetBusy(true);
        var progress = new Progress<ScanProgress>(p =>
        {
            // For example a fraction of 0.4567 sets the bar to 456 of 1000.
            _progress.Value = (int)(p.Fraction * _progress.Maximum);
            _stage.Text = p.Detail is null ? p.Stage : p.Stage + ": " + p.Detail;
        });

        try
        {
            var result = await _session.ScanAsync(progress, _cts.Token);
            ShowResults(result);
            _stage.Text = $"Scanned {result.ProjectCount} project(s) in {result.Duration.TotalSeconds:0.0} s" +
                          (result.Warnings.Count > 0 ? $", {result.Warnings.Count} warning(s)" : "") + ".";
            // Shows at most three warnings, so five warnings give the first three followed by "
            // ...".
            _statusText.Text = result.Warnings.Count > 0
                ? "Warnings: " + string.Join(" | ", result.Warnings.Take(3)) + (result.Warnings.Count > 3 ? " ..." : "")
                : _license.StatusText;

            if (result.ProjectCount == 0)
            {
                MessageBox.Show(this, "No project files were found under the root folders. Check the root folders " +
                                      "and the excluded list on the Workspace tab.",
                    UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (OperationCanceledException)
        {
            // ShowResults is not called on this path, so the panels keep the last completed scan.
            _stage.Text = "Scan cancelled. The previous results are still shown.";
        }
        catch (LicenseLimitException limit)
        {
            // Deliberate, and not a failure: say so on the tab where it can be done something about.
            ShowResults(null);
            _stage.Text = "More projects than the free edition shows. See the License tab.";
            _tabs.SelectedIndex = _tabs.TabCount - 1;
            MessageBox.Show(this, limit.Message, UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (InvalidOperationException ex)
        {
            _stage.Text = ex.Message;
            MessageBox.Show(this, ex.Message, UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _stage.Text = "The scan failed.";
            MessageBox.Show(this, "The scan failed: " + ex.Message, UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every path, so the buttons and the workspace are always released again.
            SetBusy(false);
        }
    }

    /// <summary>
    /// The workspace stays disabled during a scan so its edits cannot change under it; the bar is
    /// reset only when the scan ends.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _scan.Enabled = !busy;
        _cancel.Enabled = busy;
        if (!busy) _progress.Value = 0;
        _workspace.Enabled = !busy;
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Committing first lets IsDirty include edits still pending in the panel.
        _workspace.Commit();

        // On a Windows shutdown there is no prompt, and unsaved edits are not saved.
        if (_session.Editor.IsDirty && e.CloseReason != CloseReason.WindowsShutDown)
        {
            var answer = MessageBox.Show(this, "The workspace has unsaved changes. Save them before closing?",
                UiInfo.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else if (answer == DialogResult.Yes && !_workspace.TrySave(out var error))
            {
                MessageBox.Show(this, error, UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
        }
        // Cancels a running scan so closing does not wait on it; a close called off at the prompt
        // leaves the scan running.
        if (_session.IsScanning && !e.Cancel) _cts?.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches from the static theme event and the session so neither keeps calling into a
            // disposed form.
            ThemeManager.Changed -= OnThemeChanged;
            _session.ResultsChanged -= RefreshBadges;
            _themeTip.Dispose();
            _cts?.Dispose();
        }
        base.Dispose(disposing);
    }
}
