/*
 * A modal form where a token is typed into a masked field and handed to the credential service;
 * the form never reads a stored token back. Save passes the text to CredentialService.Save and
 * clears the field only when the result is Ok, so a rejected entry stays for correction. Remove
 * calls Clear on the service. Both outcomes go through ShowMessage, which shows the result message
 * above the service's current status. Closing the form empties the field whatever happened before.
 */
using SOLMEVIO.Switchyard.UI.Native;
using SOLMEVIO.Switchyard.UI.Theming;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// The one place a personal access token is pasted. The token is handed to
/// <see cref="CredentialService.Save"/> and cleared from the field once saved and when the
/// dialog closes; nothing here displays or copies it.
/// </summary>
internal sealed class TokenDialog : Form
{
    private readonly CredentialService _credentials;
    /// <summary>
    /// The length limit comes from the service, and the system password character masks what is
    /// typed.
    /// </summary>
    private readonly TextBox _token = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill, MaxLength = CredentialService.MaxLength, Margin = new Padding(0, 6, 0, 6) };
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.TopLeft };
    private readonly Button _save = new() { Text = "Save token", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _remove = new() { Text = "Remove stored token", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    /// <summary>
    /// Its Cancel result closes the form when shown modally, without a click handler.
    /// </summary>
    private readonly Button _close = new() { Text = "Close", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, DialogResult = DialogResult.Cancel };

    public TokenDialog(CredentialService credentials)
    {
        _credentials = credentials;
        ScreenFit.Init(this, maximize: true);
        Text = "Azure DevOps token";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 300);
        Font = SystemFonts.MessageBoxFont ?? Font;
        // Escape triggers Close and Enter triggers Save.
        CancelButton = _close;
        AcceptButton = _save;

        var note = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = "Paste a read-only personal access token (scopes: Packaging read, Build read, Code read). It is kept in the Windows Credential Manager for your Windows user, sent only to the package feed and dev.azure.com, and never shown, written to a file or put in the workspace settings. The AZDO_PAT environment variable, when set, is used first."
        };
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        row.Controls.AddRange(new Control[] { _save, _remove, _close });

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(12)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Note and status rows split in a 42 to 30 ratio whatever height the auto-sized token and
        // button rows leave.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(note, 0, 0);
        layout.Controls.Add(_token, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        layout.Controls.Add(row, 0, 3);
        Controls.Add(layout);

        // Shows the stored-token status before any action is taken.
        _status.Text = credentials.StatusText();
        _save.Click += (_, _) => Save();
        _remove.Click += (_, _) => ShowMessage(credentials.Clear());
        // Runs on every close, including Escape and the title-bar button, so typed text does not
        // stay in the field.
        FormClosed += (_, _) => _token.Clear();
        ThemeApplier.Apply(this);
    }

    private void Save()
    {
        var result = _credentials.Save(_token.Text);
        // On failure the text is kept so it can be corrected and saved again.
        if (result.Ok)
        {
            _token.Clear();
        }
        ShowMessage(result);
    }

    private void ShowMessage(CredentialResult result)
    {
        // Failures show in dark red; successes use the normal system text colour.
        _status.ForeColor = result.Ok ? SystemColors.ControlText : Color.DarkRed;
        // The result message goes first, with the service's updated status on the next line.
        _status.Text = result.Message + Environment.NewLine + _credentials.StatusText();
    }
}
