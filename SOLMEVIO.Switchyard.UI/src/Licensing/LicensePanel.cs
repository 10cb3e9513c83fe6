using System.Globalization;
using SOLMEVIO.Switchyard.Core.Licensing;
using SOLMEVIO.Switchyard.Licensing;
using SOLMEVIO.Switchyard.UI.Panels;
using SOLMEVIO.Switchyard.UI.Theming;

namespace SOLMEVIO.Switchyard.UI.Licensing;

/// <summary>
/// The license state, the details of an installed license, and the two ways to install one: a key
/// with its email, or a license file for a computer that cannot reach the licensing server. After
/// each attempt, success or not, <see cref="LicenseChanged"/> tells the window to read the state
/// again.
/// </summary>
internal sealed class LicensePanel : UserControl
{
    private readonly ILicenseGate _license;
    private readonly WrapLabel _status = UiKit.Summary();
    private readonly WrapLabel _details = UiKit.Summary();
    private readonly TextBox _key = new() { Dock = DockStyle.Fill };
    private readonly TextBox _email = new() { Dock = DockStyle.Fill };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _import = new() { Text = "Import license file...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly WrapLabel _message = UiKit.Summary();

    /// <summary>Raised after an activation or import has run and its result is on screen.</summary>
    public event Action? LicenseChanged;

    public LicensePanel(ILicenseGate license)
    {
        _license = license;
        Dock = DockStyle.Fill;
        AutoScroll = true;

        var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 0, 0, 6) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 3) };
        form.Controls.Add(Caption("License key:"), 0, 0);
        form.Controls.Add(_key, 1, 0);
        form.Controls.Add(Caption("Email:"), 0, 1);
        form.Controls.Add(_email, 1, 1);
        form.Controls.Add(_activate, 1, 2);

        var importRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        importRow.Controls.Add(_import);

        // Docked in reverse order of adding, so the parts read top to bottom as listed here.
        Control[] parts =
        [
            UiKit.Heading("Status"), _status,
            UiKit.Heading("Installed license"), _details,
            UiKit.Heading("Activate a license key"), form,
            UiKit.Heading("Import a license file"),
            UiKit.Summary("For a computer that cannot reach the licensing server: a license file sent to you."),
            importRow, _message,
        ];
        for (var i = parts.Length - 1; i >= 0; i--) Controls.Add(parts[i]);

        _activate.Click += async (_, _) => await ActivateAsync();
        _import.Click += async (_, _) => await ImportAsync();
        RefreshState();
    }

    /// <summary>Reads the license state and details again.</summary>
    public void RefreshState()
    {
        var warning = AppLicense.ExpiryWarning();
        _status.Text = _license.StatusText + (warning is null ? "" : Environment.NewLine + warning);
        _details.Text = AppLicense.Details() is { } d
            ? string.Join(Environment.NewLine, new[]
            {
                Line("Application", d.Application), Line("Licensed to", d.LicensedTo), Line("Customer", d.Customer),
                Line("Type", d.Type), Line("Issued", Date(d.Issued)), Line("Expires", Date(d.Expires)),
                Line("Computer", d.Computer), Line("Version", d.AppVersion), Line("Status", d.Status),
            }.Where(l => l is not null))
            : "No license is installed on this computer.";
    }

    /// <summary>Null for an empty value, so the line is left out.</summary>
    private static string? Line(string name, string? value) => string.IsNullOrWhiteSpace(value) ? null : name + ": " + value;

    private static string? Date(DateTimeOffset? value) => value?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);

    private async Task ActivateAsync()
    {
        var key = _key.Text.Trim();
        var email = _email.Text.Trim();
        // Obvious typos are caught here, before anything is sent.
        if (key.Length == 0) { Say(false, "Enter the license key."); return; }
        if (!AppLicense.IsValidEmail(email)) { Say(false, "That does not look like an email address."); return; }

        // Progress is created on the UI thread, so messages from the activation land there.
        IProgress<string> progress = new Progress<string>(text => Say(true, text));
        await RunAsync("Activating...", () => AppLicense.ActivateAsync(key, email, progress.Report), "License activated.");
    }

    private async Task ImportAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import a license file",
            Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        var path = dialog.FileName;
        await RunAsync("Importing...", () => AppLicense.ImportLicenseFileAsync(path), "License imported.");
    }

    /// <summary>Runs one license change with the buttons off, shows its result, then raises LicenseChanged.</summary>
    private async Task RunAsync(string busy, Func<Task<(bool ok, string error)>> call, string success)
    {
        _activate.Enabled = _import.Enabled = false;
        Say(true, busy);
        try
        {
            var (ok, error) = await call();
            Say(ok, ok ? success : error);
        }
        finally
        {
            _activate.Enabled = _import.Enabled = true;
        }
        LicenseChanged?.Invoke();
    }

    private void Say(bool ok, string text)
    {
        _message.ForeColor = ok ? ThemeManager.Palette.Ink : ThemeManager.Palette.Bad;
        _message.Text = text;
    }
}
